/*
 * Immutable records describe an article as loaded for editing, one saved revision with its title
 * and save time, and the result of an edit attempt.
 */
namespace RalveFen.Core.Reading;

public sealed record ReadingEditArticle(Guid Id, string Slug, bool Published, int? PublishedRevision, int? PublishedHeaderRevision, int? PublishedCoverRevision, string AuthorName, DateTimeOffset SourcePublishedAt, string ScheduleStatus, DateTimeOffset? ScheduledAt, int? ScheduledRevision, string ScheduleProblem, DateTimeOffset? ScheduleFinishedAt, string SourceLabel = "Artykuł RalveFena", string SourceUrl = "", string? ForumUrl = null);
public sealed record ReadingEditRevision(int Number, string Title, DateTimeOffset SavedAt);
/// <summary>
/// Applied and Message are always set, while Result and Version default to null.
/// </summary>
public sealed record ReadingArticleEditResult(bool Applied, string Message, string? Result = null, int? Version = null);
