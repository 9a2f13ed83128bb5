/*
 * Immutable record of one forum comment; Attachments is null when omitted, not an empty list.
 */
namespace RalveFen.Core.Reading;

public sealed record ForumCommentSnapshot(
    int Id,
    string Html,
    int? AuthorId,
    string AuthorName,
    long CreatedAt,
    long EditedAt,
    string Hash,
    bool GuestCanView,
    IReadOnlyList<ForumArticleAttachment> Attachments = null);
