/*
 * Declares the reading catalog contracts: public lookup, browsing and paged listing of articles
 * and their discussions; editorial desk, category, conversion-batch, source-rule, work and address
 * administration; and the ReadingParts flags. Changes go through methods taking a string token,
 * and in the conversion batch even the previews take one.
 */
using System.ComponentModel.DataAnnotations;
using RalveFen.Core.Identity;

namespace RalveFen.Core.Reading;

public interface IReadingLibrary
{
    Task<ReadingArticle> FindAsync(string slug, CancellationToken ct = default);
    Task<ReadingPage> BrowseAsync(ReadingQuery query, CancellationToken ct = default);
    /// <summary>
    /// page defaults to 1 here and in IReadingDiscussion, while the address state read takes a page
    /// with no default.
    /// </summary>
    Task<ReadingPage> ListAsync(int page = 1, CancellationToken ct = default);
}

public interface IReadingDiscussion
{
    Task<ReadingDiscussion> ReadAsync(
        Guid articleId,
        int page = 1,
        CancellationToken ct = default);
}

public interface IReadingEditorialDesk
{
    Task<ReadingDeskState> ReadAsync(ReadingDeskQuery query, CancellationToken ct = default);
    Task<ReadingDeskSelection> ReadSelectionAsync(ReadingDeskQuery query, CancellationToken ct = default);
    Task<ReadingDeskResult> ChangeAsync(
        DeskAction input,
        string token,
        CancellationToken ct = default);
}

public interface IReadingCategoryAdministration
{
    Task<ReadingCategoryAdminState> ReadAsync(CancellationToken ct = default);
    Task<ReadingCategorySaveResult> SaveAsync(
        ReadingCategoryInput input,
        string token,
        CancellationToken ct = default);
}

public interface IReadingConversionBatch
{
    Task<ReadingConversionScopeState> PreviewAsync(
        ReadingConversionBatch input,
        string token,
        CancellationToken ct = default);
    Task<ReadingConversionBatchResult> QueueAsync(
        ReadingConversionBatch input,
        string token,
        CancellationToken ct = default);
    /// <summary>
    /// offset defaults to 0 and comes before ct, so a caller can page the preview positionally.
    /// </summary>
    Task<ReadingImageBatchPreview> PreviewApplicationAsync(
        ReadingImageBatchApplication input,
        string token,
        int offset = 0,
        CancellationToken ct = default);
    Task<ReadingConversionBatchResult> ApplyAsync(
        ReadingImageBatchApplication input,
        string token,
        CancellationToken ct = default);
}

public interface IReadingSourceRuleAdministration
{
    /// <summary>
    /// ct has no default in either method here, so every caller must pass a cancellation token
    /// explicitly.
    /// </summary>
    Task<ReadingSourceRuleState> ReadAsync(
        string scope,
        Guid id,
        string type,
        CancellationToken ct);
    Task<ReadingSourceRuleState> SaveAsync(
        string scope,
        Guid id,
        string type,
        ReadingSourceRuleInput input,
        string token,
        CancellationToken ct);
}

public interface IReadingWorkAdministration
{
    /// <summary>
    /// ct comes before the optional articleId, so passing an article id needs a named argument or
    /// an explicit ct first.
    /// </summary>
    Task<ReadingWorkState> ReadAsync(CancellationToken ct = default, Guid? articleId = null);
    Task<ReadingDeskResult> ControlAsync(
        ReadingWorkCommand input,
        string token,
        CancellationToken ct = default);
}

/// <summary>
/// Bits combine: Header | Body is 5, All is 7, and None (0) selects no part.
/// </summary>
[Flags]
public enum ReadingParts
{
    None = 0,
    Header = 1,
    Cover = 2,
    Body = 4,
    All = Header | Cover | Body
}

public interface IReadingAddressAdministration
{
    Task<ReadingAddressState> ReadAsync(int page, CancellationToken ct = default);

    Task<ReadingAddressResult> ConvertAsync(
        string token,
        CancellationToken ct = default);

    Task<ReadingAddressResult> RemoveAsync(
        ReadingRedirectRemoval input,
        string token,
        CancellationToken ct = default);
}
