/*
 * Contract for recording character proofs over time, accepting and resolving proofs, and observing
 * objective states; CharacterAt takes an optional beforeFirstLogin value.
 */
using System;

namespace RalveFen.DziennikPokladowy.Logs;

internal interface IGameLogMissionCheckpoint
{
    void ObserveCharacter(string proof, DateTimeOffset at);
    string? CharacterAt(DateTimeOffset at, string? beforeFirstLogin = null);
    void Accept(string proof, DateTimeOffset at);
    bool Resolve(string proof, DateTimeOffset at);
    bool ObserveObjective(
        string mission,
        string objective,
        string state,
        DateTimeOffset at);
}
