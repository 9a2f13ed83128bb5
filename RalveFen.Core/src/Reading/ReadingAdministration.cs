/*
 * Declares the administration contracts for reading content: importing forum entries, managing
 * forum links, editing articles, converting and applying images, media and comment policies, and
 * the media size limits. Methods that configure, accept, override, assign, submit, change,
 * convert, refresh, apply or save take a string token beside their input, while read, browse,
 * compare and draft calls take none.
 */
namespace RalveFen.Core.Reading;

public interface IReadingImportAdministration
{
    Task<ReadingDiscoveryState> DiscoveryAsync(CancellationToken ct = default);
    Task<ReadingDeskResult> ConfigureDiscoveryAsync(
        ReadingDiscoveryInput input,
        string token,
        CancellationToken ct = default);
    Task<ReadingDeskResult> ConfigureReceiveAsync(
        ReadingReceiveInput input,
        string token,
        CancellationToken ct = default);
    Task<ReadingImportCatalog> BrowseAsync(
        int beforeId = 0,
        int? categoryId = null,
        CancellationToken ct = default);
    Task<ReadingDeskResult> AcceptAsync(
        ReadingSourceUpdate input,
        string token,
        CancellationToken ct = default);
    Task<ReadingSourceComparison> CompareAsync(Guid id, CancellationToken ct = default);
    Task<ReadingImportedDraftState> DraftAsync(Guid id, CancellationToken ct = default);
    Task<ReadingDeskResult> SetAttachmentOverrideAsync(
        ReadingAttachmentOverrideInput input,
        string token,
        CancellationToken ct = default);
    Task<ReadingDeskResult> AssignAsync(
        ReadingImportedCategoryInput input,
        string token,
        CancellationToken ct = default);
    Task<ReadingImportAccess> ReadAsync(CancellationToken ct = default);
    Task<ReadingImportResult> SubmitAsync(
        ReadingImportInput input,
        string token,
        CancellationToken ct = default);
}

public interface IReadingForumAdministration
{
    Task<ReadingForumAdminState> ReadAsync(Guid id, bool excerpt, CancellationToken ct = default);
    Task<ReadingDeskResult> ChangeAsync(
        ReadingForumAction input,
        string token,
        CancellationToken ct = default);
}

public interface IReadingArticleEditing
{
    Task<ReadingArticleEditState> ReadAsync(
        Guid? id,
        int? revision,
        CancellationToken ct = default);
}

public interface IReadingImageAdministration
{
    Task<ReadingImagePage> ReadAsync(Guid articleId, int offset = 0, CancellationToken ct = default);
    Task<ReadingImageActionResult> ConvertAsync(
        ReadingImageConversion input,
        string token,
        CancellationToken ct = default);
    Task<ReadingImageActionResult> RefreshSourcesAsync(
        ReadingImageRefresh input,
        string token,
        CancellationToken ct = default);
    Task<ReadingImageActionResult> ApplyAsync(
        ReadingImageApply input,
        string token,
        CancellationToken ct = default);
}

public interface IReadingMediaAdministration
{
    Task<ReadingMediaAdminState> ReadAsync(CancellationToken ct = default);
    /// <summary>
    /// SaveDiscussionAsync and SaveLocalCommentsAsync return the policy type they were given,
    /// whereas SaveAsync returns a ReadingMediaSaveResult.
    /// </summary>
    Task<ReadingDiscussionSyncPolicy> SaveDiscussionAsync(
        ReadingDiscussionSyncPolicy policy,
        string token,
        CancellationToken ct = default);
    Task<ReadingLocalCommentPolicy> SaveLocalCommentsAsync(
        ReadingLocalCommentPolicy policy,
        string token,
        CancellationToken ct = default);
    Task<ReadingMediaSaveResult> SaveAsync(
        ReadingMediaPolicy policy,
        string token,
        CancellationToken ct = default);
}

/// <summary>
/// Per-file and per-article caps are 50 * 1024 * 1000 = 51,200,000 bytes, which is 50,000 KiB.
/// </summary>
public static class ReadingMediaLimits
{
    public const int FileBytes = 50 * 1024 * 1000;
    public const int ArticleBytes = 50 * 1024 * 1000;
    /// <summary>
    /// 500 * 1024 * 1000 = 512,000,000 is computed in int arithmetic, where it still fits, before
    /// widening to long.
    /// </summary>
    public const long UserBytes = 500 * 1024 * 1000;
    /// <summary>
    /// One file's cap plus 4 MiB: 51,200,000 + 4,194,304 = 55,394,304 bytes, so a request may
    /// exceed the file cap by 4 MiB.
    /// </summary>
    public const long RequestBytes = FileBytes + 4 * 1024 * 1024;
    /// <summary>
    /// Display text equal to FileBytes / 1024, so it must change whenever FileBytes does.
    /// </summary>
    public const string FileLabel = "50 000 KiB";
}
