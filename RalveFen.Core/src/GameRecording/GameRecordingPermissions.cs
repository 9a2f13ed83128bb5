using System.Text.Json.Serialization;

namespace RalveFen.Core.GameRecording;

/// <summary>
/// Defines the Game device scopes authorized for recording and their non-transferable enrollment revision.
/// </summary>
/// <param name="Scopes">The exact authorized Game device scopes.</param>
/// <param name="Revision">The non-transferable enrollment revision containing those scopes.</param>
public sealed record GameRecordingPermissions(
    GameDeviceScopes Scopes,
    long Revision)
{
    /// <summary>Gets the exact authorized Game device scopes.</summary>
    [JsonRequired]
    public GameDeviceScopes Scopes { get; init; } = Scopes;

    /// <summary>Gets the non-transferable enrollment revision containing those scopes.</summary>
    [JsonRequired]
    public long Revision { get; init; } = Revision;
}
