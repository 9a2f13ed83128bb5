namespace RalveFen.Core.GameRecording;

// Packet-observed flight state of a ship. Speed and radar altitude are only
// present when they were observed.
public sealed record GameFlightObserved(
    GameEntityReference Ship,
    GameFlightChange Change,
    double? SpeedInMetresPerSecond,
    double? RadarAltitudeInMetres) : GameEventPayload;
