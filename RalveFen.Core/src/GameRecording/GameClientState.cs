using System;
using System.Text.Json.Serialization;

using RalveFen.Core.Trade;

namespace RalveFen.Core.GameRecording;

/// <summary>Identifies one market offer by terminal, commodity and direction.</summary>
public sealed record GameMarketOfferKey(
    int TerminalId,
    int CommodityId,
    TradeDirection Direction);

/// <summary>Pairs a projected field with its historical-observation status.</summary>
public sealed record GameMarketField<T>(
    GameMeasurement<T> Observation,
    bool Stale);

/// <summary>Observed delivery progress toward one mission cargo objective.</summary>
public sealed record GameMissionCargoProgressObserved(
    string ContractKey,
    string ObjectiveKey,
    int DeliveredScu,
    int RequiredScu) : GameEventPayload
{
    /// <summary>Whether the delivered and required quantities are within bounds.</summary>
    [JsonIgnore]
    public bool HasValidQuantity =>
        DeliveredScu >= 0 && RequiredScu > 0 && DeliveredScu <= RequiredScu && RequiredScu <= 1_000_000;
}

/// <summary>One activity observed in the client log, with an optional value.</summary>
public sealed record GameLogActivityObserved(
    GameLogActivityKind Activity,
    long? Value = null) : GameEventPayload
{
    /// <summary>Whether the optional value has a sign and range valid for its activity.</summary>
    [JsonIgnore]
    public bool HasValidValue => Enum.IsDefined(Activity) && Activity switch
    {
        GameLogActivityKind.RewardsEarned
            or GameLogActivityKind.HangarQueue
        => Value is null or (> 0 and <= int.MaxValue),

        GameLogActivityKind.InsuredShipListFetched
            or GameLogActivityKind.OwnedShipListLoaded
        => Value is >= 0 and <= int.MaxValue,

        GameLogActivityKind.ClientQuitRequested
        => Value is >= 0 and <= ushort.MaxValue,

        GameLogActivityKind.GameErrorPopupOpened
        => Value is > 0 and <= ushort.MaxValue,

        GameLogActivityKind.MinorInjury
            or GameLogActivityKind.ModerateInjury
            or GameLogActivityKind.MajorInjury
            or GameLogActivityKind.SevereInjury
        => Value is null or (>= 1 and <= 3),

        GameLogActivityKind.FineIssued
            or GameLogActivityKind.MoneySent
            or GameLogActivityKind.MoneyReceived
            or GameLogActivityKind.MoneyOffered
        => Value is null or > 0,

        GameLogActivityKind.MissionRewardAnnounced
        => Value is > 0,

        _ => Value is null
    };

    /// <summary>Whether this activity appears in the compact journal.</summary>
    [JsonIgnore]
    public bool AppearsInJournal => Activity is
        not GameLogActivityKind.AfkWarningNotice
        and not GameLogActivityKind.AfkKickNotice
        and not GameLogActivityKind.IncapacitationNotice
        and not GameLogActivityKind.PartyMemberOnlineNotice
        and not GameLogActivityKind.PartyMemberOfflineNotice
        and not GameLogActivityKind.QuantumFuelCalculationRequested
        and not GameLogActivityKind.PlayerSpawned
        and not GameLogActivityKind.InsuredShipListFetched
        and not GameLogActivityKind.OwnedShipListLoaded
        and not GameLogActivityKind.PersistentUniverseConnectionRequested
        and not GameLogActivityKind.ClientQuitRequested
        and not GameLogActivityKind.GameErrorPopupOpened;
}

/// <summary>Opaque cursor identifying the last accepted journal event.</summary>
public sealed record GameJournalRevisionCursor(
    long Revision,
    string? EventId = null);

/// <summary>One event in a journal delta.</summary>
public sealed record GameJournalChange(
    string EventId,
    GameEventEnvelope Event);

/// <summary>Incremental change range over the journal.</summary>
public sealed record GameJournalDelta(
    GameJournalChange[] Changes,
    GameJournalRevisionCursor Cursor,
    bool HasMore,
    bool Reset = false);
