using RalveFen.Core.Imaging;

namespace RalveFen.Core.Reading;

/// <summary>One page of draft-image metadata.</summary>
/// <param name="Allowed">Whether the caller may view the article's images.</param>
/// <param name="ArticleId">The article the images belong to.</param>
/// <param name="Offset">The first returned image position.</param>
/// <param name="More">Whether another page is available.</param>
/// <param name="Found">Whether the owned article currently exists.</param>
/// <param name="Version">Reading-transform version supplied by the client.</param>
/// <param name="Display">The selected display transform.</param>
/// <param name="Token">Opaque explicit-scope token.</param>
/// <param name="Full">The selected full-image transform.</param>
/// <param name="Thumbnail">The selected thumbnail transform.</param>
/// <param name="Items">Image metadata entries in position order.</param>
public sealed record ReadingImagePage(
    bool Allowed,
    Guid ArticleId,
    ReadingImageMetadata[] Items,
    int Offset = 0,
    bool More = false,
    bool Found = true,
    int Version = 0,
    ImageTransform? Display = null,
    string? Token = null,
    ImageTransform? Full = null,
    ImageTransform? Thumbnail = null)
{
    /// <summary>
    /// Being a const, this value is copied into any calling assembly when that assembly is
    /// compiled, so changing it needs those callers rebuilt to see the new size. A full page of 24
    /// entries starting at Offset 48 covers positions 48 through 71.
    /// </summary>
    public const int PageSize = 24;
}
/// <summary>Requests batch display conversion within an article or catalog scope.</summary>
/// <param name="Scope">Explicit content scope.</param>
/// <param name="Revert">Whether to restore the exact stored bytes.</param>
/// <param name="Fingerprint">Optional opaque replay fingerprint.</param>
public sealed record ReadingImageBatchApplication(
    ReadingConversionScope Scope,
    bool Revert = false,
    string? Fingerprint = null);
/// <summary>Compact metadata for one stored-versus-display viewer.</summary>
/// <param name="Id">The stable image identifier.</param>
/// <param name="ContentType">The media type of both delivery variants.</param>
/// <param name="Bytes">The selected display variant size.</param>
/// <param name="Width">The selected display variant width.</param>
/// <param name="Height">The selected display variant height.</param>
/// <param name="Full">The selected full-image variant.</param>
/// <param name="Thumbnail">The selected thumbnail variant.</param>
public sealed record ReadingImageComparisonFile(
    Guid Id,
    string ContentType,
    long? Bytes,
    int Width,
    int Height,
    ReadingStoredImageVariant? Full = null,
    ReadingStoredImageVariant? Thumbnail = null)
{
    /// <summary>Gets this image's WebP delivery URL.</summary>
    public string Url =>
        $"/api/v1/reading/images/{Id:D}/webp";
}
/// <summary>Stored and selected delivery metadata for one image variant.</summary>
/// <param name="ContentType">The variant media type.</param>
/// <param name="Bytes">The variant byte length.</param>
/// <param name="Width">The variant width.</param>
/// <param name="Height">The variant height.</param>
/// <param name="InDraft">Whether the uncommitted draft version is selected.</param>
/// <param name="Full">The stored or selected full-image variant.</param>
/// <param name="Thumbnail">The stored or selected thumbnail variant.</param>
public sealed record ReadingImageVariantInfo(
    string ContentType,
    long? Bytes,
    int Width,
    int Height,
    bool InDraft,
    ReadingStoredImageVariant? Full = null,
    ReadingStoredImageVariant? Thumbnail = null);
