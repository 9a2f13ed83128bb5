/*
 * Reads complete newline-terminated lines from a game log, works out the client build from
 * timestamped log header lines or from a build_manifest.id file, and sends journal batches over a
 * websocket-only SignalR hub. GameClientBuild.Resolve scans the log prefix through
 * CompleteGameLogLines and falls back to ReadManifest on the manifest file next to the log.
 * GameLiveQueueDelivery wraps one GameDeviceLiveTransport and gates every batch send and liveness
 * update on an optional pairing marker and sync switch. The transport retries each Ingest
 * invocation and can also wait on the same connection for a revocation message. GameStoredLink and
 * IDeviceCredentialVault describe stored device links and their storage.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.Data.Sqlite;
using RalveFen.Core.GameRecording;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RalveFen.DziennikPokladowy.Local;

/// <summary>
/// Splits a byte range of a file into lines without ever buffering more than one line.
/// </summary>
internal static class CompleteGameLogLines
{
    private const int MaximumLineBytes = 64 * 1024;
    /// <summary>
    /// Lazily yields each complete line between offset and length as (offset just past its newline,
    /// text). Bytes after the last newline are never yielded, so a caller can resume from the last
    /// End. For example, "ab\r\ncd" read from 0 with length 6 yields only (4, "ab"). A line longer
    /// than 64 KiB yields null text but still yields its End.
    /// </summary>
    internal static IEnumerable<(long End, string? Text)> Read(FileStream file, long offset, long length)
    {
        // The position is set only when enumeration starts, because the method is an iterator.
        file.Position = offset;
        var buffer = new byte[16 * 1024];
        var line = new byte[MaximumLineBytes];
        var count = 0;
        var oversized = false;
        while (offset < length)
        {
            // The read is capped at the bytes left before length, so nothing past the range is
            // consumed; the cast cannot overflow because the value is at most 16 KiB.
            var read = file.Read(buffer, 0, (int)Math.Min(buffer.Length, length - offset));
            // A file that has become shorter than length ends the enumeration quietly.
            if (read == 0) yield break;
            for (var index = 0; index < read; index++)
            {
                offset++;
                if (buffer[index] == (byte)'\n')
                {
                    // A UTF-8 byte order mark at the start and a carriage return at the end are
                    // removed, so CRLF and LF logs give the same text.
                    yield return (offset, oversized ? null : Encoding.UTF8.GetString(line, 0, count).TrimStart('\uFEFF').TrimEnd('\r'));
                    count = 0;
                    oversized = false;
                }
                else if (!oversized)
                {
                    // Once a line is oversized, its remaining bytes are dropped until the next
                    // newline resets the state.
                    if (count < line.Length) line[count++] = buffer[index];
                    else oversized = true;
                }
            }
        }
    }
}

public sealed class GameCredentialStoreUnavailableException : IOException
{
    internal GameCredentialStoreUnavailableException() : base("Systemowy magazyn poświadczeń jest niedostępny lub zablokowany.") { }
}

/// <summary>
/// Device link record kept in the credential vault, serialized with System.Text.Json.
/// </summary>
internal sealed class GameStoredLink
{
    public Guid InstallationId { get; init; }
    public string? VerificationCode { get; init; }
    public DateTimeOffset ExpiresAt { get; init; }
    /// <summary>
    /// When ApprovedAt is null it is left out of the JSON.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? ApprovedAt { get; init; }
    public string DeviceSecret { get; init; } = "";
    /// <summary>
    /// MigrationPending is written only when it is true.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public bool MigrationPending { get; set; }
    /// <summary>
    /// A link is usable only with a non-empty installation id, a well-formed device secret and an
    /// expiry that is set. The verification code must be absent or exactly 12 hex digits, so
    /// "0a1B2c3D4e5F" passes and an 11-character code fails.
    /// </summary>
    internal bool IsValid => InstallationId != Guid.Empty && GameDevicePilotClient.IsDeviceSecret(DeviceSecret)
        && (VerificationCode is null || VerificationCode.Length == 12 && VerificationCode.All(char.IsAsciiHexDigit))
        && ExpiresAt != default;
}

/// <summary>
/// Per-origin storage of device links. The default members report no previous link and make
/// migration a no-op, so a vault without legacy storage need not implement them.
/// </summary>
internal interface IDeviceCredentialVault
{
    Task<GameStoredLink?> ReadAsync(string origin, CancellationToken ct);
    Task SaveAsync(string origin, GameStoredLink link, CancellationToken ct);
    Task<bool> ClearAsync(string origin, CancellationToken ct);
    Task<bool> HasPreviousAsync(string origin, CancellationToken ct) => Task.FromResult(false);
    Task MigrateAsync(string origin, GameStoredLink link, CancellationToken ct) => Task.CompletedTask;
}

[System.Runtime.Versioning.SupportedOSPlatform("linux"), System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static partial class GameClientBuild
{
    private const int MaximumPrefixBytes = 64 * 1024;
    private const int MaximumHeaderLines = 128;
    private const int MaximumManifestBytes = 64 * 1024;
    /// <summary>
    /// The log header wins over the manifest. The patch is kept only when it is verified for the
    /// found build, or when the build equals the configured one. For example, if the configured
    /// build is 120 and the header gives 121 with no verified patch, Patch becomes null.
    /// </summary>
    internal static GameBuild Resolve(string logPath, GameBuild configured, DateTimeOffset processStarted, DateTimeOffset observedAt)
    {
        var build = ReadHeader(logPath, processStarted, observedAt)
            ?? ReadManifest(Path.Combine(Path.GetDirectoryName(logPath)!, "build_manifest.id"));
        // Neither source gave a build, so the configured value stands unchanged.
        if (build is null) return configured;
        var patch = RalveFen.DziennikPokladowy.Telemetry.TelemetryPresenceReplay.VerifiedPatch(configured.Channel, build.Value)
            ?? (configured.ClientBuild == build.Value ? configured.Patch : null);
        return configured with { ClientBuild = build.Value, Patch = patch };
    }
    private static int? ReadHeader(string path, DateTimeOffset processStarted, DateTimeOffset observedAt)
    {
        try
        {
            // On non-Windows, a log last written before this process started is a leftover from an
            // earlier run and is ignored. Because && binds tighter than ||, the age test applies
            // only off Windows.
            if (!RecorderFiles.IsRegularFile(path) || !OperatingSystem.IsWindows() && File.GetLastWriteTimeUtc(path) < processStarted.UtcDateTime) return null;
            using var file = RecorderFiles.OpenGameFile(path);
            // The age is checked again on the opened handle, so the test covers the file that was
            // actually opened.
            if (!OperatingSystem.IsWindows() && File.GetLastWriteTimeUtc(file.SafeFileHandle) < processStarted.UtcDateTime) return null;
            int? build = null;
            // At most 64 KiB and 128 complete lines are scanned.
            foreach (var line in CompleteGameLogLines.Read(file, 0, Math.Min(file.Length, MaximumPrefixBytes)).Take(MaximumHeaderLines))
            {
                var parsed = HeaderBuild(line.Text, processStarted, observedAt);
                // Two header lines naming different builds make the header unreliable, so no build
                // is returned.
                if (parsed is not null && build is not null && build != parsed) return null;
                build ??= parsed;
            }
            return build;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return null; }
    }
    private static int? HeaderBuild(string? text, DateTimeOffset processStarted, DateTimeOffset observedAt)
    {
        // Expects a line shaped like "<timestamp> Changelist: N", with the timestamp in UTC ending
        // in Z.
        if (text is null || !text.StartsWith('<')) return null;
        const string Marker = "> Changelist: ";
        var marker = text.IndexOf(Marker, StringComparison.Ordinal);
        // The timestamp must parse and lie between process start and observation time. This
        // rejects stale lines and lines stamped in the future.
        if (marker < 2 || text[marker - 1] != 'Z' || !DateTimeOffset.TryParseExact(
            text.AsSpan(1, marker - 1), "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'",
            CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var timestamp)
            || timestamp < processStarted || timestamp > observedAt) return null;
        return ParseBuild(text.AsSpan(marker + Marker.Length).TrimEnd());
    }
    /// <summary>
    /// NumberStyles.None rejects signs, spaces and separators, and zero is refused, so only a
    /// positive plain integer counts.
    /// </summary>
    private static int? ParseBuild(ReadOnlySpan<char> value) =>
        int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) && parsed > 0 ? parsed : null;
}

/// <summary>
/// Binds one installation and secret to a transport and applies the pairing marker to everything it
/// sends.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux"), System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class GameLiveQueueDelivery : IAsyncDisposable
{
    private readonly GameDevicePilotClient client;
    private readonly GameDeviceLiveTransport transport;
    private readonly Guid installation;
    private readonly string secret;
    private readonly GameRememberedDevice.PairingMarker? marker;
    public GameLiveQueueDelivery(GameDevicePilotClient client, GameDeviceLiveTransport transport, Guid installation, string secret, GameRememberedDevice.PairingMarker? marker = null)
    { this.client = client; this.transport = transport; this.installation = installation; this.secret = secret; this.marker = marker; }
    /// <summary>
    /// The pilot client runs the drain loop, and each batch goes through the callback: beforeBatch
    /// first, then the transport send. The same canSend gate is handed to both.
    /// </summary>
    internal Task<GameSyncResult> DrainAsync(GameLogJournal journal, CancellationToken ct, Func<CancellationToken, Task>? beforeBatch = null,
        GameJournalWriteRetry? storage = null, Func<bool>? syncEnabled = null)
    {
        var canSend = LinkAware(syncEnabled);
        return client.DrainAsync(journal, installation, secret, async (body, batchCt) =>
        {
            if (beforeBatch is not null) await beforeBatch(batchCt);
            return await transport.SendAsync(body, batchCt, canSend);
        }, ct, storage, canSend);
    }
    internal async Task UpdateLivenessAsync(GameSessionLeaseUpdate update, CancellationToken ct,
        Func<bool>? syncEnabled = null)
    {
        await transport.UpdateLivenessAsync(update, ct, LinkAware(syncEnabled));
    }
    /// <summary>
    /// With a marker, sending is allowed only while the marker is current and the sync switch
    /// allows it. A missing switch counts as enabled.
    /// </summary>
    private Func<bool>? LinkAware(Func<bool>? syncEnabled) => marker is null ? syncEnabled
        : () => marker.IsCurrent() && (syncEnabled?.Invoke() ?? true);
    /// <summary>
    /// The marker is disposed even when disposing the transport throws.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try { await transport.DisposeAsync(); }
        finally { marker?.Dispose(); }
    }
}

/// <summary>
/// One websocket-only recorder channel. Negotiation is skipped and credentials travel only in
/// request headers, never in a transport URL.
/// </summary>
internal sealed class GameDeviceLiveTransport : IAsyncDisposable
{
    private const string HubPath = "/hubs/companion/live";
    private const int Attempts = 3;
    private readonly HubConnection connection;
    /// <summary>
    /// Invoker used only by the websocket factory below, with redirects, cookies and proxies turned
    /// off.
    /// </summary>
    private readonly HttpMessageInvoker sockets = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false, UseCookies = false, UseProxy = false
    });
    /// <summary>
    /// Returns true when the hub sends DeviceRevoked and false when the connection closes first.
    /// Handlers are registered before StartAsync so no early message is missed, and startup is
    /// limited to six seconds.
    /// </summary>
    internal async Task<bool> WaitForRevocationAsync(Action<Guid>? requestUpdate, CancellationToken ct)
    {
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Removed in the finally block, so repeated calls never stack Closed handlers.
        Func<Exception?, Task> closed = _ => { completion.TrySetResult(false); return Task.CompletedTask; };
        connection.Closed += closed;
        try
        {
            using var signal = connection.On("DeviceRevoked", () => completion.TrySetResult(true));
            using var update = requestUpdate is null ? null : connection.On("CheckRecorderUpdate", requestUpdate);
            using var startup = CancellationTokenSource.CreateLinkedTokenSource(ct);
            startup.CancelAfter(TimeSpan.FromSeconds(6));
            await connection.StartAsync(startup.Token);
            return await completion.Task.WaitAsync(ct);
        }
        finally { connection.Closed -= closed; }
    }
    // The sole acknowledgement product is one hub invocation. A malformed DTO, an unexpected
    // parameter set or partial ingestion is deliberately not acknowledgement evidence.
    internal async Task<GameEventReceipt[]> SendAsync(byte[] body, CancellationToken cancellationToken, Func<bool>? syncEnabled)
    {
            // The body is parsed once and reused on every attempt. Malformed JSON throws here,
            // outside the retry.
            using var payload = JsonDocument.Parse(body);
            for (var attempt = 1; ; attempt++)
            {
                // Pause is checked before connecting and again after, so a pause that arrives
                // during connect stops the send.
                GameSynchronizationPausedException.ThrowIfPaused(syncEnabled);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // Each attempt, including connection start, gets ten seconds.
                timeout.CancelAfter(TimeSpan.FromSeconds(10));
                try
                {
                    if (connection.State == HubConnectionState.Disconnected) await connection.StartAsync(timeout.Token);
                    GameSynchronizationPausedException.ThrowIfPaused(syncEnabled);
                    var received = await connection.InvokeAsync<HubReceiptBatch>("Ingest", payload.RootElement, timeout.Token);
                    if (received is { StatusCode: 200 }) return received.Events;
                    // A rejection counts only for the listed statuses with no events, for example
                    // 429 with an empty array. Any other reply becomes a JsonException, which is
                    // not transient and escapes at once.
                    var semantic = received is { StatusCode: 400 or 401 or 413 or 429 or 503, Events.Length: 0 };
                    throw semantic
                        ? new HttpRequestException("Kanał rejestratora odrzucił partię.", null, (HttpStatusCode)received!.StatusCode)
                        : new JsonException("Nieprawidłowa odpowiedź kanału rejestratora.");
                }
                catch (Exception error) when (!cancellationToken.IsCancellationRequested && IsTransient(error))
                {
                    // The third transient failure is wrapped in an IOException carrying the last
                    // error.
                    if (attempt == Attempts) throw new IOException("Kanał rejestratora nie potwierdził przyjęcia partii.", error);
                    // After 429 or 503 the server did answer, so the connection is kept. Other
                    // failures stop it, so the next attempt starts a fresh one.
                    if (error is not HttpRequestException { StatusCode: HttpStatusCode.TooManyRequests or HttpStatusCode.ServiceUnavailable })
                        await connection.StopAsync(cancellationToken);
                    await Task.Delay(GameDevicePilotClient.RetryDelay(attempt), cancellationToken);
                }
            }
    }
    /// <summary>
    /// Starts the connection only for an update that carries ProcessObservedAt; otherwise it sends
    /// only when already connected. An InvalidOperationException raised while the connection is not
    /// connected is swallowed.
    /// </summary>
    internal async Task UpdateLivenessAsync(GameSessionLeaseUpdate update, CancellationToken ct, Func<bool>? syncEnabled)
    {
        try
        {
            GameSynchronizationPausedException.ThrowIfPaused(syncEnabled);
            if (update.ProcessObservedAt is not null && connection.State == HubConnectionState.Disconnected)
                await connection.StartAsync(ct);
            GameSynchronizationPausedException.ThrowIfPaused(syncEnabled);
            if (connection.State == HubConnectionState.Connected)
                await connection.InvokeAsync<bool>("UpdateSessionLiveness", update, ct);
        }
        catch (InvalidOperationException) when (connection.State != HubConnectionState.Connected)
        {
        }
    }
    /// <summary>
    /// The only socket address allowed is the hub URI with a ws or wss scheme and the same port.
    /// The factory refuses any other target.
    /// </summary>
    internal GameDeviceLiveTransport(Uri address, Guid installation, string secret, string route = HubPath)
    {
        var hubAddress = new Uri(address, route);
        var expectedSocket = new UriBuilder(hubAddress)
        {
            Scheme = hubAddress.Scheme == Uri.UriSchemeHttps ? "wss" : "ws",
            Port = hubAddress.Port
        }.Uri;
        connection = new HubConnectionBuilder().WithUrl(hubAddress, HttpTransportType.WebSockets, options =>
        {
            // Skipping negotiation requires the WebSockets-only transport chosen above.
            options.SkipNegotiation = true;
            options.CloseTimeout = TimeSpan.FromSeconds(2);
            options.TransportMaxBufferSize = 64 * 1024;
            options.WebSocketFactory = async (target, ct) =>
            {
                if (!string.Equals(target.Uri.AbsoluteUri, expectedSocket.AbsoluteUri, StringComparison.Ordinal))
                    throw new InvalidOperationException("Niezgodny adres kanału rejestratora.");
                var socket = new ClientWebSocket();
                socket.Options.CollectHttpResponseDetails = true;
                // Secret and installation id are sent as request headers, so they never appear in
                // the socket URL.
                socket.Options.SetRequestHeader("Authorization", "Bearer " + secret);
                socket.Options.SetRequestHeader("X-RalveFen-Installation", installation.ToString("D"));
                try
                {
                    await socket.ConnectAsync(target.Uri, sockets, ct);
                    return socket;
                }
                catch (WebSocketException error) when ((int)socket.HttpStatusCode >= 300)
                {
                    var status = socket.HttpStatusCode;
                    socket.Dispose();
                    throw new HttpRequestException("Kanał rejestratora odrzucił połączenie.", error, status);
                }
                catch
                {
                    socket.Dispose();
                    throw;
                }
            };
        }).Build();
    }
    // Transport-level failures remain in the durable queue; only exact contract rejections are terminal.
    private static bool IsTransient(Exception error) => error switch
    {
        HttpRequestException { StatusCode: { } status } => GameDevicePilotClient.IsTransient(status),
        HttpRequestException => true,
        IOException or WebSocketException or HubException or TimeoutException or OperationCanceledException => true,
        _ => false
    };
    // Exact 200 is a complete succeeded batch. Exact 400/401/413/429/503 without
    // events was rejected without advancing any event in the batch.
    private sealed record HubReceiptBatch(int StatusCode, GameEventReceipt[] Events);
    /// <summary>
    /// The socket invoker is disposed even when disposing the connection throws.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try { await connection.DisposeAsync(); }
        finally { sockets.Dispose(); }
    }
}
