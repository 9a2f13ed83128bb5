namespace RalveFen.Core.GameRecording;

// Observed journey opening or closing toward a destination.
public sealed record GameJourneyObserved(
    GameJourneyChange Change,
    GameEntityReference Destination) : GameEventPayload;
