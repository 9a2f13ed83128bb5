using System.Text.Json.Serialization;

namespace RalveFen.Core.GameRecording;

// Observed pilot state for the pilot's own ship. Each value is absent when it
// was not observed.
public sealed record GamePilotObserved(
    GameEntityReference Ship,
    GameCrewRole? Role,
    bool? EnginesEnabled,
    bool? Landed) : GameEventPayload
{
    // Set when the event repeats unchanged pilot values; omitted from JSON
    // when false.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool IsPresenceHeartbeat { get; init; }

    // Previously observed EnginesEnabled, for comparing against the current
    // value; omitted from JSON when null.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? PreviousEnginesEnabled { get; init; }
}
