/*
 * Data records for device pairing: the issued code and secret with their expiry, a device's status
 * and scopes, and linked-device entries.
 */
namespace RalveFen.Core.GameRecording;

public sealed record GameDevicePairing(
    Guid InstallationId,
    string VerificationCode,
    string DeviceSecret,
    DateTimeOffset ExpiresAt);

public sealed record GameDeviceStatus(
    GameDevicePairingStatus Status,
    GameDeviceScopes Scopes)
{
    /// <summary>
    /// Unset, the policy stays null and both flags stay false.
    /// </summary>
    public GameTerminalCapturePolicy? TerminalCapturePolicy { get; init; }

    public bool SupportsExtendedJournalEvents { get; init; }

    public bool SupportsJournalActivities { get; init; }
}

public sealed record GameLinkedDevice(
    Guid Id,
    DateTimeOffset LinkedAt,
    DateTimeOffset? RevokedAt);
