/*
 * Immutable records holding one observed visibility state of a topic, with optional per-post and
 * per-attachment states.
 */
namespace RalveFen.Core.Reading;

/// <summary>
/// DownloadLink defaults to false when a caller omits it.
/// </summary>
public sealed record ForumTopicItemAccess(int Id, string State, bool DownloadLink = false);

/// <summary>One observation of post/attachment visibility per topic.</summary>
public sealed record ForumTopicAccess(
    int TopicId,
    string State,
    DateTimeOffset ObservedAt,
    int? ForumId = null,
    int? FirstPostId = null,
    IReadOnlyList<ForumTopicItemAccess>? Posts = null,
    IReadOnlyList<ForumTopicItemAccess>? Attachments = null);
