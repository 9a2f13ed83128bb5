using System.Globalization;
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using RalveFen.Core.GameRecording;
using RalveFen.DziennikPokladowy.Local;
using RalveFen.DziennikPokladowy.Logs;
using StandInSite = RalveFen.SiteStandIn.Site;

[assembly: System.Runtime.Versioning.SupportedOSPlatform("linux")]

namespace RalveFen.DziennikPokladowy.Site.Tests;

/// <summary>
/// Pairing and delivery against the stand-in site (stubs/site), with the real Secret Service
/// vault: run inside tests/run.sh (D-Bus session, unlocked gnome-keyring, private
/// XDG_RUNTIME_DIR). Each test gets its own site on a free port, so its own origin and vault entry.
/// </summary>
public sealed class SiteTests : IAsyncLifetime
{
    /// <summary>
    /// Static: the two minutes run from the type's first use and are shared by every test, not
    /// reset per test.
    /// </summary>
    private static readonly CancellationToken Ct = new CancellationTokenSource(TimeSpan.FromMinutes(2)).Token;
    private readonly string root = Directory.CreateTempSubdirectory("ralvefen-site-").FullName;
    /// <summary>
    /// Redirects are not followed, so the tests read the Location header themselves and pick the
    /// ticket out of it.
    /// </summary>
    private readonly HttpClient browser = new(new HttpClientHandler { AllowAutoRedirect = false });
    private WebApplication app = null!;
    private Uri site = null!;
    private string Origin => site.GetLeftPart(UriPartial.Authority);

    public async Task InitializeAsync()
    {
        // Pairings expire after 4 s, so the expiry case does not wait long.
        app = await StandInSite.StartAsync(["--port", "0", "--pairing-seconds", "4"]);
        // Port 0 lets the system choose a free port; Urls then holds the actual address.
        site = new Uri(app.Urls.Single());
        browser.BaseAddress = site;
        // These are process-wide, so each test's setup points the recorder at its own site and
        // keeps its state under its own temp root.
        Environment.SetEnvironmentVariable("RALVEFEN_RECORDER_SITE", site.ToString());
        Environment.SetEnvironmentVariable("XDG_STATE_HOME", Path.Combine(root, "state"));
    }

    public async Task DisposeAsync()
    {
        browser.Dispose();
        await app.DisposeAsync();
        // Recursive, because the root holds the state directory, the log and the journal.
        Directory.Delete(root, true);
    }

    /// <summary>The person at the site approves the shown code with these scopes.</summary>
    private void Approve(GamePairingPrompt prompt, GameDeviceScopes scopes = GameDeviceScopes.All) =>
        Assert.Equal(HttpStatusCode.OK, browser.GetAsync($"/polacz-dziennik?code={prompt.VerificationCode}&scopes={(int)scopes}").Result.StatusCode);

    /// <summary>
    /// Links through the shown code and fails the test unless the link ends Linked.
    /// </summary>
    private async Task<(GameRememberedDevice, GameRememberedLink)> LinkedAsync(GameDeviceScopes scopes = GameDeviceScopes.All)
    {
        var device = new GameRememberedDevice(site);
        var link = await device.LinkAsync(prompt => Approve(prompt, scopes), Ct);
        Assert.Equal(GameDevicePairingStatus.Linked, link.Status);
        return (device, link);
    }

    private async Task<string[]> ReceivedAsync() =>
        JsonDocument.Parse(await browser.GetStringAsync("/stub/received")).RootElement.GetProperty("lines")
            .EnumerateArray().Select(line => line.GetString()!).ToArray();

