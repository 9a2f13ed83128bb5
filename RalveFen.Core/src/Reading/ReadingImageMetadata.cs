/*
 * Records describing a reading image: facts about its source, the rendition served for display,
 * and optional stored full and thumbnail variants, with both serving URLs built only from the Id.
 */
namespace RalveFen.Core.Reading;

public sealed record ReadingImageMetadata(
    Guid Id,
    int? AttachmentId,
    int SourceVersion,
    string SourceUrl,
    string SourceContentType,
    long? SourceBytes,
    int? SourceWidth,
    int? SourceHeight,
    int? Frames,
    string DisplayContentType,
    long? DisplayBytes,
    int Width,
    int Height,
    long? AvifBytes,
    bool UsesSource,
    string Recipe,
    string Decision,
    bool Blocked,
    bool InPublic,
    bool InDraft,
    int VariantVersion = 0,
    Guid? BasedOnId = null,
    Guid? WorkId = null,
    bool WorkComplete = false,
    ReadingImageVariantInfo? Before = null,
    ReadingStoredImageVariant? Full = null,
    ReadingStoredImageVariant? Thumbnail = null)
{
    /// <summary>
    /// The D format writes the Guid as hyphenated hex without braces, and the path ignores
    /// DisplayContentType.
    /// </summary>
    public string DisplayUrl => $"/api/v1/reading/images/{Id:D}/webp";
    public string FullUrl => $"/api/v1/reading/images/{Id:D}/full";
}

/// <summary>
/// Unlike the parent record, width and height here may be null.
/// </summary>
public sealed record ReadingStoredImageVariant(
    string ContentType,
    long? Bytes,
    int? Width,
    int? Height,
    bool UsesSource,
    string Recipe,
    string Decision);
