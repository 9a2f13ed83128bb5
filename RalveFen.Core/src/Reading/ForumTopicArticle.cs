/*
 * Immutable record holding a topic's title, URL, locked flag and first post snapshot.
 */
namespace RalveFen.Core.Reading;

public sealed record ForumTopicArticle(
    string Title,
    string Url,
    bool Locked,
    ForumCommentSnapshot FirstPost);
