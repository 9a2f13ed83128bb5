namespace RalveFen.Core.Reading;

/// <summary>One accepted image change in a bounded batch row.</summary>
public sealed record ReadingImageBatchChange(
    Guid VariantId,
    ReadingImageComparisonFile Before,
    ReadingImageComparisonFile After);

/// <summary>One retained article row. Full text is never carried here.</summary>
public sealed record ReadingImageBatchRow(
    Guid ArticleId, int Version, string Title,
    ReadingImageBatchChange[] Images,
    int Unavailable = 0, string Reason = null);

/// <summary>Immutable preview; only this reviewed bounded projection is persisted.</summary>
public sealed record ReadingImageBatchPreview(
    bool Allowed, string Fingerprint = null,
    int Articles = 0, int ReadyArticles = 0, int Images = 0,
    int Unavailable = 0, int Pending = 0,
    ReadingImageBatchRow[] Rows = null, int Offset = 0, bool More = false,
    string Message = null)
{
    /// <summary>
    /// Being const, 12 is compiled into callers in other assemblies; after changing it, rebuild
    /// them too, or they keep the old page size.
    /// </summary>
    public const int PageSize = 12;
}
