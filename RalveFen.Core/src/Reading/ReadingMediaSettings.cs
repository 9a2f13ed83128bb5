/*
 * Holds persisted reading-media settings: an admin snapshot, a local comment policy that validates
 * its own limits, and a save result pairing a policy with an optional error.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalveFen.Core.Reading;

/// <summary>Admin view of persisted media settings.</summary>
public sealed record ReadingMediaAdminState(
    bool Allowed,
    ReadingMediaPolicy? Policy = null,
    string? Token = null,
    ReadingDiscussionSyncPolicy? DiscussionSync = null,
    ReadingLocalCommentPolicy? LocalComments = null);

public sealed record ReadingLocalCommentPolicy(
    Guid Version,
    int MaxCharacters = ReadingLocalCommentPolicy.StorageMaxCharacters,
    int IntervalSeconds = 10,
    bool RetentionEnabled = false,
    int RetentionDays = 30,
    bool GuestsEnabled = false,
    bool ModerateGuests = true,
    bool UseDiscussionHeading = false,
    int GuestIdentityRetentionDays = 30)
{
    /// <summary>
    /// Shared cap: the MaxCharacters default and the upper bound checked in Validate.
    /// </summary>
    public const int StorageMaxCharacters = 10000;
    public void Validate()
    {
        // Checked first, so when several values are invalid this message is the one thrown.
        if (GuestIdentityRetentionDays is < 1 or > 36500)
            throw new ArgumentException("Retencja danych antyspamowych: 1–36 500 dni.");
        // IntervalSeconds of 0 passes; only negative values fail.
        if (MaxCharacters is < 1 or > StorageMaxCharacters || IntervalSeconds < 0
            || RetentionDays is < 1 or > 36500)
            throw new ArgumentException("Limit komentarza: 1–10 000 znaków. Odstęp musi być nieujemny; 0 wyłącza odstęp. Retencja: 1–36 500 dni.");
    }
}

/// <summary>
/// Error defaults to null when only a policy is given.
/// </summary>
public sealed record ReadingMediaSaveResult(ReadingMediaPolicy Policy, string? Error = null);