    /// <summary>A journal of this installation with events the site reads; the first is made unreadable if asked.</summary>
    private (string Database, long Events) Journal(Guid installation, bool unreadableFirst = false)
    {
        var log = Path.Combine(root, "Game.log");
        var database = Path.Combine(root, "journal.db");
        // A fixed start, so the three shard lines fall at 10:00:00, :01 and :02.
        var at = new DateTimeOffset(2025, 3, 1, 10, 0, 0, TimeSpan.Zero);
        File.WriteAllLines(log, Enumerable.Range(0, 3).Select(i =>
            $"<{at.AddSeconds(i).UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture)}> [Notice] <Update Shard Id> New Shard Id: pub_euw1b_1234567_10{i}. Old Shard Id: none [Team_Network]"));
        // The build carries no version or number.
        var imported = GameLogJournal.Import(log, database, new GameLogReplayContext(installation, "live", new GameBuild("LIVE", null, null)));
        // At least two pending, so one can be made unreadable and others are still delivered.
        Assert.True(imported.PendingEvents >= 2);
        if (unreadableFirst)
        {
            // No pooling, so disposing the connection releases the database file before the
            // recorder opens it.
            using var connection = new SqliteConnection($"Data Source={database};Pooling=false");
            connection.Open();
            using var command = connection.CreateCommand();
            // A schema version the site does not know: it answers Invalid for this one event.
            command.CommandText = "UPDATE JournalEvents SET Envelope = json_set(Envelope, '$.schemaVersion', 2) WHERE EventId = (SELECT min(EventId) FROM PendingEvents);";
            // Exactly one event is changed.
            Assert.Equal(1, command.ExecuteNonQuery());
        }
        return (database, imported.PendingEvents);
    }

    [Fact]
    public async Task PairsByTheShownCodeKeepsTheLinkAndAnExpiredCodeEndsUnavailable()
    {
        var (device, link) = await LinkedAsync();
        using (device)
        {
            var stored = await new LinuxDeviceCredentialVault().ReadAsync(Origin, Ct);
            Assert.Equal(link.InstallationId, stored!.InstallationId);
            // Once linked, the stored entry keeps no verification code.
            Assert.Null(stored.VerificationCode);
            Assert.True(device.HasLocalPairing());
            // A device that is already linked must not be shown a new code.
            var again = await device.LinkAsync(_ => Assert.Fail("Połączone urządzenie nie powinno dostać nowego kodu."), Ct);
            Assert.Equal((link.InstallationId, GameDevicePairingStatus.Linked), (again.InstallationId, again.Status));

            Assert.True(await device.ForgetAsync(Ct));
            var shown = 0;
            // After forgetting, a code is shown once but nobody approves it. With the 4 s pairing
            // it ends Unavailable under a new installation id.
            var expired = await device.LinkAsync(_ => shown++, Ct);
            Assert.Equal((1, GameDevicePairingStatus.Unavailable), (shown, expired.Status));
            Assert.NotEqual(link.InstallationId, expired.InstallationId);
        }
    }

    [Fact]
    public async Task BrowserCallbackTicketIsRedeemedForTheLink()
    {
        using var device = new GameRememberedDevice(site);
        var link = await device.LinkAsync(async (prompt, redeem, ct) =>
        {
            // The site sends the browser to the recorder's loopback callback with a ticket.
            var approved = await browser.GetAsync($"/polacz-dziennik?code={prompt.VerificationCode}&port=5555&state=abc", ct);
            var ticket = System.Web.HttpUtility.ParseQueryString(approved.Headers.Location!.Query)["code"]!;
            // A made-up ticket is refused before the real one is redeemed.
            Assert.False(await redeem("0123456789abcdef", ct));
            Assert.True(await redeem(ticket, ct));
        }, Ct);
        Assert.Equal(GameDevicePairingStatus.Linked, link.Status);
    }

