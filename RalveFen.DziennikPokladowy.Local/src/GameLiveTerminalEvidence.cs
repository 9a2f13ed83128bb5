/*
 * Immutable pairing of one game process identity with one game event envelope.
 */
namespace RalveFen.DziennikPokladowy.Local;

public sealed record GameLiveTerminalEvidence(
    GameProcessIdentity Process,
    Core.GameRecording.GameEventEnvelope Event);
