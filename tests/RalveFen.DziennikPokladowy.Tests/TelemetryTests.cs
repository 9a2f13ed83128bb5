using System.Text.Json;
using RalveFen.Core.GameRecording;
using RalveFen.DziennikPokladowy.Telemetry;

namespace RalveFen.DziennikPokladowy.Tests;

public class TelemetryTests
{
    /// <summary>
    /// The second sample has only the actor, and the third is a stream disconnect.
    /// </summary>
    const string Replay = """
        {"schemaVersion":1,"observedAt":"2025-03-01T10:00:00Z","frame":{"actor":{"state":{"crewRole":"ACTOR_CREW_ROLE_PILOT","uecBalance":"1000"}},"vehicle":{"state":{"className":"AEGS_Gladius","type":"VEHICLE_TYPE_SPACESHIP","power":{"engines":true},"flight":{"state":{"isLanded":true,"gear":"VEHICLE_COMPONENT_DEPLOYMENT_STATE_DEPLOYED"}}}}}}
        {"schemaVersion":1,"observedAt":"2025-03-01T10:00:05Z","frame":{"actor":{"state":{"crewRole":"ACTOR_CREW_ROLE_PILOT","uecBalance":"1500"}}}}
        {"schemaVersion":1,"observedAt":"2025-03-01T10:00:10Z","stream":"disconnected"}
        """;

    static readonly GameEntityReference Gladius = new("game-ship-class", "AEGS_Gladius");

    [Fact]
    public void Presence_replay_gives_pilot_and_wallet_envelopes()
    {
        var envelopes = TelemetryPresenceReplay.Read(new StringReader(Replay), Batch.Context).ToList();

        // The wallet delta is 1500 − 1000 = 500. A disconnect gives a pilot observation with every
        // field null.
        Assert.Equal(
        [
            new GamePilotObserved(Gladius, GameCrewRole.Pilot, true, true),
            new GameWalletDeltaObserved(500m),
            new GamePilotObserved(null, null, null, null),
        ], envelopes.Select(envelope => envelope.Payload));
        // The delta is stamped with the sample that changed the balance, 10:00:05.
        Assert.Equal(DateTimeOffset.Parse("2025-03-01T10:00:05Z"), envelopes[1].ObservedAt);
        Assert.All(Batch.ReadBack(envelopes), result => Assert.Equal(GameEventReadStatus.Parsed, result.Status));
    }

    [Fact]
    public async Task Live_source_reads_the_stand_in_for_a_verified_build_only()
    {
        var frames = Path.GetTempFileName();
        File.WriteAllLines(frames,
        [
            """{"actor":{"role":1,"balance":1000},"vehicle":{"className":"AEGS_Gladius","type":1,"engines":1,"landed":1,"gear":1}}""",
            """{"actor":{"role":1,"balance":1500},"vehicle":{"className":"AEGS_Gladius","type":1,"engines":1,"landed":0,"gear":4,"speed":50,"radarAltitude":10}}""",
        ]);
        await using var server = TelemetryStandIn.Create(frames);
        await server.StartAsync();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var source = new TelemetryLiveSource();

        // Build number 13220820 instead of 13220821 is not a verified build, so the source yields
        // nothing.
        var unknown = Batch.Context with { Build = new GameBuild("LIVE", "4.10.3", 13220820) };
        Assert.Empty(await source.ReadAsync(unknown, timeout.Token).ToListAsync(timeout.Token));
        var envelopes = new List<GameEventEnvelope>();
        await foreach (var envelope in source.ReadAsync(Batch.Context, timeout.Token))
        {
            envelopes.Add(envelope);
            if (envelope.Payload is GameInputAvailabilityObserved { Available: false })
                break;
        }

        Assert.Equal(
        [
            new GameInputAvailabilityObserved(true),
            new GamePilotObserved(Gladius, GameCrewRole.Pilot, true, true),
            new GameFlightObserved(Gladius, GameFlightChange.TookOff, 50, 10),
            new GameLandingGearObserved(Gladius, GameLandingGearState.Deployed, GameLandingGearState.Retracting),
            new GamePilotObserved(Gladius, GameCrewRole.Pilot, true, false),
            new GameWalletDeltaObserved(500m),
            new GamePilotObserved(null, null, null, null),
            new GameInputAvailabilityObserved(false),
        ], envelopes.Select(envelope => envelope.Payload));
        Assert.All(Batch.ReadBack(envelopes), result => Assert.Equal(GameEventReadStatus.Parsed, result.Status));
        File.Delete(frames);
    }

    [Fact]
    public async Task Live_source_reports_an_unreachable_endpoint_as_input_unavailable_and_reconnects()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));

        // No endpoint is listening yet.
        await using var envelopes = new TelemetryLiveSource().ReadAsync(Batch.Context, timeout.Token).GetAsyncEnumerator(timeout.Token);

        Assert.True(await envelopes.MoveNextAsync());
        Assert.Equal(new GameInputAvailabilityObserved(false), envelopes.Current.Payload);
        // The game's endpoint comes up later: the same reading connects to it.
        var frames = Path.GetTempFileName();
        File.WriteAllText(frames, """{"actor":{"role":1,"balance":1000}}""");
        await using var server = TelemetryStandIn.Create(frames);
        await server.StartAsync();
        // The same enumerator connects once the server is up, without being restarted.
        Assert.True(await envelopes.MoveNextAsync());
        Assert.Equal(new GameInputAvailabilityObserved(true), envelopes.Current.Payload);
        File.Delete(frames);
    }

    [Fact]
    public void Replay_refuses_an_oversized_or_malformed_sample_and_an_unknown_build()
    {
        // One character past 65,536 is refused before it is parsed.
        Assert.Throws<JsonException>(() => TelemetryPresenceReplay.Read(new StringReader(new string(' ', 65_537)), Batch.Context).ToList());
        Assert.Throws<JsonException>(() => TelemetryPresenceReplay.Read(
            new StringReader("""{"schemaVersion":2,"observedAt":"2025-03-01T10:00:00Z","stream":"tick"}"""), Batch.Context).ToList());
        // A sample carrying both a frame and a stream is refused.
        Assert.Throws<JsonException>(() => TelemetryPresenceReplay.Read(
            new StringReader("""{"schemaVersion":1,"observedAt":"2025-03-01T10:00:00Z","frame":{},"stream":"tick"}"""), Batch.Context).ToList());
        // A build other than the verified one is NotSupportedException, not a JSON error.
        Assert.Throws<NotSupportedException>(() => TelemetryPresenceReplay.Read(new StringReader(Replay),
            Batch.Context with { Build = new GameBuild("PTU", "4.10.3", 13220821) }).ToList());
    }

    /// <summary>
    /// Each payload must fail as a whole rather than yield a partial frame.
    /// </summary>
    [Theory]
    [InlineData(new byte[] { 0x1a, 0x05, 0x12 })]
    [InlineData(new byte[] { 0x00 })]
    [InlineData(new byte[] { 0x33, 0x01 })]
    public void Wire_frame_that_is_cut_or_malformed_is_refused(byte[] payload) =>
        Assert.Throws<InvalidDataException>(() => TelemetryWire.Read(payload));
}
