/*
 * Objective push event with the mission GUID, raw objective id and state suffix.
 */
using System;

namespace RalveFen.DziennikPokladowy.Logs;

internal sealed record MissionObjectiveLogObserved(
    DateTimeOffset ObservedAt,
    Guid MissionId,
    string ObjectiveId,
    string State)
    : GameEvent(ObservedAt);
