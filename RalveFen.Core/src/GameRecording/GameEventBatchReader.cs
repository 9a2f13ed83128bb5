/*
 * Parses a JSON batch of game events into a receipt array with one result per array element, in
 * input order. Read enforces the byte limit, the root shape and the event limit by throwing, then
 * passes each element to ReadEvent. ReadEvent checks the id and schema version directly on the
 * JsonElement before deserializing, so later failures can still report the id. HasKnownShape then
 * applies per-payload-type rules built from the small text, reference, scope and instrument
 * validators at the end. The only shared state is the static serializer options.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

using RalveFen.Core.Trade;

namespace RalveFen.Core.GameRecording;

/// <summary>
/// Defines an explicit result in the ordered Game event receipt contract.
/// </summary>
public sealed record GameEventReceipt(string EventId, GameEventReceiptStatus Status);

/// <summary>
/// Defines an explicit result in the ordered Game event receipt contract.
/// </summary>
public enum GameEventReadStatus
{
    /// <summary>
    /// Parsed is the only status whose result carries the deserialized envelope; ReadEvent attaches
    /// Event in no other case.
    /// </summary>
    Parsed,

    /// <summary>
    /// Marks an event whose envelope is valid but whose future producer revision
    /// is outside the consumer's fully understood domain shape.
    /// </summary>
    UnrecognizedPayload,
    /// <summary>
    /// Set when schemaVersion is a valid Int32 that differs from
    /// GameEventEnvelope.CurrentSchemaVersion; the event id is still reported.
    /// </summary>
    UnsupportedVersion,
    /// <summary>
    /// Covers a missing or malformed eventId (EventId is then null), a missing or non-Int32
    /// schemaVersion, and required envelope fields that fail their checks after deserialization.
    /// </summary>
    InvalidEnvelope
}

/// <summary>
/// Carries the per-event receipt for a batch that can be accepted only after
/// every event has been durably persisted.
/// </summary>
public sealed record GameEventReadResult(
    string? EventId,
    GameEventReadStatus Status,
    GameEventEnvelope? Event = null);

/// <summary>
/// Reads an exact Game.dll wire batch without rejecting future event variants
/// or fields that this Core version has not yet modelled.
/// </summary>
public static class GameEventBatchReader
{
    /// <summary>
    /// The Web defaults are overridden so property names must match case exactly and a repeated
    /// property is rejected during deserialization, which ReadEvent reports as UnrecognizedPayload.
    /// Metadata properties may appear anywhere in an object.
    /// </summary>
    private static readonly JsonSerializerOptions WireOptions = new (JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = false,
        AllowOutOfOrderMetadataProperties = true,
        AllowDuplicateProperties = false
    };

    /// <summary>
    /// Parses a batch body into an ordered receipt. Shape validation errors are
    /// assigned to the offending event so the rest of the batch can continue.
    /// </summary>
    public static GameEventReadResult[] Read(ReadOnlyMemory<byte> body, int maxBytes, int maxEvents)
    {
        // The size check runs before parsing, so an oversized body is refused without building a
        // document; a body of exactly maxBytes passes.
        if (body.Length > maxBytes)
            throw new ArgumentException("The event batch exceeds its byte limit.", nameof(body));
        // Malformed JSON throws here and fails the whole batch, unlike shape errors in single
        // events.
        using var document = JsonDocument.Parse(body);
        // TryGetProperty is case-sensitive, so a root with "Events" instead of "events" is
        // rejected.
        if (document.RootElement.ValueKind != JsonValueKind.Object ||
            !document.RootElement.TryGetProperty("events", out var events) ||
            events.ValueKind != JsonValueKind.Array)
            throw new JsonException("An event batch must contain an events array.");
        // The limit counts array elements; an empty array passes and yields an empty receipt.
        if (events.GetArrayLength() > maxEvents)
            throw new ArgumentException("The event batch exceeds its event limit.", nameof(body));
        // ToArray reads every element before the using block disposes the document; a lazy
        // sequence would read from a disposed document. Invalid elements still get a result, so
        // count and order match the input.
        return events.EnumerateArray().Select(ReadEvent).ToArray();
    }

    /// <summary>
    /// The id is checked first so that later failures can still name the event. The version is
    /// checked before deserializing, so a different schema is reported as UnsupportedVersion rather
    /// than as a failed parse.
    /// </summary>
    private static GameEventReadResult ReadEvent(JsonElement item)
    {
        // Without a usable id the receipt has a null EventId.
        if (item.ValueKind != JsonValueKind.Object ||
            !item.TryGetProperty("eventId", out var idProperty) ||
            idProperty.ValueKind != JsonValueKind.String ||
            !IsEventId(idProperty.GetString()))
            return new GameEventReadResult(null, GameEventReadStatus.InvalidEnvelope);
        var id = idProperty.GetString();
        // TryGetInt32 rejects fractions and out-of-range numbers, so 1.5 or 3000000000 gives
        // InvalidEnvelope, as does the string "1".
        if (!item.TryGetProperty("schemaVersion", out var versionProperty) ||
            versionProperty.ValueKind != JsonValueKind.Number ||
            !versionProperty.TryGetInt32(out var version))
            return new GameEventReadResult(id, GameEventReadStatus.InvalidEnvelope);
        if (version != GameEventEnvelope.CurrentSchemaVersion)
            return new GameEventReadResult(id, GameEventReadStatus.UnsupportedVersion);
        try
        {
            // The whole element, including eventId and schemaVersion, is deserialized into the
            // envelope.
            var envelope = item.Deserialize<GameEventEnvelope>(WireOptions);
            // A Guid.Empty installation and a default ObservedAt count as absent, and a null Build
            // fails through RequiredText. Source must be a defined value other than Unknown.
            if (envelope is null || envelope.InstallationId == Guid.Empty ||
                !RequiredText(envelope.SessionId, 128) || envelope.ObservedAt == default ||
                !RequiredText(envelope.Build?.Channel, 32) || envelope.Payload is null ||
                !Enum.IsDefined(envelope.Source) || envelope.Source == GameEventSource.Unknown)
                return new GameEventReadResult(id, GameEventReadStatus.InvalidEnvelope);
            // A sound envelope whose payload fails the shape rules is reported as
            // UnrecognizedPayload, not InvalidEnvelope.
            return HasKnownShape(envelope)
                ? new GameEventReadResult(id, GameEventReadStatus.Parsed, envelope)
                : new GameEventReadResult(id, GameEventReadStatus.UnrecognizedPayload);
        }
        catch (JsonException)
        {
            // A JsonException, such as a mismatched value type or a duplicate property, affects
            // only this event. Other exception types are not caught and end the whole Read call.
            return new GameEventReadResult(id, GameEventReadStatus.UnrecognizedPayload);
        }
    }

    /// <summary>
    /// Called only after ReadEvent has confirmed that Build and Payload are non-null, so Build is
    /// dereferenced without checks. Optional fields pass when null and are checked when present,
    /// and many payload types also fix the allowed Source and require a null Place. Because
    /// &amp;&amp; binds tighter than ||, a session EndReason is allowed only with Ended. A wallet
    /// delta must be a nonzero whole number within long range, so 12.5 fails. A gap's
    /// LastConfirmedAt is allowed only for ObservationConflict and must not be after ObservedAt.
    /// Unlisted payload types fall to false.
    /// </summary>
    private static bool HasKnownShape(GameEventEnvelope envelope) =>
        (envelope.Build.Patch is null || RequiredText(envelope.Build.Patch, 32)) &&
        (envelope.Build.ClientBuild is null || envelope.Build.ClientBuild > 0) &&
        (envelope.Place?.Location is null || ValidReference(envelope.Place.Location)) &&
        (envelope.Place?.Terminal is null || ValidReference(envelope.Place.Terminal)) &&
        ValidScope(envelope.Place?.Scope) && envelope.Payload switch
        {
            GameSessionObserved session => Enum.IsDefined(session.Change) && ValidScope(session.Scope) &&
                (session.EndReason is null || session.Change == GameSessionChange.Ended &&
                    Enum.IsDefined(session.EndReason.Value)),
            GameJourneyObserved journey => Enum.IsDefined(journey.Change) &&
                (journey.Destination is null || ValidReference(journey.Destination)),
            GamePilotObserved pilot =>
                (pilot.Role is null || Enum.IsDefined(pilot.Role.Value)) &&
                (pilot.Ship is null || ValidReference(pilot.Ship)) &&
                (pilot.PreviousEnginesEnabled is null || pilot is
                {
                    // A previous engine state is accepted only on a non-heartbeat Pilot event that
                    // has a ship and a current engine state, and only when the two differ:
                    // previous false with current true passes, while true and true fails.
                    Role: GameCrewRole.Pilot,
                    Ship: not null,
                    EnginesEnabled: not null,
                    IsPresenceHeartbeat: false
                } &&
                pilot.PreviousEnginesEnabled != pilot.EnginesEnabled),
            GameCargoOperationObserved operation => Enum.IsDefined(operation.Operation) && Enum.IsDefined(operation.Status) && (operation.FailureCode is null || RequiredText(operation.FailureCode, 128)),
            GameFreightElevatorObserved freight => envelope.Source == GameEventSource.GameLog &&
                envelope.Place is null && ValidFreightStage(freight),
            GameMissionAcceptedObserved => envelope.Source == GameEventSource.GameLog && envelope.Place is null,
            GameMissionResolvedObserved { Outcome: { } outcome } => envelope.Source == GameEventSource.GameLog &&
                envelope.Place is null && Enum.IsDefined(outcome),
            GameMissionObjectiveObserved objective => envelope.Source == GameEventSource.GameLog && envelope.Place is null &&
                Enum.IsDefined(objective.Objective) && GameMissionObjectiveObserved.IsStateCode(objective.State.AsSpan()) &&
                GameMissionObjectiveObserved.IsOpaqueKey(objective.ContractKey) &&
                GameMissionObjectiveObserved.IsOpaqueKey(objective.ObjectiveKey),
            GameMissionCargoProgressObserved progress => envelope.Source == GameEventSource.GameLog && envelope.Place is null &&
                progress.HasValidQuantity &&
                GameMissionObjectiveObserved.IsOpaqueKey(progress.ContractKey) && GameMissionObjectiveObserved.IsOpaqueKey(progress.ObjectiveKey),
            GameLogActivityObserved activity => envelope.Source == GameEventSource.GameLog && envelope.Place is null && activity.HasValidValue,
            GameMarketLayoutObserved layout => ValidReference(layout.Commodity) && layout.BoxSizesInScu is not null,
            GameCargoInventoryObserved inventory => inventory.Commodity is not null ? ValidReference(inventory.Commodity) : envelope.Source == GameEventSource.GameLog && inventory.Quantity is null,
            GameVehicleCargoReadFailed failed => envelope.Source == GameEventSource.GameLog && envelope.Place is null && new[]
            {
                failed.InventoryResult, failed.LooseItemResult, failed.CapacityResult,
                failed.ResourceContainerResult, failed.ResourceContainerInventoryResult
            }.All(code => code is null || GameVehicleCargoReadFailed.IsResultCode(code)),
            GameShardObserved shard => envelope.Source == GameEventSource.GameLog && envelope.Place is null &&
                GameShardObserved.IsLogIdentifier(shard.ShardId.AsSpan()),
            GameServerDisconnectedObserved disconnected => envelope.Source == GameEventSource.GameLog &&
                envelope.Place is null && disconnected.ErrorCode > 0,
            GameMainMenuObserved or GameWorldLoadedObserved => envelope.Source == GameEventSource.GameLog && envelope.Place is null,
            GameMarketObservation observation => ValidReference(observation.Commodity) &&
                Enum.IsDefined(observation.Direction),
            GameTradeTransaction trade => ValidReference(trade.Commodity) && Enum.IsDefined(trade.Status) &&
                Enum.IsDefined(trade.Direction),
            GameWalletDeltaObserved wallet => envelope.Source == GameEventSource.LocalTelemetry &&
                wallet.DeltaAuec is >= long.MinValue and <= long.MaxValue and not 0 &&
                decimal.Truncate(wallet.DeltaAuec) == wallet.DeltaAuec,
            GameInputAvailabilityObserved => envelope.Source == GameEventSource.LocalTelemetry,
            GameRecordingGapObserved gap => envelope.Source == GameEventSource.LocalProcess &&
                envelope.Place is null && Enum.IsDefined(gap.Reason) &&
                (gap.LastConfirmedAt is null ||
                 gap.Reason == GameRecordingGapReason.ObservationConflict &&
                 gap.LastConfirmedAt.Value != default && gap.LastConfirmedAt <= envelope.ObservedAt),
            GameCharacterActivityObserved activity => envelope.Source == GameEventSource.LocalTelemetry &&
                Enum.IsDefined(activity.Activity) && activity.Ordinal is >= 0 and < 64,
            GameFlightObserved flight => envelope.Source == GameEventSource.LocalTelemetry &&
                envelope.Place is null &&
                flight.Ship is { KeyNamespace: GameCatalogKeySpace.ShipClass } &&
                ValidReference(flight.Ship) && Enum.IsDefined(flight.Change) &&
                ValidInstrument(flight.SpeedInMetresPerSecond) &&
                ValidInstrument(flight.RadarAltitudeInMetres),
            GameLandingGearObserved gear => envelope.Source == GameEventSource.LocalTelemetry &&
                envelope.Place is null &&
                gear.Ship is { KeyNamespace: GameCatalogKeySpace.ShipClass } &&
                ValidReference(gear.Ship) && Enum.IsDefined(gear.Previous) &&
                Enum.IsDefined(gear.State) && gear.Previous != gear.State,
            _ => false
        };

    /// <summary>
    /// A present value must be at least zero and below float.MaxValue; NaN fails both comparisons
    /// and positive infinity fails the upper bound.
    /// </summary>
    private static bool ValidInstrument(double? value) =>
        value is null or >= 0 and < float.MaxValue;

    /// <summary>
    /// Each stage fixes which counts are present. A split request needs a positive split count and
    /// a non-negative remaining count, an unstow request needs a positive entity count, and the
    /// three status-only stages carry none. A null freight or any other stage gives false.
    /// </summary>
    private static bool ValidFreightStage(GameFreightElevatorObserved freight) => freight?.Stage switch
    {
        GameFreightElevatorStage.StackSplitRequested =>
            freight.SplitCount is > 0 && freight.RemainingStackCount is >= 0 &&
            freight.RequestEntityCount is null,
        GameFreightElevatorStage.UnstowRequested =>
            freight.SplitCount is null && freight.RemainingStackCount is null &&
            freight.RequestEntityCount is > 0,
        GameFreightElevatorStage.StackSplitSucceeded or GameFreightElevatorStage.PlatformRaising or
            GameFreightElevatorStage.PlatformOpenIdle =>
            freight.SplitCount is null && freight.RemainingStackCount is null &&
            freight.RequestEntityCount is null,
        _ => false
    };

    /// <summary>
    /// A null scope or null parts pass; a present Region is limited to 64 characters and a present
    /// Shard to 128.
    /// </summary>
    private static bool ValidScope(GameMarketScope? scope) =>
        scope is null || ((scope.Region is null || RequiredText(scope.Region, 64)) &&
            (scope.Shard is null || RequiredText(scope.Shard, 128)));

    /// <summary>
    /// A null reference fails, and both namespace (up to 64) and key (up to 256) must be present.
    /// </summary>
    private static bool ValidReference(GameEntityReference reference) => reference is not null &&
        RequiredText(reference.KeyNamespace, 64) && RequiredText(reference.Key, 256);

    /// <summary>
    /// Rejects null, empty, whitespace-only and over-length text, and any control character
    /// anywhere, so "A\tB" fails even though it has visible text.
    /// </summary>
    private static bool RequiredText(string? value, int maxLength) =>
        value is { Length: > 0 } text && text.Length <= maxLength &&
        !string.IsNullOrWhiteSpace(text) && !text.Any(char.IsControl);

    /// <summary>
    /// Accepts 1 to 128 ASCII letters, digits, hyphens and underscores: "evt-01_a" passes, while
    /// "evt 01" or a non-ASCII letter fails.
    /// </summary>
    private static bool IsEventId(string? value) =>
        value is { Length: > 0 and <= 128 } && value.All(character =>
            char.IsAsciiLetterOrDigit(character) || character is '-' or '_');
}
