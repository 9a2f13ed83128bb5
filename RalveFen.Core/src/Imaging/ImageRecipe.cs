/*
 * Holds the recipe identifiers, the size limits and the width choices for image processing.
 * Article sources get larger byte, frame and frame-pixel limits than the other kinds. A Copy-phase
 * job is capped at its kind's source limit instead of the general output cap.
 */
namespace RalveFen.Core.Imaging;

public static class ImageRecipe
{
    public const string CopyVersion = "ralvefen-source-copy-v1";
    public const string Version = "ralvefen-v2-magick15-q8-srgb-webp84-avif60-speed6-444";
    public const string ArticleAnimationVersion = "ralvefen-v3-ffmpeg-webp84-animation-timing";
    public const long MaximumSourceBytes = 10_485_760;
    public const long MaximumOutputBytes = 33_554_432;
    public const long MaximumPixels = 16_000_000;
    public const int MaximumFrames = 120;
    public const long MaximumFramePixels = 32_000_000;
    public const int MaximumDimension = 8_192;
    public const long MaximumArticleSourceBytes = 51_200_000;
    public static long SourceLimit(string kind) => kind == "Article" ? MaximumArticleSourceBytes : MaximumSourceBytes;
    public static long OutputLimit(ImageProcessingJob job) => job.Phase == "Copy" ? SourceLimit(job.Kind) : MaximumOutputBytes;
    public static int FrameLimit(string kind) => kind == "Article" ? 2_000 : MaximumFrames;
    public static long FramePixelLimit(string kind) => kind == "Article" ? 800_000_000 : MaximumFramePixels;
    public static bool IsKind(string? value) => value is "Avatar" or "ProfileCover" or "Article";
    public static int[] Widths(string kind, int sourceWidth, bool largestOnly = false)
    {
        // A kind outside the three accepted kinds, or a width of zero or less, fails as
        // InvalidJob.
        if (!IsKind(kind) || sourceWidth <= 0) throw new ImageProcessingException("InvalidJob");
        int[] values = kind == "Avatar" ? [64, 128, 256, 512] : [480, 960, 1_440, 1_920];
        if (largestOnly) return [Math.Min(sourceWidth, values[^1])];
        // Keeps the ladder widths that fit the source and adds the source width capped at the
        // largest step, so an Avatar source 300 wide gives 64, 128, 256 and 300.
        return values.Where(x => x <= sourceWidth).Append(Math.Min(sourceWidth, values[^1])).Distinct().Order().ToArray();
    }
}
