namespace RalveFen.Core.Reading;

/// <summary>Stable topic identity.</summary>
public readonly record struct ForumTopicIdentity(int TopicId, int ForumId, int FirstPostId);

/// <summary>Immutable per-source topic result.</summary>
public sealed record ForumTopicSourceResult(int TopicId, string State, DateTimeOffset ObservedAt,
    int? ForumId = null, int? FirstPostId = null, ForumTopicArticle? Article = null,
    ForumTopicReplies? Replies = null);
