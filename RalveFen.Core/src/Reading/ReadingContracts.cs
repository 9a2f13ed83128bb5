/*
 * Holds per-policy limits for reading media: byte quotas per file, article and user, source-check
 * timing, image transforms and image retention. Null transforms fall back to the ImageTransform
 * defaults through the Effective properties, and Validate checks every setting against fixed
 * ranges, the ReadingMediaLimits caps and each other.
 */
using RalveFen.Core.Imaging;

namespace RalveFen.Core.Reading;

public sealed record ReadingMediaPolicy(Guid Version, int FileKiB = 50_000,
    int ArticleKiB = 50_000, int UserKiB = 500_000,
    int SourceCheckMinutes = 15, int SourceCheckBatch = 5,
    ImageTransform? Display = null, ImageTransform? Full = null, ImageTransform? Thumbnail = null,
    int ImageRetentionDays = 30, int RetainedDrafts = 50, int ImageRetentionBatch = 5)
{ public ImageTransform EffectiveDisplay => Display ?? ImageTransform.DefaultDisplay; public ImageTransform EffectiveFull => Full ?? ImageTransform.DefaultFull; public ImageTransform EffectiveThumbnail => Thumbnail ?? ImageTransform.DefaultThumbnail;
 /// <summary>
 /// Multiplying by 1024L widens to long before multiplying, so large KiB values cannot overflow
 /// int. Validate checks transforms first, then retention, source checks and quotas, and throws on
 /// the first failure; a transform's ImageProcessingException becomes an ArgumentException without
 /// the inner exception. For example, FileKiB 100 with ArticleKiB 80 fails because the article
 /// quota is below the file quota.
 /// </summary>
 public long FileBytes => FileKiB * 1024L; public long ArticleBytes => ArticleKiB * 1024L; public long UserBytes => UserKiB * 1024L; public void Validate() { try { EffectiveDisplay.Validate(); EffectiveFull.Validate(); EffectiveThumbnail.Validate(); } catch (ImageProcessingException) { throw new ArgumentException("Niepoprawny format, próg, jakość lub wymiary ilustracji."); } if (ImageRetentionDays is < 0 or > 3650 || RetainedDrafts is < 1 or > 200 || ImageRetentionBatch is < 1 or > 20) throw new ArgumentException("Retencja: 0–3650 dni (0 wyłącza czyszczenie), 1–200 szkiców, 1–20 artykułów w partii."); if (SourceCheckMinutes is < 5 or > 1440 || SourceCheckBatch is < 1 or > 20) throw new ArgumentException("Kontrola źródeł: odstęp 5–1440 minut i 1–20 artykułów w przebiegu."); if (FileKiB < 1 || FileBytes > ReadingMediaLimits.FileBytes || ArticleKiB < FileKiB || ArticleBytes > ReadingMediaLimits.ArticleBytes || UserKiB < ArticleKiB || UserBytes > ReadingMediaLimits.UserBytes) throw new ArgumentException("Limity muszą spełniać: plik ≤ artykuł ≤ użytkownik. Maksimum: 50 000 KiB na plik/artykuł i 500 000 KiB na użytkownika."); } }

/// <summary>
/// Pairs a display URL with the original URL, the original's size in bytes and whether guests may
/// view it.
/// </summary>
public sealed record ForumArticleAttachment(int Id, string DisplayUrl, string OriginalUrl, long OriginalBytes, bool GuestCanView);
