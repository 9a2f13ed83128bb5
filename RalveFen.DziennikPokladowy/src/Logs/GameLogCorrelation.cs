/*
 * Maps parsed log events to envelopes, deriving character, mission and objective identities from
 * the replay context rather than raw ids. Map feeds every event to the market context first, then
 * routes mission events through the checkpoint. Logins record the character and accepted missions
 * are registered. Mission ends, objectives and cargo progress are emitted only when the checkpoint
 * confirms them. Every identity is a lowercase SHA-256 hex of a JSON-serialised anonymous object,
 * so equal inputs give equal strings. Other events go to GameLogEnvelopeReplay, and trade and
 * market-layout places are rewritten through Market.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using RalveFen.Core.GameRecording;

namespace RalveFen.DziennikPokladowy.Logs;

internal sealed class GameLogCorrelation(
    GameLogReplayContext context,
    IGameLogMissionCheckpoint checkpoint,
    GameLogMarketContext market
)
{
    /// <summary>
    /// Replaced on every Map call with Observe's result, so after Map it already includes that
    /// event.
    /// </summary>
    internal GameLogMarketContext Market { get; private set; } = market;

    internal GameEventEnvelope? Map(GameEvent item)
    {
        // Runs before any branch, so events that end up returning null still update the market
        // state.
        Market = Market.Observe(item);
        if (item is MissionLoginCharacterLogObserved login)
        {
            // A login without a character id records null, and logins never produce an envelope.
            checkpoint.ObserveCharacter(
                login.CharacterId is { } id ? CharacterProof(id) : null,
                login.ObservedAt
            );
            return null;
        }
        // There is no return here: after registration the event continues to the general mapping
        // below.
        if (item is MissionAcceptedLogObserved accepted)
        {
            var scope = ObjectiveScopeAt(accepted.ObservedAt);
            if (scope is not null)
                checkpoint.Accept(MissionProof(scope, accepted.LocalMissionId), accepted.ObservedAt);
        }
        if (item is MissionEndLogObserved end)
        {
            var characterProof = CharacterProof(end.CharacterId);
            // Emitted only if this character's proof equals the checkpoint's character at that
            // time (asked with a null session) and the checkpoint resolves the mission proof.
            return characterProof == checkpoint.CharacterAt(end.ObservedAt, null)
                && checkpoint.Resolve(
                    MissionProof(characterProof, end.MissionId),
                    end.ObservedAt
                )
                ? GameLogEnvelopeReplay.MapMissionEnd(end, context)
                : null;
        }
        if (item is MissionObjectiveLogObserved objective)
            return MapObjective(objective);
        if (item is CargoGoalLogObserved goal)
            return MapCargoProgress(goal);
        var mapped = GameLogEnvelopeReplay.Map(item, context);
        // Only trade or market-layout payloads that have a place get it replaced through
        // Market.AtShop. All other envelopes pass through unchanged.
        return mapped?.Payload is GameTradeTransaction or GameMarketLayoutObserved
            && mapped.Place is { } observedPlace
                ? mapped with { Place = Market.AtShop(observedPlace, item.ObservedAt) }
                : mapped;
    }

    private GameEventEnvelope? MapCargoProgress(CargoGoalLogObserved marker)
    {
        var scope = ObjectiveScopeAt(marker.ObservedAt);
        if (scope is null)
            return null;
        var mission = MissionProof(scope, marker.MissionId);
        var objective = Hash(new { mission, marker.ObjectiveId });
        // Hashing the objective hash again gives cargo progress a checkpoint key distinct from the
        // one MapObjective would use. The state is 'delivered/required', for example '3/10'. A
        // false result suppresses the envelope.
        var state = Hash(new { objective });
        if (!checkpoint.ObserveObjective(mission, state, string.Create(CultureInfo.InvariantCulture, $"{marker.DeliveredScu}/{marker.RequiredScu}"), marker.ObservedAt))
            return null;
        return GameLogEnvelopeReplay.MapCargoProgress(
            marker,
            context,
            new GameMissionCargoProgressObserved(
                mission,
                objective,
                marker.DeliveredScu,
                marker.RequiredScu
            )
        );
    }

    private GameEventEnvelope? MapObjective(MissionObjectiveLogObserved marker)
    {
        var scope = ObjectiveScopeAt(marker.ObservedAt);
        if (scope is null)
            return null;
        var mission = MissionProof(scope, marker.MissionId);
        var objective = Hash(new { mission, marker.ObjectiveId });
        if (!checkpoint.ObserveObjective(mission, objective, marker.State, marker.ObservedAt))
            return null;
        // The kind comes from the text before the first '_', so 'dropoff_<guid>_3' maps to
        // Dropoff. An id without '_' is compared whole.
        return GameLogEnvelopeReplay.MapMissionObjective(
            marker,
            context,
            new GameMissionObjectiveObserved(
                mission,
                objective,
                marker.ObjectiveId.Split('_', 2)[0] switch
                {
                    "pickup" => GameMissionObjectiveKind.Pickup,
                    "dropoff" => GameMissionObjectiveKind.Dropoff,
                    "phase" => GameMissionObjectiveKind.Phase,
                    _ => GameMissionObjectiveKind.Other,
                },
                marker.State
            )
        );
    }

    private string? ObjectiveScopeAt(DateTimeOffset at) =>
        checkpoint.CharacterAt(at, context.SessionId);

    private string CharacterProof(ulong character) =>
        Hash(new { context.InstallationId, context.SessionId, Character = character });

    private static string MissionProof(string characterProof, Guid mission) =>
        Hash(new { Character = characterProof, Mission = mission });

    /// <summary>
    /// Both JSON property names and values feed the digest, so renaming an anonymous member changes
    /// every derived id.
    /// </summary>
    private static string Hash<T>(T value) =>
        Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)));
}
