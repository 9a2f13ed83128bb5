namespace RalveFen.Core.GameRecording;

// Packet-observed landing-gear state of a ship, together with the state it
// replaced.
public sealed record GameLandingGearObserved(
    GameEntityReference Ship,
    GameLandingGearState Previous,
    GameLandingGearState State) : GameEventPayload;
