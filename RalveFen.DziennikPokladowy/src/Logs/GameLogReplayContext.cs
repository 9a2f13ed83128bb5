/*
 * Identifies a replayed log, which is valid only when installation, session and build channel are
 * all set.
 */
namespace RalveFen.DziennikPokladowy.Logs;

using RalveFen.Core.GameRecording;

public sealed record GameLogReplayContext(
    Guid InstallationId,
    string SessionId,
    GameBuild Build)
{
    public bool IsValid =>
        InstallationId != Guid.Empty &&
        !string.IsNullOrWhiteSpace(SessionId) &&
        !string.IsNullOrWhiteSpace(Build?.Channel);
}