    [Fact]
    public async Task LoopbackCallbackReportsLoginRequiredThenLinksThroughTheBrowser()
    {
        using var device = new GameRememberedDevice(site);
        var progress = new System.Collections.Concurrent.ConcurrentQueue<Windows.PairingProgress>();
        Task? browsing = null;
        // The Windows app's callback, as JournalModel hands it to LinkAsync; openPage stands in for the browser.
        var link = await device.LinkAsync((prompt, redeem, ct) => Windows.PairingCallback.OpenAsync(site, prompt, redeem,
            page =>
            {
                // The page is browsed in the background while LinkAsync waits; returning true
                // reports it as opened, and the task is awaited after linking.
                browsing = BrowseAsync(page);
                return true;
            }, progress.Enqueue, ct), Ct);

        Assert.Equal(GameDevicePairingStatus.Linked, link.Status);
        await browsing!;
        Assert.Contains(progress, item => item.LoginRequired == true);

        async Task BrowseAsync(string page)
        {
            // The page fragment carries code, port and state separated by dots; any other shape
            // fails the test.
            var (code, port, state) = page.Split('#')[1].Split('.') is [var c, var p, var s] ? (c, p, s) : throw new FormatException(page);
            // Not signed in yet: the site sends the browser back with login_required first.
            var loopback = new Uri($"http://127.0.0.1:{port}/ralvefen-dziennik/?state={state}");
            Assert.Equal(HttpStatusCode.OK, (await browser.GetAsync(loopback + "&error=login_required", Ct)).StatusCode);
            var approved = await browser.GetAsync($"/polacz-dziennik?code={code}&port={port}&state={state}", Ct);
            // Following the site's redirect by hand delivers the ticket to the loopback listener,
            // which answers 303.
            var redeemed = await browser.GetAsync(approved.Headers.Location!, Ct);
            Assert.Equal(HttpStatusCode.SeeOther, redeemed.StatusCode);
        }
    }

    [Fact]
    public async Task SynchronizeSendsThePendingQueueOnceAndCountsRefusedAsBlocked()
    {
        var (device, link) = await LinkedAsync();
        using var _ = device;
        var (database, events) = Journal(link.InstallationId, unreadableFirst: true);

        var first = await device.SynchronizeAsync(database, Ct);
        // Every event but the unreadable one is stored, and the refused one appears in the last
        // count.
        Assert.Equal(new GameSyncResult(GameSyncStatus.Completed, (int)events - 1, 0, 1), first);
        Assert.Equal(events - 1, JsonDocument.Parse(await browser.GetStringAsync("/stub/received")).RootElement.GetProperty("events").GetArrayLength());
        // The batch count so far, to show that the second run sends no batch.
        var batches = (await ReceivedAsync()).Count(line => line.StartsWith("partia HTTP"));

        var second = await device.SynchronizeAsync(database, Ct);
        Assert.Equal(new GameSyncResult(GameSyncStatus.Completed, 0, 0, 1), second);
        Assert.Equal(batches, (await ReceivedAsync()).Count(line => line.StartsWith("partia HTTP")));
        // The refused event does not stay pending, so a second run has nothing to send.
        Assert.Equal(0, GameLogJournal.ReadStatus(database).PendingEvents);
    }

    [Fact]
    public async Task LiveDeliveryDrainsThroughIngestAndSendsLiveness()
    {
        var (device, link) = await LinkedAsync();
        using var _ = device;
        var (database, events) = Journal(link.InstallationId);
        await using var delivery = await device.OpenLiveDeliveryAsync(link.InstallationId, Ct);
        using (var journal = GameLogJournal.OpenQueue(database, link.InstallationId))
            Assert.Equal(new GameSyncResult(GameSyncStatus.Completed, (int)events, 0, 0), await delivery!.DrainAsync(journal, Ct));
        // A 64-character session id.
        var session = new string('a', 64);
        await delivery.UpdateLivenessAsync(new GameSessionLeaseUpdate(session, DateTimeOffset.UtcNow), Ct);
        var received = await ReceivedAsync();
        Assert.Contains(received, line => line.StartsWith("partia na żywo") && line.Contains($"Stored {events}"));
        // The site logs the liveness for this session without the bad-session marker.
        Assert.Contains(received, line => line.StartsWith("żywotność") && line.Contains(session) && !line.Contains("zła sesja"));
    }

