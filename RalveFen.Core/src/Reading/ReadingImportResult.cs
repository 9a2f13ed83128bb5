/*
 * Import outcome: optional preview, saved id, error, work id, plus queued and published flags.
 */
namespace RalveFen.Core.Reading;

public sealed record ReadingImportResult(
    ReadingImportPreview? Preview = null,
    Guid? Saved = null,
    string? Error = null,
    Guid? WorkId = null,
    bool AlreadyQueued = false,
    bool SavedPublished = false);
