using System.Text;
using System.Text.Json;
using RalveFen.Core.GameRecording;
using RalveFen.Core.Trade;
using RalveFen.DziennikPokladowy.Logs;

namespace RalveFen.DziennikPokladowy.Tests;

/// <summary>
/// Shared with TelemetryTests, so both feeds are checked against the same intake.
/// </summary>
static class Batch
{
    /// <summary>
    /// A fixed installation, session and build, so envelope ids repeat from run to run.
    /// </summary>
    public static readonly GameLogReplayContext Context =
        new(Guid.Parse("7c9e6679-7425-40de-944b-e07fc1f90ae7"), "s-1", new GameBuild("LIVE", "4.10.3", 13220821));

    /// <summary>Sends envelopes through the site's intake, as the recorder's batches reach it.</summary>
    public static GameEventReadResult[] ReadBack(IEnumerable<GameEventEnvelope> envelopes) =>
        GameEventBatchReader.Read(JsonSerializer.SerializeToUtf8Bytes(new { events = envelopes }, JsonSerializerOptions.Web), 1 << 20, 1000);
}

public class GameLogTests
{
    static StringReader Log() => new(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "Game.log")));

    /// <summary>
    /// Journal and elevator observations are named by their kind or stage, so one list covers every
    /// line of the fixture.
    /// </summary>
    static string Name(GameEvent item) => item switch
    {
        JournalLogObserved journal => journal.Activity.ToString(),
        FreightElevatorLogObserved elevator => elevator.Stage.ToString(),
        _ => item.GetType().Name,
    };

    [Fact]
    public void Replay_reads_each_line_as_its_observation()
    {
        // MinValue as since, so no line is skipped.
        var events = GameLogReplay.Read(Log(), DateTimeOffset.MinValue).ToList();

        // Login, objective, cargo progress and mission end need correlation, so Read withholds them.
        Assert.Equal(
        [
            "PersistentUniverseConnectionRequested", "ShardIdUpdated", "GameWorldLoadedLogObserved", "PlayerSpawned",
            "MissionAcceptedLogObserved", "LocationInventoryRequested", "MarketOfferLayout", "CargoPurchaseRequested",
            "CargoSaleRequested", "PlayerCargoRowObserved", "VehicleCargoReadFailed", "ElevatorTransferRejected",
            "StackSplitRequested", "StackSplitSucceeded", "UnstowRequested", "PlatformRaising", "PlatformOpenIdle",
            "QuantumTargetSelected", "QuantumFuelCalculationRequested", "RouteCalculated", "QuantumArrived",
            "InsuranceClaimRequested", "InsuredShipListFetched", "OwnedShipListLoaded", "GameErrorPopupOpened",
            "EnteredArmisticeZone", "LowFuel", "MissionRewardAnnounced", "GameServerDisconnectedLogObserved",
            "GameMainMenuLogObserved", "ClientQuitRequested", "ClientCrashHandlerStarted",
        ], events.Select(Name));
        var buy = Assert.Single(events.OfType<CargoPurchaseRequested>());
        Assert.Equal((100m, 22500m, true), (buy.QuantityScu, buy.TotalAuec, buy.AutoLoading));
        var sale = Assert.Single(events.OfType<CargoSaleRequested>());
        Assert.Equal((12m, 1234.5m, false), (sale.QuantityScu!.Value, sale.TotalAuec, sale.AutoLoading));
        Assert.Equal([1m, 2m], Assert.Single(events.OfType<MarketOfferLayout>()).BoxSizesScu);
        var elevator = events.OfType<FreightElevatorLogObserved>().ToList();
        // Checks the first and third elevator observations.
        Assert.Equal((4, 2, 3), (elevator[0].SplitCount, elevator[0].RemainingStackCount, elevator[2].RequestEntityCount));
        Assert.Equal("OOC_Stanton_1_Hurston", Assert.Single(events.OfType<RouteCalculated>()).DestinationKey);
        Assert.Equal(30007, Assert.Single(events.OfType<GameServerDisconnectedLogObserved>()).ErrorCode);
    }

    [Fact]
    public void Envelope_replay_is_read_back_by_the_site_with_the_same_ids()
    {
        var envelopes = GameLogEnvelopeReplay.Read(Log(), Batch.Context, DateTimeOffset.MinValue).ToList();
        var results = Batch.ReadBack(envelopes);

        Assert.All(results, result => Assert.Equal(GameEventReadStatus.Parsed, result.Status));
        Assert.Equal(envelopes.Select(envelope => envelope.EventId), results.Select(result => result.EventId));
        // A second replay of the same log gives the same ids, so resending the same lines produces
        // the same events again.
        Assert.Equal(envelopes.Select(envelope => envelope.EventId),
            GameLogEnvelopeReplay.Read(Log(), Batch.Context, DateTimeOffset.MinValue).Select(envelope => envelope.EventId));
        var payloads = results.Select(result => result.Event!.Payload).ToList();
        Assert.Equal(5, payloads.OfType<GameFreightElevatorObserved>().Count());
        Assert.Equal(2, payloads.OfType<GameMissionObjectiveObserved>().Count());
        Assert.Single(payloads.OfType<GameMissionCargoProgressObserved>());
        Assert.Equal(GameMissionOutcome.Completed, Assert.Single(payloads.OfType<GameMissionResolvedObserved>()).Outcome);
        Assert.Equal([TradeDirection.PlayerBuys, TradeDirection.PlayerSells], payloads.OfType<GameTradeTransaction>().Select(trade => trade.Direction));
        var activities = payloads.OfType<GameLogActivityObserved>().Select(activity => activity.Activity).ToList();
        Assert.Contains(GameLogActivityKind.EnteredArmisticeZone, activities);
        Assert.Contains(GameLogActivityKind.LowFuel, activities);
    }

    [Fact]
    public void Lines_older_than_since_are_skipped()
    {
        var since = DateTimeOffset.Parse("2025-03-01T10:00:29Z");

        var events = GameLogReplay.Read(Log(), since).ToList();

        // A line stamped exactly at since is kept: the cut is inclusive.
        Assert.Equal(since, events[0].ObservedAt);
        Assert.Equal(6, events.Count);
    }

    [Theory]
    [InlineData("<2025-03-01T10:00:00.000Z> [Notice] <Something New> cause=1")]
    [InlineData("continuation without a timestamp")]
    [InlineData("<yesterday> [Notice] <Quantum Drive Arrived - Arrived at Final Destination> done")]
    [InlineData("<2025-03-01T10:00:00.000Z> [Notice] <SHUDEvent_OnNotification> Added notification \"Unheard Of Notice\" [FX] on screen. HUD gives code: 3")]
    [InlineData("<2025-03-01T10:00:00.000Z> [Notice] <SHUDEvent_OnNotification> Added notification \"Low Fuel\" [FX] on screen. HUD gives code: 12345678901")]
    public void Unknown_or_malformed_line_is_ignored(string line) =>
        Assert.Null(GameLogEvents.Read(line, DateTimeOffset.MinValue));

    /// <summary>
    /// Thousands groups of three digits with comma or dot pass. A short or empty group, zero, or
    /// more than a long can hold gives no value. A notice that isn't a money kind is not read as
    /// one.
    /// </summary>
    [Theory]
    [InlineData("You sent Bob: 1,500 aUEC", GameLogActivityKind.MoneySent, 1500L)]
    [InlineData("Bob has sent you: 2.000.000 aUEC", GameLogActivityKind.MoneyReceived, 2000000L)]
    [InlineData("You sent Bob: 1,5 aUEC", null, null)]
    [InlineData("You sent Bob: 1,,500 aUEC", null, null)]
    [InlineData("Fined 0 UEC", null, null)]
    [InlineData("Fined 99999999999999999999 UEC", null, null)]
    [InlineData("Minor Injury Detected - Left Arm - Tier 4", null, null)]
    public void Numbered_notice_keeps_only_a_well_formed_positive_value(string notice, GameLogActivityKind? activity, long? value)
    {
        var read = GameLogEvents.Read($"<2025-03-01T10:00:00Z> [Notice] <SHUDEvent_OnNotification> Added notification \"{notice}\" [FX] on screen. HUD gives code: 9",
            DateTimeOffset.MinValue);

        var journal = read as JournalLogObserved;
        Assert.Equal(activity, journal?.Activity);
        Assert.Equal(value, journal?.Value);
    }

    [Fact]
    public void Oversized_values_are_refused()
    {
        // A notice padded past the accepted length is refused as a whole.
        Assert.Null(GameLogEvents.Read("<2025-03-01T10:00:00Z> [Notice] <SHUDEvent_OnNotification> Added notification \"Low Fuel"
            + new string(' ', 1100) + "\" [FX] on screen. HUD gives code: 9", DateTimeOffset.MinValue));
        // The fixture's cause 30007 is kept; 70000 here makes the whole line refused.
        Assert.Null(GameLogEvents.Read("<2025-03-01T10:00:33Z> [Notice] <Channel Disconnected> cause=70000 reason=\"Timeout\" frame=1 isRemote=1 "
            + "viewState=eCVS_InGame map=\"megamap\" gamerules=\"SC_Default\" hostType=\"Replicant\" [Team_Network]", DateTimeOffset.MinValue));
    }
}
