/*
 * Read-only contracts for public forum content: browsing entry catalogs, reading one entry, its
 * discussion, topics and their replies, and access checks for posts and media attachments.
 */
namespace RalveFen.Core.Reading;

public interface IForumReadingCatalog
{
    Task<ForumArticleCatalog> BrowsePublicEntriesAsync(
        int beforeId = 0,
        int? categoryId = null,
        CancellationToken ct = default);
}

public interface IForumReadingDiscussion
{
    Task<ForumDiscussionPage> ReadPublicDiscussionAsync(
        int entryId,
        int after = 0,
        CancellationToken ct = default);
}

public interface IForumReadingSource
{
    Task<ForumArticleSnapshot> FindPublicEntryAsync(int id, CancellationToken ct = default);
}

public interface IForumReadingTopics
{
    Task<ForumTopicSourceResult> ReadTopicAsync(int topicId, CancellationToken ct = default);

    Task<ForumTopicSourceResult> ReadTopicRepliesAsync(
        ForumTopicIdentity identity,
        int after = 0,
        CancellationToken ct = default);

    /// <summary>
    /// Takes the topic identity together with post and attachment id lists, so access for several
    /// items is read in one call.
    /// </summary>
    Task<ForumTopicAccess> ReadTopicAccessAsync(
        ForumTopicIdentity identity,
        IReadOnlyList<int> postIds,
        IReadOnlyList<int> attachmentIds,
        CancellationToken ct = default);
}

public interface IForumMediaAccess
{
    /// <summary>
    /// Attachment access here is keyed on an entry id, while the topic access above keys on a
    /// ForumTopicIdentity.
    /// </summary>
    Task<ForumMediaAccess> ReadMediaAccessAsync(
        int entryId,
        IReadOnlyList<int> attachmentIds,
        CancellationToken ct = default);
}
