using Microsoft.AspNetCore.Builder;
using RalveFen.Core.GameRecording;

namespace RalveFen.DziennikPokladowy.Linux.Tests;

public sealed class RecorderTests
{
    /// <summary>
    /// Matches only session payloads with the given change; any other payload never matches.
    /// </summary>
    private static bool Session(GameEventEnvelope item, GameSessionChange change) =>
        item.Payload is GameSessionObserved observed && observed.Change == change;

    [Fact]
    public async Task Pairs_by_the_printed_code_and_goes_on_to_record()
    {
        await using var rig = await Rig.StartAsync();
        using var recorder = rig.Start(Rig.Channel);
        // The code must be exactly twelve uppercase hex characters on a line of its own.
        var code = (await recorder.LineAsync(@"^Kod połączenia: ([0-9A-F]{12})$")).Groups[1].Value;
        // Nothing reaches the site until the printed code is approved.
        Assert.Empty(rig.Events);

        (await rig.Http.GetAsync("polacz-dziennik?code=" + code)).EnsureSuccessStatusCode();
        await recorder.LineAsync("^Połączono z RalveFenem");
        using var game = new Game(rig.Home);
        await Rig.UntilAsync(() => rig.Events.Any(item => Session(item, GameSessionChange.Started)), "początku sesji na stronie");

        // Every event must carry the id of the single device the site paired.
        Assert.All(rig.Events, item => Assert.Equal(rig.Device, item.InstallationId));
        Assert.Equal(true, (bool?)(await rig.JsonAsync("status"))["paired"]);
    }

    [Fact]
    public async Task Records_a_session_live_with_its_log_telemetry_and_liveness()
    {
        await using var telemetry = await TelemetryAsync();
        await using var rig = await Rig.StartAsync();
        using var recorder = await rig.PairedAsync();
        using var game = new Game(rig.Home);
        await Rig.UntilAsync(() => rig.Events.Any(item => Session(item, GameSessionChange.Started)), "początku sesji");
        // Single fails if the recorder reported more than one session start.
        var session = rig.Events.Single(item => Session(item, GameSessionChange.Started)).SessionId;

        game.Write(Game.Join, Game.Shard);
        await Rig.UntilAsync(() => rig.Events.Any(item => item.Payload is GameShardObserved), "zdarzeń z Game.log");
        await Rig.UntilAsync(() => rig.Events.Any(item => item.Source == GameEventSource.LocalTelemetry && item.Payload is GameWalletDeltaObserved),
            "zdarzeń telemetrii");
        await Rig.UntilAsync(() => rig.Site.Received.Any(line => line.Contains($"sesja {session}, proces 2")), "żywotności sesji");
        game.Stop();
        await Rig.UntilAsync(() => rig.Events.Any(item => Session(item, GameSessionChange.Ended)), "końca sesji");

        Assert.All(rig.Events.Where(item => item.Source is GameEventSource.GameLog or GameEventSource.LocalTelemetry),
            item => Assert.Equal(session, item.SessionId));
        Assert.Equal("4.10.3", rig.Events.First(item => item.Source == GameEventSource.LocalTelemetry).Build.Patch);
    }

    [Fact]
    public async Task Flushes_events_left_pending_once_the_game_is_gone()
    {
        await using var rig = await Rig.StartAsync();
        var recorder = await rig.PairedAsync();
        // Sending is paused before the game starts, so the events stay in the journal and the site
        // receives none.
        Assert.Equal(0, (await rig.RunAsync("pause")).Code);
        using (var game = new Game(rig.Home))
        {
            game.Write(Game.Shard);
            await Rig.UntilAsync(async () => await rig.JournalAsync("lastGameLogEventAt") is not null, "zapisu logu");
            game.Stop();
            await Rig.UntilAsync(async () => await rig.JournalAsync("openSessionStartedAt") is null, "końca sesji w dzienniku");
            // A SIGTERM must end the recorder with exit code 0.
            Assert.Equal(0, await recorder.StopAsync());
            recorder.Dispose();
            // With the game folder deleted, the restarted recorder can only send what its journal
            // kept.
            Directory.Delete(game.Folder, true);
        }
        Assert.Empty(rig.Events);

        // Sending stays paused across restarts, so it is resumed before the recorder is started
        // again.
        await rig.JsonAsync("resume");
        using var restarted = rig.Start(Rig.Channel);
        await Rig.UntilAsync(() => rig.Events.Any(item => Session(item, GameSessionChange.Ended)), "wysłania zaległych zdarzeń");
        Assert.Contains(rig.Site.Received, line => line.StartsWith("partia HTTP od"));
        Assert.Contains(rig.Events, item => item.Payload is GameShardObserved);
        await Rig.UntilAsync(async () => (long?)await rig.JournalAsync("pendingEvents") == 0, "pustej kolejki");
    }

