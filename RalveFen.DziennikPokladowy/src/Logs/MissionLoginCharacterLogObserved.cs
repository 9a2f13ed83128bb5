/*
 * Login status event whose CharacterId is null unless the state was CURRENT.
 */
using System;

namespace RalveFen.DziennikPokladowy.Logs;

internal sealed record MissionLoginCharacterLogObserved(
    DateTimeOffset ObservedAt)
    : GameEvent(ObservedAt)
{
    internal ulong? CharacterId { get; init; }
}
