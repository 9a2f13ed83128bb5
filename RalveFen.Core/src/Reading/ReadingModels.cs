/*
 * Immutable records carry a forum catalog page of article summaries and a loaded reading article
 * with sections, categories and presentation settings.
 */
namespace RalveFen.Core.Reading;

public sealed record ForumSourceCategory(int Id, string Name);

/// <summary>
/// Categories may be omitted, and it is then null, which differs from an empty list.
/// </summary>
public sealed record ForumArticleCatalog(
    IReadOnlyList<ForumArticleSummary> Items,
    int? NextBeforeId,
    DateTimeOffset ObservedAt,
    IReadOnlyList<ForumSourceCategory>? Categories = null);

public sealed record ReadingSection(string Id, string Label);

public sealed record ReadingArticleCategory(Guid Id, string Path);

/// <summary>
/// Record equality compares list members by reference, so two articles with equal but separate
/// Sections lists are not equal.
/// </summary>
public sealed record ReadingArticle(
    Guid Id,
    string Slug,
    string Title,
    string Html,
    string Author,
    DateTimeOffset PublishedAt,
    string SourceUrl,
    string SourceLabel,
    string CoverUrl,
    IReadOnlyList<ReadingSection> Sections,
    string Lead = "",
    ReadingPresentation? Presentation = null,
    double CoverRatio = 1.7777778,
    Guid? CategoryId = null,
    string CategoryPath = "",
    IReadOnlyList<ReadingArticleCategory>? AdditionalCategories = null,
    string Game = "sc",
    IReadOnlyList<string>? Tags = null,
    string Revision = "");