    [Fact]
    public async Task Revocation_at_the_site_stops_recording_and_leaves_the_device_unpaired()
    {
        await using var rig = await Rig.StartAsync();
        using var recorder = await rig.PairedAsync();
        // Revocation reaches the recorder over the status connection, so the test waits until the
        // site counts one for this device.
        await Rig.UntilAsync(() => rig.Site.StatusConnections.GetValueOrDefault(rig.Device) > 0, "kanału stanu");
        // Revoked mid-session, so the session's telemetry reading is stopped too.
        using var game = new Game(rig.Home);
        await Rig.UntilAsync(() => rig.Events.Any(item => Session(item, GameSessionChange.Started)), "początku sesji");

        (await rig.Http.PostAsync($"stub/devices/{rig.Device}/revoke", null)).EnsureSuccessStatusCode();
        await recorder.LineAsync("^Urządzenie odłączono na stronie RalveFena");
        // Revocation is a normal end with exit code 0, not a crash.
        Assert.Equal(0, await recorder.ExitAsync());

        Assert.Equal(false, (bool?)(await rig.JsonAsync("status"))["paired"]);
    }

    [Fact]
    public async Task Panel_commands_print_what_the_journal_and_the_site_hold()
    {
        await using var rig = await Rig.StartAsync();
        using var recorder = await rig.PairedAsync();
        using var game = new Game(rig.Home);
        game.Write(Game.Shard);
        await Rig.UntilAsync(() => rig.Events.Any(item => item.Payload is GameShardObserved), "wysłania logu");
        await Rig.UntilAsync(async () => (long?)await rig.JournalAsync("pendingEvents") == 0, "pustej kolejki");

        var status = await rig.JsonAsync("status");
        Assert.Equal(true, (bool?)status["gameActive"]);
        Assert.EndsWith("journal.db", (string?)status["database"]);
        Assert.Contains((await rig.JsonAsync("diagnostics"))["entries"]!.AsArray(), entry => (string?)entry!["title"] == "Połączono ze RalveFenem");
        var permissions = await rig.JsonAsync("permissions");
        Assert.Equal("Linked", (string?)permissions["status"]);
        Assert.Equal(true, (bool?)permissions["privateHistory"]);

        Assert.Equal(7, (int?)(await rig.JsonAsync("storage", "save", "7", "50"))["days"]);
        // Zero days and zero megabytes are refused with exit code 2 and a message on stderr.
        var (code, _, error) = await rig.RunAsync("storage", "save", "0", "0");
        Assert.Equal(2, code);
        Assert.StartsWith("Nieprawidłowe ustawienia przechowywania.", error);
        var storage = await rig.JsonAsync("storage", "read");
        // The refused save leaves the earlier 7 days and 50 MB in place.
        Assert.Equal((7, 50), ((int?)storage["days"], (int?)storage["megabytes"]));

        Assert.Equal(false, (bool?)(await rig.JsonAsync("resume"))["syncPaused"]);
        Assert.Equal("Unlinked", (string?)(await rig.JsonAsync("forget"))["status"]);
        Assert.Equal(false, (bool?)(await rig.JsonAsync("status"))["paired"]);
    }

    /// <summary>The game's telemetry endpoint stand-in on its fixed port, waiting while another test holds it.</summary>
    private static async Task<WebApplication> TelemetryAsync()
    {
        // Attempts 0 to 59 that fail with IOException are retried one second apart, about a minute
        // in all; the 61st failure is thrown.
        for (var attempt = 0; ; attempt++)
        {
            var server = TelemetryStandIn.Create(Path.Combine(Rig.Repository, "stubs", "telemetry", "frames.jsonl"));
            try
            {
                await server.StartAsync();
                return server;
            }
            catch (IOException) when (attempt < 60)
            {
                // The server that failed to start is disposed, and a new one is built on the next
                // attempt.
                await server.DisposeAsync();
                await Task.Delay(TimeSpan.FromSeconds(1));
            }
        }
    }
}
