/*
 * Names an article version and the image ids to act on; Revert defaults to false.
 */
using RalveFen.Core.Imaging;

namespace RalveFen.Core.Reading;

public sealed record ReadingImageApply(
    Guid ArticleId,
    int Version,
    Guid[] ImageIds,
    bool Revert = false);
