/*
 * Describes an image encoding job: output format, a bounding box, a size under which input may
 * stay unencoded, and per-codec quality. Validate rejects out-of-range settings, Fit sizes the
 * output, KeepBeforeEncoding decides whether to skip re-encoding, and Recipe builds a string
 * covering every setting, Poster included.
 */
namespace RalveFen.Core.Imaging;

public sealed record ImageTransform(
    string Format = "auto",
    int MaxWidth = 1920,
    int MaxHeight = 1920,
    int SkipKiB = 256,
    int WebPQuality = 84,
    int AvifQuality = 60)
{
    public static ImageTransform DefaultDisplay { get; } = new();
    public static ImageTransform DefaultThumbnail { get; } = new(MaxWidth: 640, MaxHeight: 640);
    public static ImageTransform DefaultFull { get; } = new("copy", MaxWidth: ImageRecipe.MaximumDimension, MaxHeight: ImageRecipe.MaximumDimension);

    public bool Poster { get; init; }

    public void Validate()
    {
        if (Format is not ("auto" or "copy" or "webp" or "avif" or "png")
            || MaxWidth is < 1 or > ImageRecipe.MaximumDimension
            || MaxHeight is < 1 or > ImageRecipe.MaximumDimension
            || SkipKiB is < 0 or > 50_000
            || WebPQuality is < 1 or > 100
            || AvifQuality is < 1 or > 100
            || Poster && Format == "copy")
        {
            throw new ImageProcessingException("InvalidJob");
        }
    }

    public (int Width, int Height) Fit(int width, int height)
    {
        // Capping at 1 means images are never enlarged; for example 4000x3000 in a 1920 box gives
        // scale 0.48, so 1920x1440.
        var scale = Math.Min(1d, Math.Min(MaxWidth / (double)width, MaxHeight / (double)height));
        return (Math.Max(1, (int)Math.Round(width * scale)), Math.Max(1, (int)Math.Round(height * scale)));
    }

    /// <summary>
    /// "copy" always keeps; "auto" keeps only when the byte count and both dimensions fit the
    /// limits.
    /// </summary>
    public bool KeepBeforeEncoding(long bytes, int width, int height) =>
        Format == "copy" || Format == "auto" && bytes <= SkipKiB * 1024L && width <= MaxWidth && height <= MaxHeight;

    public string Recipe =>
        $"ralvefen-transform-v1-{Format}-{MaxWidth}x{MaxHeight}-skip{SkipKiB}-webp{WebPQuality}m4-avif{AvifQuality}s6-444{(Poster ? "-poster" : "")}";
}
