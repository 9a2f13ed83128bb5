namespace RalveFen.Core.GameRecording;

// Market-scoped session opened or closed by observed states; the end reason is
// only set when the session closes for a known reason.
public sealed record GameSessionObserved(
    GameSessionChange Change,
    GameMarketScope? Scope = null,
    GameSessionEndReason? EndReason = null) : GameEventPayload;
