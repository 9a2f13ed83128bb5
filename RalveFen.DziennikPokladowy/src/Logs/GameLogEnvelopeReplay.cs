/*
 * Turns game-log events into GameEventEnvelope records whose ids are derived from their content.
 * Read streams candidate events through a correlation object created for that call, and the public
 * Map translates a single event with Translate. The mission helpers pass in payloads they already
 * have. Every path ends in the private Map, which hashes a JSON identity with SHA-256 to form the
 * event id and writes that id into a trade transaction's requested-total evidence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using RalveFen.Core.GameRecording;
using RalveFen.Core.Trade;
namespace RalveFen.DziennikPokladowy.Logs;
public static class GameLogEnvelopeReplay
{
    /// <summary>
    /// This is an iterator, so no reading happens until enumeration, and each enumeration runs the
    /// body again from the start. Events that the correlation maps to null are skipped.
    /// </summary>
    public static IEnumerable<GameEventEnvelope> Read(TextReader source,
        GameLogReplayContext context, DateTimeOffset since)
    {
        // The correlation, with its new mission checkpoint and market context, lives only for this
        // enumeration, so nothing carries over from earlier replays.
        var correlation = new GameLogCorrelation(context, new ReplayMissionCheckpoint(),
            new GameLogMarketContext());
        foreach (var gameEvent in GameLogReplay.ReadCandidates(source, since))
        {
            var envelope = correlation.Map(gameEvent);
            if (envelope is not null)
                yield return envelope;
        }
    }
    /// <summary>
    /// Returns null when Translate finds no payload. That covers unmatched event kinds, freight
    /// elevator stages outside the listed set, and mission acceptances whose LocalMissionId is
    /// empty.
    /// </summary>
    public static GameEventEnvelope? Map(GameEvent gameEvent, GameLogReplayContext context)
    {
        var (payload, place) = Translate(gameEvent);
        return payload is null ? null : Map(gameEvent, context, payload, place);
    }
    /// <summary>
    /// Mission end, objective and cargo progress events have no place. The mission end payload
    /// keeps only Outcome, but its MissionId still goes into the id computed in Map.
    /// </summary>
    internal static GameEventEnvelope MapMissionEnd(MissionEndLogObserved item,
        GameLogReplayContext context)
        => Map(item, context, new GameMissionResolvedObserved(item.Outcome), null);
    internal static GameEventEnvelope MapMissionObjective(
        MissionObjectiveLogObserved item, GameLogReplayContext context,
        GameMissionObjectiveObserved payload) => Map(item, context, payload, null);
    internal static GameEventEnvelope MapCargoProgress(CargoGoalLogObserved item,
        GameLogReplayContext context, GameMissionCargoProgressObserved payload)
        => Map(item, context, payload, null);
    /// <summary>
    /// The id is deterministic: the same session, build, time, place and payload always hash to the
    /// same id. Replaying the same log therefore reproduces the ids instead of minting new ones.
    /// </summary>
    private static GameEventEnvelope Map(GameEvent gameEvent, GameLogReplayContext context,
        GameEventPayload payload, GamePlaceContext? place)
    {
        // The property names, their order and SchemaVersion all shape the serialized JSON and so
        // the hash. Renaming or reordering them, or changing the version, changes every id.
        var unstableIdentity = new
        {
            SchemaVersion = 1,
            context.SessionId,
            context.Build,
            gameEvent.ObservedAt,
            place,
            payload
        };
        // Only mission acceptance and mission end events contribute a mission id. For every other
        // event, Guid.Empty means the identity is hashed as it stands.
        var missionId = gameEvent is MissionAcceptedLogObserved accepted
            ? accepted.LocalMissionId
            : gameEvent is MissionEndLogObserved end ? end.MissionId : Guid.Empty;
        // With a mission id, the identity is wrapped together with missionId, so two events that
        // match in everything except their mission still get different ids.
        var bytes = missionId == Guid.Empty
            ? JsonSerializer.SerializeToUtf8Bytes(unstableIdentity)
            : JsonSerializer.SerializeToUtf8Bytes(
                new { unstableIdentity, missionId });
        // SHA-256 gives 32 bytes, so the id is a 64-character lowercase hex string.
        var eventId = Convert.ToHexStringLower(SHA256.HashData(bytes));
        // The hash is taken before the evidence is touched, so the id never depends on itself. The
        // evidence list, created empty by Transaction, becomes a copy holding just this id.
        if (payload is GameTradeTransaction transaction && transaction.RequestedTotal is { } total)
        {
            payload = transaction with
            {
                RequestedTotal = total with { Evidence = total.Evidence with { EventIds = [eventId] } }
            };
        }
        return new GameEventEnvelope(eventId, context.InstallationId,
            context.SessionId, gameEvent.ObservedAt, context.Build,
            GameEventSource.GameLog, place, payload);
    }
    /// <summary>
    /// Purchases are always counted in centi-SCU. Sales take Scu when QuantityScu has a value,
    /// otherwise Entity when QuantityItems has one, otherwise Unknown. Cargo rows with a
    /// CommodityKey use the shop name without checks, while rows without one must pass
    /// AtObservedShop.
    /// </summary>
    private static (GameEventPayload? Payload, GamePlaceContext? Place) Translate(GameEvent gameEvent)
        => gameEvent switch
        {
            CargoPurchaseRequested purchase => (Transaction(TradeDirection.PlayerBuys,
                purchase.ResourceGuid, purchase.ObservedAt, new GameCargoQuantity(
                    purchase.LoggedQuantityCentiScu, GameCargoUnit.CentiScu),
                purchase.TotalAuec, purchase.AutoLoading, purchase.Boxes), AtShop(purchase.ShopName)),
            CargoSaleRequested sale => (Transaction(TradeDirection.PlayerSells,
                sale.ResourceGuid, sale.ObservedAt, new GameCargoQuantity(
                    sale.LoggedQuantity, sale.QuantityScu.HasValue ? GameCargoUnit.Scu
                        : sale.QuantityItems.HasValue ? GameCargoUnit.Entity : GameCargoUnit.Unknown),
                sale.TotalAuec, sale.AutoLoading, sale.Boxes), AtShop(sale.ShopName)),
            MarketOfferLayout layout => (new GameMarketLayoutObserved(new GameEntityReference(
                "game-commodity-layout", layout.CommodityKey), layout.BoxSizesScu),
                AtShop(layout.ShopName)),
            PlayerCargoRowObserved { CommodityKey: { } commodityKey } row =>
                (new GameCargoInventoryObserved(new GameEntityReference(
                    "game-commodity-layout", commodityKey),
                    null, Boxes(row.Boxes)), AtShop(row.ShopName)),
            PlayerCargoRowObserved row => (new GameCargoInventoryObserved(null, null,
                Boxes(row.Boxes)), AtObservedShop(row.ShopName)),
            VehicleCargoReadFailed failed => (new GameVehicleCargoReadFailed(
                ResultCode(failed.InventoryResult), ResultCode(failed.LooseItemResult),
                ResultCode(failed.CapacityResult), ResultCode(failed.ResourceContainerResult),
                ResultCode(failed.ResourceContainerInventoryResult)), null),
            ShardIdUpdated shard => (new GameShardObserved(shard.ShardId), null),
            GameServerDisconnectedLogObserved server => (
                new GameServerDisconnectedObserved(server.ErrorCode), null),
            GameMainMenuLogObserved => (new GameMainMenuObserved(), null),
            GameWorldLoadedLogObserved => (new GameWorldLoadedObserved(), null),
            JournalLogObserved journal => (new GameLogActivityObserved(
                journal.Activity, journal.Value), null),
            LocationInventoryRequested inventory => (new GameCargoOperationObserved(
                GameCargoOperation.InventoryRequested, GameCargoOperationStatus.Confirmed), new GamePlaceContext(
                new GameEntityReference("game-inventory", inventory.LocationKey),
                null, null)),
            RouteCalculated route => (new GameJourneyObserved(GameJourneyChange.RoutePlanned,
                new GameEntityReference("game-destination", route.DestinationKey)), null),
            QuantumArrived => (new GameJourneyObserved(GameJourneyChange.QuantumArrived, null), null),
            ElevatorTransferRejected rejected => (new GameCargoOperationObserved(
                GameCargoOperation.FreightElevator, GameCargoOperationStatus.Rejected,
                rejected.Reason), null),
            FreightElevatorLogObserved elevator when elevator.Stage
                is GameFreightElevatorStage.StackSplitRequested or GameFreightElevatorStage.StackSplitSucceeded
                or GameFreightElevatorStage.UnstowRequested or GameFreightElevatorStage.PlatformRaising
                or GameFreightElevatorStage.PlatformOpenIdle => (new GameFreightElevatorObserved(
                    elevator.Stage, elevator.SplitCount, elevator.RemainingStackCount,
                    elevator.RequestEntityCount), null),
            MissionAcceptedLogObserved { LocalMissionId: var missionId }
                when missionId != Guid.Empty => (new GameMissionAcceptedObserved(), null),
            _ => (null, null)
        };
    /// <summary>
    /// Despite the nullable return type, this always returns a place where only the shop is set.
    /// </summary>
    private static GamePlaceContext? AtShop(string name)
        => new(null, new GameEntityReference("game-shop", name), null);
    /// <summary>
    /// Accepts only names of 8 to 128 characters that start with "SCShop_" and contain nothing but
    /// ASCII letters, digits and underscores; any other name gives no place. For example, "SCShop_"
    /// alone is 7 characters and is rejected.
    /// </summary>
    private static GamePlaceContext? AtObservedShop(string? name)
        => name is { Length: > 7 and <= 128 } && name.StartsWith("SCShop_", StringComparison.Ordinal)
            && name.All(character => char.IsAsciiLetterOrDigit(character) || character == '_')
            ? AtShop(name) : null;
    /// <summary>
    /// Passes a raw code through only when GameVehicleCargoReadFailed.IsResultCode accepts it, so
    /// unrecognised text becomes null.
    /// </summary>
    private static string? ResultCode(string? raw)
        => GameVehicleCargoReadFailed.IsResultCode(raw) ? raw : null;
    /// <summary>
    /// The total is recorded as the requested amount at observedAt. Handling stays null when
    /// auto-loading is unknown.
    /// </summary>
    private static GameTradeTransaction Transaction(TradeDirection direction, Guid resourceGuid,
        DateTimeOffset observedAt, GameCargoQuantity quantity, decimal requestedTotal,
        bool? autoLoading, CargoBoxes[] boxes)
    {
        // The resource guid is written in "D" form, with hyphens and 36 characters. The evidence
        // id list starts empty and is filled in by Map.
        return new GameTradeTransaction(direction,
            new GameEntityReference("game-resource",
                resourceGuid.ToString("D")), GameTradeStatus.Requested)
        {
            // For Handling, true maps to Automatic and false maps to Manual.
            RequestedQuantity = quantity,
            RequestedTotal = new GameMeasurement<GamePrice>(
                new GamePrice(requestedTotal, GamePriceKind.RequestedAmount, null), observedAt,
                new(GameEventSource.GameLog, GameEvidenceKind.LogEvent, [])),
            Handling = autoLoading is bool loading ? loading ? GameCargoHandling.Automatic : GameCargoHandling.Manual : null,
            Boxes = Boxes(boxes)
        };
    }
    /// <summary>
    /// Returns null when the array is empty, or when any count is fractional or above int.MaxValue,
    /// so the int cast never drops a fraction. For example, one box of size 32 with count 3 becomes
    /// GameCargoBoxes(32, 3), but a single count of 2.5 makes the whole result null.
    /// </summary>
    private static GameCargoBoxes[]? Boxes(CargoBoxes[] boxes)
        => boxes.Length == 0 || !boxes.All(
            box => box.Count <= int.MaxValue && box.Count == decimal.Truncate(box.Count))
            ? null : boxes.Select(box => new GameCargoBoxes(box.SizeScu, (int)box.Count)).ToArray();
}
