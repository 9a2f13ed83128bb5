/*
 * Shapes for reviewing an imported reading draft: a state snapshot with its category options,
 * media issues and attachment choices; attachment-approval and category inputs tied to an article
 * id and version; and a source comparison result.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;

namespace RalveFen.Core.Reading;

/// <summary>
/// Only Allowed is required; every other member has a default, so a refused result can be built
/// from Allowed alone.
/// </summary>
public sealed record ReadingImportedDraftState(bool Allowed,
    ReadingArticle Article = null, int Version = 0, bool Published = false,
    bool MediaPending = false, bool CanPublish = false,
    ReadingCategoryOption[] Categories = null, ReadingMediaIssue[] Issues = null,
    string Token = null, ReadingReceiveState Receive = null,
    int? TopicReplyCount = null, bool TopicSourceUnavailable = false,
    ReadingAttachmentChoice[] AttachmentChoices = null);

public sealed record ReadingAttachmentChoice(int Id, string Name, bool Approved);
public sealed record ReadingAttachmentOverrideInput(Guid ArticleId,
    int Version, int AttachmentId, bool Approve);

public sealed class ReadingImportedCategoryInput
{
    public Guid ArticleId { get; set; }
    [Range(0, int.MaxValue)] public int Version { get; set; }
    /// <summary>
    /// AllowEmptyStrings lets the default empty slug pass Required, while StringLength still caps
    /// it at 200 characters.
    /// </summary>
    [Required(AllowEmptyStrings = true), StringLength(200)] public string Slug { get; set; } = "";
    [Required(AllowEmptyStrings = true)] public string CategoryId { get; set; } = "";
    /// <summary>
    /// On an array, MaxLength limits the number of entries to 100, not the length of each id.
    /// </summary>
    [Required, MaxLength(100)] public string[] AdditionalCategoryIds { get; set; } = Array.Empty<string>();
}

/// <summary>
/// Like the draft state, only Allowed is required, with Fingerprint defaulting to an empty string.
/// </summary>
public sealed record ReadingSourceComparison(bool Allowed,
    Guid ArticleId = default, int Version = 0, string Fingerprint = "",
    ReadingSourceField[] Fields = null, string Error = null,
    bool SourceChanged = false);
