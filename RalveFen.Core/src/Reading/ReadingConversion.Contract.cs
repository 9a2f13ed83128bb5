/*
 * Immutable records describe a conversion: a scope picks articles by id list or category, a batch
 * pairs that scope with a display transform, and a scope state reports counts with example rows.
 */
using RalveFen.Core.Imaging;

namespace RalveFen.Core.Reading;

public sealed record ReadingConversionScope(
    string Kind = "selected",
    Guid[]? ArticleIds = null,
    Guid? CategoryId = null,
    bool IncludeDescendants = false);

public sealed record ReadingConversionBatch(
    ReadingConversionScope Scope,
    ImageTransform Display,
    string? Fingerprint = null,
    ReadingImageTargets? Targets = null);

public sealed record ReadingConversionScopeRow(
    Guid ArticleId,
    string Title,
    int Images,
    int Unavailable,
    bool MediaPending);

/// <summary>
/// Only Allowed is required; every count defaults to zero, and Examples and Message default to
/// null.
/// </summary>
public sealed record ReadingConversionScopeState(
    bool Allowed,
    string? Fingerprint = null,
    int Articles = 0,
    int Images = 0,
    int Unavailable = 0,
    int WithoutImages = 0,
    int Pending = 0,
    ReadingConversionScopeRow[]? Examples = null,
    string? Message = null);
