namespace RalveFen.Core.Reading;

/// <summary>A normalized discussion page ready for persistence.</summary>
public sealed record ForumDiscussionPage(int EntryId, IReadOnlyList<ForumCommentSnapshot> Comments,
    int After, bool HasMore, DateTimeOffset ObservedAt);
