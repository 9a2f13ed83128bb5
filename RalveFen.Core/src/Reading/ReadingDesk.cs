/*
 * Immutable records describe reading desk data: an action's result, an action tied to an article
 * version, and a row of article state that projects itself into a selection item.
 */
using System.Security.Cryptography;

namespace RalveFen.Core.Reading;

public sealed record ReadingDeskResult(bool Applied, string Message, Guid? WorkId = null);
public sealed record DeskAction(Guid ArticleId, int Version, string Action);

public sealed record DeskRow(
    Guid Id,
    int Version,
    bool Forum,
    bool Published,
    bool WasPublished,
    bool MediaPending,
    bool HasDraftChanges,
    string Title,
    string Author,
    DateTimeOffset UpdatedAt,
    DateTimeOffset ObservedAt,
    string CoverUrl,
    string ScheduleStatus,
    DateTimeOffset? ScheduledAt,
    bool ForumLinked = false,
    bool MediaProcessing = false,
    DateTimeOffset WrittenAt = default,
    DateTimeOffset? SourceEditedAt = null,
    DateTimeOffset? SavedEditAt = null,
    bool Ready = false,
    string? SourceUrl = null,
    bool CoverUnavailable = false)
{
    /// <summary>
    /// Publishable holds when the row is unpublished or has draft changes; Withdrawn only when it
    /// was published before but not now; Scheduled needs ScheduleStatus exactly "pending", compared
    /// case-sensitively.
    /// </summary>
    public DeskSelectionItem Selection() => new(
        Id,
        Version,
        Title,
        !Published || HasDraftChanges,
        !Published && WasPublished,
        ScheduleStatus == "pending");
}

public sealed record DeskSelectionItem(Guid Id, int Version, string Title, bool Publishable, bool Withdrawn, bool Scheduled);
