
/*
 * Immutable records hold forum article data at three levels of detail: a short summary, an
 * embedded link preview and a full snapshot with HTML and attachments.
 */
namespace RalveFen.Core.Reading;

public sealed record ForumArticleSummary(
    int Id,
    string Title,
    string Url,
    string AuthorName,
    long Date,
    long Updated,
    int CategoryId,
    string? ImageUrl);

public sealed record ForumArticleEmbed(
    string SourceUrl,
    string Url,
    string Title,
    string? Summary,
    int? ImageAttachmentId,
    bool GuestCanView);

/// <summary>
/// Embeds, Topic and EditedAt default to null, so callers may omit them, while Attachments must
/// always be supplied.
/// </summary>
public sealed record ForumArticleSnapshot(
    int Id,
    int BlogId,
    string Title,
    int? AuthorId,
    string AuthorName,
    bool Anonymous,
    string Url,
    string Html,
    long Date,
    long Updated,
    int Comments,
    bool Locked,
    int CategoryId,
    bool GuestCanView,
    bool GuestCanRead,
    DateTimeOffset ObservedAt,
    IReadOnlyList<ForumArticleAttachment> Attachments,
    IReadOnlyList<ForumArticleEmbed>? Embeds = null,
    ForumTopicIdentity? Topic = null,
    long? EditedAt = null);
