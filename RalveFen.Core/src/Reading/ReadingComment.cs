namespace RalveFen.Core.Reading;

/// <summary>
/// A comment — source for both review-notes and review-discussions — as surfaced to the
/// settings screens.
/// </summary>
/// <param name="Id">The comment's id.</param>
/// <param name="AuthorId">User id of the comment's author, if known.</param>
/// <param name="Author">Cached author display name.</param>
/// <param name="EditedAt">Set when the comment has been edited, null otherwise.</param>
/// <param name="Version">Incremented on every successful edit / state change.</param>
/// <param name="ReplyToId">Set when the comment is a reply to another comment.</param>
/// <param name="Html">Pre-rendered display HTML, when provided; null otherwise.</param>
/// <param name="SourceCommentId">
/// The original comment id this row was migrated from, or null for comments that were
/// never migrated.
/// </param>
/// <param name="IsGuest">True when the author is the configured guest account.</param>
/// <param name="PublishedForumCommentId">
/// Set when a staff member migrated this comment into a forum post; null otherwise.
/// </param>
/// <param name="ForumPublishedAt">UTC time of the forum migration that produced
/// <see cref="PublishedForumCommentId"/>, or null when not migrated.</param>
public sealed record ReadingComment(
    Guid Id,
    Guid? AuthorId,
    string Author,
    string Text,
    DateTimeOffset CreatedAt,
    DateTimeOffset? EditedAt,
    int Version,
    string State,
    Guid? ReplyToId,
    string? Html = null,
    int? SourceCommentId = null,
    bool IsGuest = false,
    int? PublishedForumCommentId = null,
    DateTimeOffset? ForumPublishedAt = null);
