/*
 * Immutable record: a list of comment snapshots with After and HasMore values.
 */
namespace RalveFen.Core.Reading;

public sealed record ForumTopicReplies(IReadOnlyList<ForumCommentSnapshot> Items, int After, bool HasMore);
