/*
 * Defines the abstract base record for observations read from the game log and registers each
 * concrete subtype for System.Text.Json polymorphic serialization. When serialized as GameEvent,
 * each event carries a "kind" discriminator naming its subtype, so it can be read back as the same
 * record type.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using RalveFen.Core.GameRecording;
namespace RalveFen.DziennikPokladowy.Logs;
/// <summary>
/// Serializing through GameEvent works only for the subtypes registered here. A new event record
/// needs its own JsonDerivedType line with a unique discriminator, or System.Text.Json refuses to
/// write it as a GameEvent.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(MarketOfferLayout), "marketOfferLayout")]
[JsonDerivedType(typeof(CargoPurchaseRequested), "cargoPurchaseRequested")]
[JsonDerivedType(typeof(CargoSaleRequested), "cargoSaleRequested")]
[JsonDerivedType(typeof(PlayerCargoRowObserved), "playerCargoRowObserved")]
[JsonDerivedType(typeof(VehicleCargoReadFailed), "vehicleCargoReadFailed")]
[JsonDerivedType(typeof(ShardIdUpdated), "shardIdUpdated")]
[JsonDerivedType(typeof(GameServerDisconnectedLogObserved), "gameServerDisconnected")]
[JsonDerivedType(typeof(GameMainMenuLogObserved), "gameMainMenu")]
[JsonDerivedType(typeof(GameWorldLoadedLogObserved), "gameWorldLoaded")]
[JsonDerivedType(typeof(ElevatorTransferRejected), "elevatorTransferRejected")]
[JsonDerivedType(typeof(FreightElevatorLogObserved), "freightElevatorObserved")]
[JsonDerivedType(typeof(LocationInventoryRequested), "locationInventoryRequested")]
[JsonDerivedType(typeof(RouteCalculated), "routeCalculated")]
[JsonDerivedType(typeof(QuantumArrived), "quantumArrived")]
[JsonDerivedType(typeof(MissionAcceptedLogObserved), "missionAccepted")]
[JsonDerivedType(typeof(JournalLogObserved), "journalLogObserved")]
public abstract record GameEvent(DateTimeOffset ObservedAt);
/// <summary>
/// Value is optional and defaults to null. The replay copies Activity and Value unchanged into a
/// GameLogActivityObserved payload.
/// </summary>
internal sealed record JournalLogObserved(DateTimeOffset ObservedAt,
    GameLogActivityKind Activity,
    long? Value = null) : GameEvent(ObservedAt);
