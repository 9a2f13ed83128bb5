using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using RalveFen.Core.GameRecording;

namespace RalveFen.DziennikPokladowy.Local;

/// <summary>
/// The link as the site reports it. Consents carry the same scopes under the panel's status.
/// </summary>
public sealed record GameDevicePilotStatus(GameDevicePairingStatus Status, GameDeviceScopes Scopes)
{
    public GamePanelConsents Consents => new(Status switch
    {
        GameDevicePairingStatus.Linked => GamePanelConsentStatus.Linked,
        GameDevicePairingStatus.Pending => GamePanelConsentStatus.Pending,
        _ => GamePanelConsentStatus.Unlinked
    }, Scopes);
}

/// <summary>
/// HTTP client of the site's device API. Every device request carries the secret and the
/// installation only in headers; redirects, cookies and proxies are off, as in the live channel.
/// </summary>
public sealed class GameDevicePilotClient : IDisposable
{
    private const string SiteHost = "www.ralvefen.pl";
    private const string Devices = "/api/recorder/devices/";
    private const string InstallationHeader = "X-RalveFen-Installation";
    private const int Attempts = 3;
    /// <summary>
    /// One batch holds at most 100 events and, past its first event, about 256 KiB of envelopes.
    /// </summary>
    private const int BatchEvents = 100;
    private const int BatchBytes = 256 * 1024;
    private readonly Uri origin;
    private readonly HttpClient http = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false, UseCookies = false, UseProxy = false
    })
    {
        Timeout = TimeSpan.FromSeconds(30)
    };

    public GameDevicePilotClient(Uri address) => origin = new Uri(address.GetLeftPart(UriPartial.Authority));

    /// <summary>
    /// The site itself over https, or a loopback address (a local stand-in) over http or https.
    /// </summary>
    public static bool IsPilotAddress(Uri address) =>
        address.IsAbsoluteUri && address.UserInfo.Length == 0
        && (address.Scheme == Uri.UriSchemeHttps && string.Equals(address.Host, SiteHost, StringComparison.OrdinalIgnoreCase)
            || address.IsLoopback && (address.Scheme == Uri.UriSchemeHttp || address.Scheme == Uri.UriSchemeHttps));

    /// <summary>
    /// The site both programs talk to: RALVEFEN_RECORDER_SITE when set, which must be an absolute
    /// address IsPilotAddress accepts, otherwise the site itself.
    /// </summary>
    public static Uri ResolveSite()
    {
        string? value = Environment.GetEnvironmentVariable("RALVEFEN_RECORDER_SITE");
        if (value is null) return new Uri("https://www.ralvefen.pl/");
        if (Uri.TryCreate(value, UriKind.Absolute, out Uri? site) &&
            IsPilotAddress(site)) return site;
        throw new ArgumentException("Nieprawidłowy adres RalveFena.");
    }

    /// <summary>
    /// 32 to 256 characters of ASCII letters, digits, '-' or '_', so the secret fits a header as is.
    /// </summary>
    public static bool IsDeviceSecret(string? secret) =>
        secret is { Length: >= 32 and <= 256 } && secret.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>
    /// 1, 2, 4, 8, 16 seconds for attempts 1 to 5, then 30.
    /// </summary>
    public static TimeSpan RetryDelay(int attempt) =>
        TimeSpan.FromSeconds(attempt > 5 ? 30 : 1 << Math.Max(attempt - 1, 0));

    public static bool IsTransient(HttpStatusCode status) =>
        status is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests || (int)status >= 500;

    /// <summary>
    /// The page the browser lands on once the loopback callback has redeemed its ticket.
    /// </summary>
    public static Uri CreateGamePairingCompletionPage(Uri site, string verificationCode) =>
        new(site, "/polacz-dziennik/polaczono#" + verificationCode);

    public async Task<GameDevicePairing> BeginPairingAsync(CancellationToken ct)
    {
        using var response = await http.PostAsync(new Uri(origin, Devices + "pairings"), null, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var pairing = await response.Content.ReadFromJsonAsync<GameDevicePairing>(JsonSerializerOptions.Web, ct).ConfigureAwait(false);
        return pairing is { VerificationCode: { Length: 12 } code } && pairing.InstallationId != Guid.Empty
            && code.All(char.IsAsciiHexDigit) && IsDeviceSecret(pairing.DeviceSecret)
            ? pairing : throw new JsonException("Nieprawidłowa odpowiedź parowania.");
    }

    /// <summary>
    /// A refused secret or an unknown installation reads as Unavailable: the site no longer
    /// honours this link.
    /// </summary>
    public async Task<GameDevicePilotStatus> ReadStatusAsync(Guid installation, string secret, CancellationToken ct)
    {
        using var request = Request(HttpMethod.Get, Devices + "status", installation, secret);
        using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
        {
            return new GameDevicePilotStatus(GameDevicePairingStatus.Unavailable, GameDeviceScopes.None);
        }
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<GameDevicePilotStatus>(JsonSerializerOptions.Web, ct).ConfigureAwait(false)
            ?? throw new JsonException("Nieprawidłowy stan urządzenia.");
    }

    public async Task<bool> RedeemBrowserPairingAsync(Guid installation, string secret, string ticket, CancellationToken ct)
    {
        using var request = Request(HttpMethod.Post, Devices + "pairings/redeem", installation, secret,
            JsonContent.Create(new { ticket }, options: JsonSerializerOptions.Web));
        using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
        return response.IsSuccessStatusCode;
    }

    /// <summary>
    /// Sends the journal's queue over HTTP. The sync stops as Paused once the marker is no longer
    /// current or sending is paused for this journal.
    /// </summary>
    [SupportedOSPlatform("linux"), SupportedOSPlatform("windows")]
    public async Task<GameSyncResult> SynchronizeAsync(
        Guid installation,
        string secret,
        string journalPath,
        CancellationToken ct,
        bool live,
        Func<bool> linkCurrent)
    {
        var pause = new GameSynchronizationPause(journalPath);
        using var journal = GameLogJournal.OpenQueue(journalPath, installation);
        return await DrainAsync(
            journal,
            installation,
            secret,
            (body, batchCt) => PostEventsAsync(installation, secret, body, live, batchCt),
            ct,
            null,
            () => linkCurrent() && pause.IsEnabled()).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends the queue page by page through send and applies each batch's receipts. Receipts must
    /// answer exactly the events sent; anything else ends the run as InvalidResponse.
    /// </summary>
    [SupportedOSPlatform("linux"), SupportedOSPlatform("windows")]
    internal async Task<GameSyncResult> DrainAsync(
        GameLogJournal journal,
        Guid installation,
        string secret,
        Func<byte[], CancellationToken, Task<GameEventReceipt[]>> send,
        CancellationToken ct,
        GameJournalWriteRetry? storage = null,
        Func<bool>? canSend = null)
    {
        var acknowledged = 0;
        var status = GameSyncStatus.Completed;
        PendingGameEvent? after = null;
        try
        {
            while (true)
            {
                GameSynchronizationPausedException.ThrowIfPaused(canSend);
                var page = journal.ReadQueue(BatchEvents, after);
                if (page.Length == 0) break;
                var taken = 1;
                var size = page[0].Json.Length;
                while (taken < page.Length && size + page[taken].Json.Length <= BatchBytes) size += page[taken++].Json.Length;
                var batch = page[..taken];
                var body = Batch(batch.Select(item => item.Json));
                journal.SignalDelivery();
                var receipts = await send(body, ct).ConfigureAwait(false);
                if (receipts is null || !receipts.Select(receipt => receipt.EventId).Order(StringComparer.Ordinal)
                        .SequenceEqual(batch.Select(item => item.EventId).Order(StringComparer.Ordinal), StringComparer.Ordinal))
                {
                    status = GameSyncStatus.InvalidResponse;
                    break;
                }
                acknowledged += storage is null
                    ? journal.ApplyReceipts(receipts)
                    : await storage.RunAsync(() => journal.ApplyReceipts(receipts), ct).ConfigureAwait(false);
                after = batch[^1];
            }
        }
        catch (GameSynchronizationPausedException) { status = GameSyncStatus.Paused; }
        catch (HttpRequestException error) when (error.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            status = GameSyncStatus.DeviceUnavailable;
        }
        catch (HttpRequestException error) when (error.StatusCode is { } code && !IsTransient(code))
        {
            status = GameSyncStatus.RequestRejected;
        }
        catch (Exception error) when (error is HttpRequestException or IOException or TimeoutException
            || error is OperationCanceledException && !ct.IsCancellationRequested)
        {
            status = GameSyncStatus.RetryLater;
        }
        // A receipt with an unknown status makes ApplyReceipts throw ArgumentException.
        catch (Exception error) when (error is JsonException or ArgumentException)
        {
            status = GameSyncStatus.InvalidResponse;
        }
        var (pending, blocked) = journal.QueueCounts();
        return new GameSyncResult(status, acknowledged, pending, blocked);
    }

    [SupportedOSPlatform("linux"), SupportedOSPlatform("windows")]
    internal GameLiveQueueDelivery CreateLiveDelivery(Guid installation, string secret, GameRememberedDevice.PairingMarker? marker) =>
        new(this, new GameDeviceLiveTransport(origin, installation, secret), installation, secret, marker);

    /// <summary>
    /// Null with a policy means capture may go ahead; any result says why it may not.
    /// </summary>
    internal async Task<(GameTerminalCaptureResult?, GameTerminalCapturePolicy?)> ReadTerminalCapturePolicyAsync(
        Guid installation, string secret, CancellationToken ct)
    {
        try
        {
            using var request = Request(HttpMethod.Get, Devices + "terminal-captures/policy", installation, secret);
            using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return (CaptureResult(response.StatusCode), null);
            var policy = await response.Content.ReadFromJsonAsync<GameTerminalCapturePolicy>(JsonSerializerOptions.Web, ct).ConfigureAwait(false);
            return policy?.IsValid() == true ? (null, policy) : (GameTerminalCaptureResult.Unavailable, null);
        }
        catch (Exception error) when (Unreachable(error, ct))
        {
            return (GameTerminalCaptureResult.Unavailable, null);
        }
    }

    /// <summary>
    /// Null means the site opened a capture visit for this anchor.
    /// </summary>
    internal async Task<GameTerminalCaptureResult?> StartTerminalCaptureAsync(string secret, GameEventEnvelope anchor, CancellationToken ct)
    {
        try
        {
            using var request = CaptureRequest("terminal-captures/start", secret, anchor, null);
            using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
            return response.IsSuccessStatusCode ? null : CaptureResult(response.StatusCode);
        }
        catch (Exception error) when (Unreachable(error, ct))
        {
            return GameTerminalCaptureResult.Unavailable;
        }
    }

    internal async Task<GameTerminalCaptureResult> PublishTerminalCaptureAsync(
        string secret,
        GameEventEnvelope anchor,
        DateTimeOffset capturedAt,
        ReadOnlyMemory<byte> png,
        Func<CancellationToken, ValueTask<bool>> canSend,
        CancellationToken ct,
        Func<bool> syncEnabled,
        Guid? captureId,
        bool anchorAlreadySent,
        bool pausableVisit)
    {
        if (!syncEnabled()) return GameTerminalCaptureResult.Paused;
        try
        {
            // The site takes evidence only for an anchor it holds, so an unsent anchor goes first
            // as a one-event batch. A later queue run gets Duplicate for it.
            if (!anchorAlreadySent)
            {
                var body = Batch([JsonSerializer.Serialize(anchor, JsonSerializerOptions.Web)]);
                var receipts = await PostEventsAsync(anchor.InstallationId, secret, body, true, ct).ConfigureAwait(false);
                if (receipts is not [{ Status: GameEventReceiptStatus.Stored or GameEventReceiptStatus.Duplicate }])
                    return GameTerminalCaptureResult.Rejected;
            }
            // Checked last, right before the upload, so a visit that ended meanwhile sends nothing.
            if (!await canSend(ct).ConfigureAwait(false)) return GameTerminalCaptureResult.NotCaptured;
            if (!syncEnabled()) return GameTerminalCaptureResult.Paused;
            var image = new ReadOnlyMemoryContent(png);
            image.Headers.ContentType = new MediaTypeHeaderValue("image/png");
            using var request = CaptureRequest(
                "terminal-captures" + (captureId is { } id ? "?capture=" + id.ToString("D") : ""), secret, anchor, image);
            request.Headers.Add(GameTerminalEvidenceProtocol.CapturedAtHeader, capturedAt.ToUniversalTime().ToString("O"));
            if (pausableVisit) request.Headers.Add(GameTerminalEvidenceProtocol.PausableVisitHeader, "1");
            using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
            return response.IsSuccessStatusCode ? GameTerminalCaptureResult.Queued : CaptureResult(response.StatusCode);
        }
        catch (HttpRequestException error) when (error.StatusCode is { } status)
        {
            return CaptureResult(status);
        }
        catch (Exception error) when (Unreachable(error, ct))
        {
            return GameTerminalCaptureResult.Unavailable;
        }
    }

    /// <summary>
    /// An unreachable site leaves the visit to expire there, as the other capture calls do.
    /// </summary>
    internal async Task CompleteTerminalCaptureAsync(string secret, GameEventEnvelope anchor, CancellationToken ct)
    {
        try
        {
            using var request = CaptureRequest("terminal-captures/complete", secret, anchor, null);
            using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
        }
        catch (Exception error) when (Unreachable(error, ct)) { }
    }

    /// <summary>
    /// Posts one batch, retrying transient failures up to three times. Only 200 carries receipts.
    /// </summary>
    private async Task<GameEventReceipt[]> PostEventsAsync(Guid installation, string secret, byte[] body, bool live, CancellationToken ct)
    {
        for (var attempt = 1; ; attempt++)
        {
            var content = new ByteArrayContent(body);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            using var request = Request(HttpMethod.Post, Devices + "events?live=" + (live ? "true" : "false"), installation, secret, content);
            try
            {
                using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
                if (response.StatusCode != HttpStatusCode.OK)
                    throw new HttpRequestException("Serwis odrzucił partię zdarzeń.", null, response.StatusCode);
                var received = await response.Content.ReadFromJsonAsync<ReceiptBatch>(JsonSerializerOptions.Web, ct).ConfigureAwait(false);
                return received?.Events ?? throw new JsonException("Nieprawidłowa odpowiedź serwisu.");
            }
            catch (HttpRequestException error) when (attempt < Attempts && !ct.IsCancellationRequested
                && (error.StatusCode is not { } status || IsTransient(status)))
            {
                await Task.Delay(RetryDelay(attempt), ct).ConfigureAwait(false);
            }
        }
    }

    private HttpRequestMessage Request(HttpMethod method, string path, Guid installation, string secret, HttpContent? content = null)
    {
        var request = new HttpRequestMessage(method, new Uri(origin, path)) { Content = content };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", secret);
        request.Headers.Add(InstallationHeader, installation.ToString("D"));
        return request;
    }

    private HttpRequestMessage CaptureRequest(string path, string secret, GameEventEnvelope anchor, HttpContent? content)
    {
        var request = Request(HttpMethod.Post, Devices + path, anchor.InstallationId, secret, content);
        request.Headers.Add(GameTerminalEvidenceProtocol.ContextHeader, anchor.EventId);
        request.Headers.Add(GameTerminalEvidenceProtocol.ContextDigestHeader, GameTerminalEvidenceProtocol.AnchorDigest(anchor));
        return request;
    }

    private static GameTerminalCaptureResult CaptureResult(HttpStatusCode status) => status switch
    {
        HttpStatusCode.Unauthorized => GameTerminalCaptureResult.DeviceUnavailable,
        HttpStatusCode.Forbidden => GameTerminalCaptureResult.ConsentRequired,
        HttpStatusCode.Conflict => GameTerminalCaptureResult.Duplicate,
        HttpStatusCode.TooManyRequests => GameTerminalCaptureResult.QueueFull,
        _ when IsTransient(status) => GameTerminalCaptureResult.Unavailable,
        _ => GameTerminalCaptureResult.Rejected
    };

    /// <summary>The batch body the site reads: the envelopes' JSON as one events array.</summary>
    private static byte[] Batch(IEnumerable<string> envelopes) =>
        Encoding.UTF8.GetBytes("{\"events\":[" + string.Join(',', envelopes) + "]}");

    /// <summary>
    /// Network faults, timeouts and unreadable answers; the caller's own cancellation still passes.
    /// </summary>
    private static bool Unreachable(Exception error, CancellationToken ct) =>
        error is HttpRequestException or IOException or JsonException
        || error is OperationCanceledException && !ct.IsCancellationRequested;

    private sealed record ReceiptBatch(GameEventReceipt[] Events);

    public void Dispose() => http.Dispose();
}
