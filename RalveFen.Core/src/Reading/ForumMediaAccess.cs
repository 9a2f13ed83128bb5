namespace RalveFen.Core.Reading;

/// <summary>One attachment access check for a public hub item.</summary>
public sealed record ForumAttachmentAccess(int Id, string State);

/// <summary>Immutable access snapshot for one item's media.</summary>
public sealed record ForumMediaAccess(int EntryId, string State, DateTimeOffset ObservedAt,
    IReadOnlyList<ForumAttachmentAccess> Attachments);
