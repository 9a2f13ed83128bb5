/*
 * Catalog lookup result: permission, optional article page, saved ids keyed by int, error text.
 */
namespace RalveFen.Core.Reading;

public sealed record ReadingImportCatalog(
    bool Allowed,
    ForumArticleCatalog? Page = null,
    Dictionary<int, Guid>? Saved = null,
    string? Error = null);
