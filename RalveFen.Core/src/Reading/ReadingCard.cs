/*
 * Immutable records carry reading data: cards shown in pages, each page with its query, categories
 * and sort, and an import preview with the media issues found.
 */
namespace RalveFen.Core.Reading;

/// <summary>
/// A card built from only the first five values has no thumbnail and no VisibleUntil limit.
/// </summary>
public sealed record ReadingCard(string Slug, string Title, string Author, DateTimeOffset PublishedAt, string CoverUrl, string SourceLabel = "Z forum", string CategoryName = "", string? ThumbnailUrl = null, Guid Id = default, DateTimeOffset? VisibleUntil = null);
/// <summary>
/// EffectiveSort is "newest" unless the caller passes another sort.
/// </summary>
public sealed record ReadingPage(IReadOnlyList<ReadingCard> Items, int Page, bool HasMore, ReadingQuery? Query = null, IReadOnlyList<ReadingCategory>? Categories = null, string EffectiveSort = "newest", string Revision = "");
public sealed record ReadingMediaIssue(string Code, string Message, int? AttachmentId = null);
public sealed record ReadingImportPreview(int EntryId, string Title, string Author, string SourceUrl, string Html, string Fingerprint, IReadOnlyList<ReadingMediaIssue> Issues, bool IsTopic = false);
