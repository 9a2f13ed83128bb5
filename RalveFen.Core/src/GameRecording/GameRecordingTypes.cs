/*
 * Defines the event payloads that a game recording stores, as one JSON-polymorphic record
 * hierarchy, plus a generic wrapper that pairs a measured value with an optional observation time
 * and its evidence. Each payload is written with a "kind" property that names its concrete type. A
 * few payloads expose static checks built on anchored regexes so callers can test raw strings
 * before building a record.
 */
using System.Text.Json.Serialization;

namespace RalveFen.Core.GameRecording;

/// <summary>
/// ObservedAt is nullable, so a measurement can carry a value and evidence with no timestamp.
/// </summary>
public sealed record GameMeasurement<T>(T Value, DateTimeOffset? ObservedAt, GameEvidence Evidence);

// System.Text.Json writes each listed string as "kind" and uses it to choose the type when
// reading, so renaming a discriminator stops older stored JSON from reading back; serializing an
// unlisted subtype through the base type fails.
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(GameSessionObserved), "session")]
[JsonDerivedType(typeof(GameJourneyObserved), "journey")]
[JsonDerivedType(typeof(GamePilotObserved), "pilot")]
[JsonDerivedType(typeof(GameCargoOperationObserved), "cargo-operation")]
[JsonDerivedType(typeof(GameFreightElevatorObserved), "freight-elevator")]
[JsonDerivedType(typeof(GameMarketLayoutObserved), "market-layout")]
[JsonDerivedType(typeof(GameCargoInventoryObserved), "cargo-inventory")]
[JsonDerivedType(typeof(GameVehicleCargoReadFailed), "vehicle-cargo-read-failed")]
[JsonDerivedType(typeof(GameShardObserved), "shard-observed")]
[JsonDerivedType(typeof(GameServerDisconnectedObserved), "server-disconnected")]
[JsonDerivedType(typeof(GameMainMenuObserved), "main-menu")]
[JsonDerivedType(typeof(GameWorldLoadedObserved), "world-loaded")]
[JsonDerivedType(typeof(GameMarketObservation), "market-observation")]
[JsonDerivedType(typeof(GameTradeTransaction), "trade-transaction")]
[JsonDerivedType(typeof(GameWalletDeltaObserved), "wallet-delta")]
[JsonDerivedType(typeof(GameInputAvailabilityObserved), "input-availability")]
[JsonDerivedType(typeof(GameRecordingGapObserved), "recording-gap")]
[JsonDerivedType(typeof(GameCharacterActivityObserved), "character-activity")]
[JsonDerivedType(typeof(GameFlightObserved), "flight")]
[JsonDerivedType(typeof(GameLandingGearObserved), "landing-gear")]
[JsonDerivedType(typeof(GameMissionAcceptedObserved), "mission-accepted")]
[JsonDerivedType(typeof(GameMissionResolvedObserved), "mission-resolved")]
[JsonDerivedType(typeof(GameMissionObjectiveObserved), "mission-objective")]
[JsonDerivedType(typeof(GameMissionCargoProgressObserved), "mission-cargo-progress")]
[JsonDerivedType(typeof(GameLogActivityObserved), "log-activity")]
public abstract record GameEventPayload;

/// <summary>
/// Has no properties; the "kind" discriminator alone carries the event.
/// </summary>
public sealed record GameMissionAcceptedObserved : GameEventPayload;

public sealed record GameMissionResolvedObserved(GameMissionOutcome? Outcome) : GameEventPayload;

/// <summary>
/// Fixed-vocabulary server notification for one exposed objective. Values
/// are storage codes only; descriptions, parameters, and names stay out.
/// </summary>
public sealed partial record GameMissionObjectiveObserved(
    string ContractKey,
    string ObjectiveKey,
    GameMissionObjectiveKind Objective,
    string State) : GameEventPayload
{
    /// <summary>
    /// Satisfies IsStateCode.
    /// </summary>
    public const string Completed = "COMPLETED";

    /// <summary>
    /// Accepts 1 to 48 characters: an uppercase letter followed by up to 47 uppercase letters,
    /// digits or underscores, so "COMPLETED" passes while "completed" and "1A" fail.
    /// </summary>
    public static bool IsStateCode(ReadOnlySpan<char> value) => StateCode().IsMatch(value);

    /// <summary>
    /// The null test comes first so a null key returns false instead of reaching IsMatch; only
    /// exactly 64 lowercase hex characters match, so uppercase hex is rejected.
    /// </summary>
    public static bool IsOpaqueKey(string value) => value is not null && OpaqueKey().IsMatch(value);

    [System.Text.RegularExpressions.GeneratedRegex(
        @"\A[A-Z][A-Z0-9_]{0,47}\z",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex StateCode();

    /// <summary>
    /// \A and \z anchor the whole input, so a trailing newline does not match.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(
        @"\A[0-9a-f]{64}\z",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex OpaqueKey();
}

public sealed partial record GameShardObserved(string ShardId) : GameEventPayload
{
    /// <summary>Public-shard token: pub_&lt;region&gt;_&lt;channel&gt;_&lt;shard&gt;.</summary>
    public static bool IsLogIdentifier(ReadOnlySpan<char> value) => LogIdentifier().IsMatch(value);

    /// <summary>
    /// For example "pub_ab1_12_3" matches: region is 2 to 16 lowercase letters or digits, channel 1
    /// to 10 digits, shard 1 to 6 digits.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(
        @"\Apub_[a-z0-9]{2,16}_[0-9]{1,10}_[0-9]{1,6}\z",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex LogIdentifier();
}

/// <summary>
/// The sign is not restricted, so one record can hold a gain or a loss.
/// </summary>
public sealed record GameWalletDeltaObserved(decimal DeltaAuec) : GameEventPayload;

/// <summary>
/// A ushort limits the code to 0 through 65535.
/// </summary>
public sealed record GameServerDisconnectedObserved(ushort ErrorCode) : GameEventPayload;

public sealed record GameMainMenuObserved : GameEventPayload;

public sealed record GameWorldLoadedObserved : GameEventPayload;

public sealed record GameInputAvailabilityObserved(bool Available) : GameEventPayload;
