/*
 * Immutable value-equality records carry reading forum data: operation progress and result, an
 * entry's visibility snapshot, a category, and versioned automatic settings.
 */
namespace RalveFen.Core.Reading;

/// <summary>
/// EntryId, Problem, Url and both result fields are nullable, so readers must handle their absence.
/// </summary>
public sealed record ReadingForumOperation(
    Guid OperationId,
    int? EntryId,
    string State,
    string? Problem,
    DateTimeOffset UpdatedAt,
    string? Url,
    string? ResultStatus,
    int? ResultHidden);

public sealed record ReadingForumVisibility(
    int EntryId,
    string Status,
    int Hidden,
    string StateHash,
    long ObservedAt);

public sealed record ReadingForumCategory(int Id, string Name);

public sealed record ReadingForumAutomatic(
    bool Enabled,
    long Version,
    int CategoryId,
    bool Excerpt,
    int IntervalMinutes,
    string Status);
