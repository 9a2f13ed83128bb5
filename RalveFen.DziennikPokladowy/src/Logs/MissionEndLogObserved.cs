/*
 * Event for a parsed EndMission line; Read sets a non-empty MissionId and a nonzero CharacterId.
 */
using System;
using RalveFen.Core.GameRecording;

namespace RalveFen.DziennikPokladowy.Logs;

internal sealed record MissionEndLogObserved(
    DateTimeOffset ObservedAt,
    GameMissionOutcome Outcome)
    : GameEvent(ObservedAt)
{
    internal Guid MissionId { get; init; }

    internal ulong CharacterId { get; init; }
}
