using RalveFen.Core.GameRecording;

namespace RalveFen.DziennikPokladowy.Local;

/// <summary>The installation-bound result; secret, names, and request payload are absent.</summary>
public sealed record GameRememberedLink(
    Guid InstallationId,
    GameDevicePairingStatus Status,
    GameDeviceScopes Scopes);

/// <summary>
/// Scopes default to None when only a status is given.
/// </summary>
public sealed record GamePanelConsents(
    GamePanelConsentStatus Status,
    GameDeviceScopes Scopes = GameDeviceScopes.None)
{
    /// <summary>No usable link here: nothing granted.</summary>
    public static GamePanelConsents None { get; } = new(GamePanelConsentStatus.Unlinked);
}
