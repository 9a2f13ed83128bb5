/*
 * Outcome of an image action: applied flag, message, optional work id and version.
 */
using RalveFen.Core.Imaging;

namespace RalveFen.Core.Reading;

public sealed record ReadingImageActionResult(
    bool Applied,
    string Message,
    Guid? WorkId = null,
    int? Version = null);
