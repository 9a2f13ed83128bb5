/*
 * Immutable records describe reading work: items with their files, article and image totals, an
 * overall state with counts and a version, and a command naming an action with a version and
 * optional item.
 */
namespace RalveFen.Core.Reading;

public sealed record ReadingWorkItem (Guid Id, long Version, string Kind, string Title, Guid? ArticleId, string State, string Stage, string Error, DateTimeOffset UpdatedAt, ReadingWorkFile[] Files, ReadingWorkFile[]? ArticleImages = null);
public sealed record ReadingWorkTotals (int Articles, int ArticlesCompleted, int ArticlesAttention, int ArticlesRemaining, int ArticlesSkipped, int Images, int ImagesCompleted, int ImagesRemaining, int ImagesSkipped);
/// <summary>
/// Only Allowed is required; leaving the rest unset gives Mode "running", Version and counts zero,
/// and null Items, Token and Totals.
/// </summary>
public sealed record ReadingWorkState (bool Allowed, string Mode = "running", long Version = 0, ReadingWorkItem[]? Items = null, int Waiting = 0, int Running = 0, int Completed = 0, int Failed = 0, int Skipped = 0, string? Token = null, ReadingWorkTotals? Totals = null);
public sealed record ReadingWorkCommand (string Action, long Version, Guid? Id = null);
