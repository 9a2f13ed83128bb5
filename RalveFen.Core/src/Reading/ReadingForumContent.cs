namespace RalveFen.Core.Reading;

/// <summary>The desk's forum content for one version.</summary>
public sealed record ReadingForumContent(
    Guid Id, int Version, string Title, string Lead, string Html,
    string? CoverUrl, bool Excerpt, bool NewerDraft, bool MissingLead);

/// <summary>Reference to the entry a forum item originates from.</summary>
public sealed record ReadingForumOrigin(string? Title, int EntryId);