    [Fact]
    public async Task RevocationEndsTheWatchAndUpdateRequestsArrive()
    {
        var (device, link) = await LinkedAsync();
        using var _ = device;
        var update = new TaskCompletionSource<Guid>();
        var watch = device.ObserveRevocationAsync(null, update.SetResult, Ct);
        var release = Guid.NewGuid();
        // Asks until the status channel is connected; earlier requests reach nobody.
        while (JsonDocument.Parse(await (await browser.PostAsync($"/stub/devices/{link.InstallationId}/update-check?release={release}", null, Ct))
            .Content.ReadAsStringAsync(Ct)).RootElement.GetProperty("connections").GetInt32() == 0)
            await Task.Delay(100, Ct);
        Assert.Equal(release, await update.Task.WaitAsync(TimeSpan.FromSeconds(10), Ct));
        // An update request does not end the revocation watch; only revoking does.
        Assert.False(watch.IsCompleted);
        (await browser.PostAsync($"/stub/devices/{link.InstallationId}/revoke", null, Ct)).EnsureSuccessStatusCode();
        Assert.Equal(link.InstallationId, await watch.WaitAsync(TimeSpan.FromSeconds(10), Ct));
    }

    [Fact]
    public async Task PanelPrintsGrantedScopesAndForgetClearsVaultAndMarker()
    {
        // Two of the four scopes, which the panel must report as true in the order checked below.
        var (device, _) = await LinkedAsync(GameDeviceScopes.PrivateHistory | GameDeviceScopes.TerminalCapture);
        // Disposed first, so the panel works through its own device for the same site.
        device.Dispose();
        var database = Path.Combine(root, "journal.db");
        var consents = JsonDocument.Parse(await RecorderPanelData.ConsentsAsync(database, site, Ct)).RootElement;
        Assert.Equal("Linked", consents.GetProperty("status").GetString());
        Assert.Equal(new[] { true, false, false, true }, new[] { "privateHistory", "activeShip", "marketReports", "terminalCapture" }
            .Select(name => consents.GetProperty(name).GetBoolean()));

        await RecorderPanelData.ForgetAsync(database, site, Ct);
        using var after = new GameRememberedDevice(site);
        Assert.False(after.HasLocalPairing());
        Assert.Null(await new LinuxDeviceCredentialVault().ReadAsync(Origin, Ct));
        Assert.Equal("Unlinked", JsonDocument.Parse(await RecorderPanelData.ConsentsAsync(database, site, Ct)).RootElement.GetProperty("status").GetString());
    }

    [Fact]
    public async Task WrongSecretIsRefusedAndLeavesTheQueueAsDeviceUnavailable()
    {
        var (device, link) = await LinkedAsync();
        using var _ = device;
        var (database, events) = Journal(link.InstallationId);
        var vault = new LinuxDeviceCredentialVault();
        var stored = await vault.ReadAsync(Origin, Ct);
        await vault.SaveAsync(Origin, new GameStoredLink
        {
            InstallationId = stored!.InstallationId, DeviceSecret = new string('x', 43), ExpiresAt = stored.ExpiresAt
        }, Ct);

        // Nothing is sent, and every event stays pending.
        Assert.Equal(new GameSyncResult(GameSyncStatus.DeviceUnavailable, 0, events, 0), await device.SynchronizeAsync(database, Ct));
        await using (var delivery = await device.OpenLiveDeliveryAsync(link.InstallationId, Ct))
        using (var journal = GameLogJournal.OpenQueue(database, link.InstallationId))
            Assert.Equal(GameSyncStatus.DeviceUnavailable, (await delivery!.DrainAsync(journal, Ct)).Status);
        // One refusal for the batch endpoint and one for the live hub.
        Assert.Equal(2, (await ReceivedAsync()).Count(line => line.StartsWith("odmowa: /api/recorder/devices/events") || line.StartsWith("odmowa: /hubs/companion/live")));
    }
}
