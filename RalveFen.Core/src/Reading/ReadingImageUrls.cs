namespace RalveFen.Core.Reading;

public static class ReadingImageUrls
{
    /// <summary>
    /// Matched case-sensitively, so absolute or differently cased URLs are never treated as local.
    /// </summary>
    private const string Prefix = "/api/v1/reading/images/";
    public const int CoverPreviewLimit = 65536;
    public const int CoverPreviewCount = 6;

    // Local thumbnail derivative for canonical local WebP URLs; else unchanged.
    public static string? Thumbnail(string? url) =>
        url?.StartsWith(Prefix, StringComparison.Ordinal) == true && url.EndsWith("/webp", StringComparison.Ordinal)
            ? url[..^5] + "/thumbnail"
            : url;

    // Parses a canonical local image URL (`/api/v1/reading/images/<id>/webp`)
    // to its image Guid, or returns null for anything else.
    public static Guid? LocalImageId(string? url)
    {
        // A canonical URL is exactly 23 + 36 + 5 = 64 characters; this length test also returns
        // null for a null url.
        if (url?.Length != Prefix.Length + Guid.Empty.ToString("D").Length + 5 ||
            !url.StartsWith(Prefix, StringComparison.Ordinal) || !url.EndsWith("/webp", StringComparison.Ordinal) ||
            !Guid.TryParseExact(url.AsSpan(Prefix.Length, Guid.Empty.ToString("D").Length), "D", out var id)) return null;
        return id;
    }
}
