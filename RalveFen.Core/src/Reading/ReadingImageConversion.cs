using RalveFen.Core.Imaging;

namespace RalveFen.Core.Reading;

/// <summary>Explicit identity-scoped request to create owner-readable image
/// derivatives from unchanged stored source bytes. The ordered source IDs select
/// one accepted snapshot; the transform chooses additional or only outputs. The
/// article version prevents a queued request from following any later revision.</summary>
public sealed record ReadingImageConversion(
    Guid ArticleId,
    int Version,
    Guid[] ImageIds,
    ImageTransform Display,
    Guid[] SkippedImageIds = null,
    ReadingImageTargets Targets = null);
