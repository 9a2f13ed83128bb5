// Stands in for the RalveFen site, which cannot be had here: the device API that
// GameDevicePilotClient calls, the hubs /hubs/companion/live and /hubs/companion/status, and the
// pairing pages. /polacz-dziennik approves a pending pairing by its code in place of the person who
// would approve it in a browser. State is kept in memory; everything received is printed.
//
// Start: dotnet run --project stubs/site -- --port 5080 [--pairing-seconds 600] [--capture-bits 8]   (or --urls http://127.0.0.1:5080)
// Then:  RALVEFEN_RECORDER_SITE=http://127.0.0.1:5080/
// Approve: GET /polacz-dziennik?code=<code>[&scopes=15][&port=<callback port>&state=<state>]
// Revoke / ask for an update check: POST /stub/devices/<installation>/revoke, POST /stub/devices/<installation>/update-check
// What it received: GET /stub/received
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.SignalR;
using RalveFen.Core.GameRecording;

await (await RalveFen.SiteStandIn.Site.StartAsync(args)).WaitForShutdownAsync();

namespace RalveFen.SiteStandIn
{
    public sealed class Device
    {
        public Guid Id { get; init; }
        public string Secret { get; init; } = "";
        public string Code { get; init; } = "";
        public DateTimeOffset ExpiresAt { get; init; }
        public GameDevicePairingStatus Stored { get; set; }
        public GameDeviceScopes Scopes { get; set; }
        public string? Ticket { get; set; }
        // A pending pairing past its expiry is no longer available.
        public GameDevicePairingStatus Status => Stored == GameDevicePairingStatus.Pending && DateTimeOffset.UtcNow > ExpiresAt
            ? GameDevicePairingStatus.Unavailable : Stored;
    }

    public sealed class Site
    {
        private const string Devices = "/api/recorder/devices/";
        public ConcurrentDictionary<Guid, Device> Paired { get; } = new();
        public ConcurrentDictionary<string, GameEventEnvelope> Events { get; } = new();
        public ConcurrentDictionary<Guid, int> StatusConnections { get; } = new();
        public ConcurrentQueue<string> Received { get; } = new();
        private readonly Lock intake = new();

        public void Print(string line)
        {
            Received.Enqueue(line);
            Console.WriteLine(line);
        }

        public static async Task<WebApplication> StartAsync(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            if (builder.Configuration["urls"] is null)
                builder.WebHost.UseUrls("http://127.0.0.1:" + (builder.Configuration["port"] ?? "5080"));
            var lifetime = TimeSpan.FromSeconds(int.Parse(builder.Configuration["pairing-seconds"] ?? "600", CultureInfo.InvariantCulture));
            var site = new Site();
            var policy = new GameTerminalCapturePolicy { QualityBits = int.Parse(builder.Configuration["capture-bits"] ?? "8", CultureInfo.InvariantCulture) };
            builder.Services.AddSingleton(site);
            builder.Services.AddSignalR(hub => hub.MaximumReceiveMessageSize = 2 * 1024 * 1024);
            var app = builder.Build();
            // Both hubs take only a linked device, checked on the WebSocket handshake.
            app.Use(async (http, next) =>
            {
                if (http.Request.Path.StartsWithSegments("/hubs/companion") && site.Authorize(http.Request) is var device
                    && device?.Status != GameDevicePairingStatus.Linked)
                {
                    if (device is not null) site.Print($"odmowa: {http.Request.Path}: {device.Id} nie jest połączone");
                    http.Response.StatusCode = 401;
                    return;
                }
                await next();
            });
            app.MapHub<LiveHub>("/hubs/companion/live");
            app.MapHub<StatusHub>(GameDeviceStatusChannel.Route);

            app.MapPost(Devices + "pairings", () =>
            {
                var device = new Device
                {
                    Id = Guid.NewGuid(),
                    Secret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_'),
                    Code = Convert.ToHexString(RandomNumberGenerator.GetBytes(6)),
                    ExpiresAt = DateTimeOffset.UtcNow + lifetime
                };
                site.Paired[device.Id] = device;
                site.Print($"parowanie {device.Id}: kod {device.Code}");
                return Results.Json(new GameDevicePairing(device.Id, device.Code, device.Secret, device.ExpiresAt));
            });
            app.MapGet(Devices + "status", (HttpRequest request) =>
                site.Authorize(request) is { } device ? Results.Json(new GameDeviceStatus(device.Status, device.Scopes)) : Results.Unauthorized());
            app.MapPost(Devices + "pairings/redeem", (HttpRequest request, Redeem body) =>
            {
                var device = site.Authorize(request);
                if (device is null) return Results.Unauthorized();
                var redeemed = device.Status == GameDevicePairingStatus.Pending && device.Ticket is { } ticket && ticket == body.Ticket;
                if (redeemed) (device.Stored, device.Ticket) = (GameDevicePairingStatus.Linked, null);
                site.Print($"bilet {device.Id}: {(redeemed ? "połączono" : "odrzucony")}");
                return redeemed ? Results.Ok() : Results.Conflict();
            });
            app.MapPost(Devices + "events", async (HttpRequest request, bool live) =>
            {
                if (site.Authorize(request) is not { Status: GameDevicePairingStatus.Linked } device) return Results.Unauthorized();
                using var body = new MemoryStream();
                await request.Body.CopyToAsync(body);
                var (code, receipts) = site.Ingest(device, body.ToArray(), live ? "HTTP (na żywo)" : "HTTP");
                return code == 200 ? Results.Json(new { events = receipts }) : Results.StatusCode(code);
            });
            app.MapGet(Devices + "terminal-captures/policy", (HttpRequest request) =>
                site.Capturing(request, out _) ?? Results.Json(policy));
            app.MapPost(Devices + "terminal-captures/start", (HttpRequest request) =>
                site.Capturing(request, out var device) ?? site.Anchor(request, device!, out _) ?? site.Note($"wizyta {request.Headers[GameTerminalEvidenceProtocol.ContextHeader]}: początek"));
            app.MapPost(Devices + "terminal-captures/complete", (HttpRequest request) =>
                site.Capturing(request, out var device) ?? site.Anchor(request, device!, out _) ?? site.Note($"wizyta {request.Headers[GameTerminalEvidenceProtocol.ContextHeader]}: koniec"));
            var captures = new ConcurrentDictionary<Guid, byte>();
            app.MapPost(Devices + "terminal-captures", async (HttpRequest request, Guid? capture) =>
            {
                if (site.Capturing(request, out var device) is { } refused) return refused;
                if (site.Anchor(request, device!, out var anchor) is { } wrong) return wrong;
                if (anchor is null) return site.Refuse(400, "zrzut bez wysłanego zdarzenia");
                if (!DateTimeOffset.TryParse(request.Headers[GameTerminalEvidenceProtocol.CapturedAtHeader], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at)
                    || Math.Abs((DateTimeOffset.UtcNow - at).TotalSeconds) > GameTerminalEvidenceProtocol.MaximumVisitAgeSeconds)
                    return site.Refuse(400, "zrzut bez poprawnego czasu");
                if (request.ContentType != "image/png" || request.ContentLength is not (> 0 and <= GameTerminalEvidenceProtocol.MaximumBytes))
                    return site.Refuse(413, "zrzut o złym typie albo rozmiarze");
                using var body = new MemoryStream();
                await request.Body.CopyToAsync(body);
                if (PngSize(body.ToArray()) is not var (width, height) || width > GameTerminalEvidenceProtocol.MaximumSide
                    || height > GameTerminalEvidenceProtocol.MaximumSide || (long)width * height > GameTerminalEvidenceProtocol.MaximumPixels)
                    return site.Refuse(400, "to nie jest dozwolony obraz PNG");
                if (capture is { } id && !captures.TryAdd(id, 0)) return site.Refuse(409, $"zrzut {id} już przyjęty");
                var pausable = request.Headers[GameTerminalEvidenceProtocol.PausableVisitHeader] == "1";
                return site.Note($"zrzut {anchor.EventId}: {width}x{height}, {PaletteColours(body.ToArray())} kolorów, {body.Length} B, {at:O}{(pausable ? ", wizyta z pauzą" : "")}", 202);
            });

            app.MapGet("/polacz-dziennik", (HttpContext http, string? code, int? port, string? state, int? scopes) =>
            {
                // Without a code, the page reads "<code>.<port>.<state>" from the fragment the
                // recorder opened, which a browser never sends, and asks again with a query.
                if (code is null)
                    return Results.Content("<!doctype html><meta charset=utf-8><title>Połącz Dziennik</title><script>var p=location.hash.slice(1).split('.');"
                        + "if(p[0])location.replace('?code='+encodeURIComponent(p[0])+(p.length==3?'&port='+encodeURIComponent(p[1])+'&state='+encodeURIComponent(p[2]):''));</script>"
                        + "<p>Podaj kod: /polacz-dziennik?code=…</p>", "text/html; charset=utf-8");
                var device = site.Paired.Values.FirstOrDefault(item => item.Status == GameDevicePairingStatus.Pending
                    && string.Equals(item.Code, code, StringComparison.OrdinalIgnoreCase));
                if (device is null) return site.Refuse(404, $"kod {code} nie czeka na zatwierdzenie");
                device.Scopes = (GameDeviceScopes)(scopes ?? (int)GameDeviceScopes.All) & GameDeviceScopes.All;
                // Given the recorder's loopback callback, the approval is finished by redeeming the
                // ticket handed to it; otherwise the code alone approves.
                if (port is > 0 and <= 65535 && !string.IsNullOrEmpty(state))
                {
                    device.Ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                    site.Print($"zatwierdzono {device.Id} ({device.Scopes}); bilet dla 127.0.0.1:{port}");
                    return Results.Redirect($"http://127.0.0.1:{port}/ralvefen-dziennik/?state={Uri.EscapeDataString(state)}&status=paired&code={device.Ticket}");
                }
                device.Stored = GameDevicePairingStatus.Linked;
                site.Print($"zatwierdzono {device.Id} ({device.Scopes})");
                return Results.Content("<!doctype html><meta charset=utf-8><p>Urządzenie zostało połączone.</p>", "text/html; charset=utf-8");
            });
            app.MapGet("/polacz-dziennik/polaczono", () =>
                Results.Content("<!doctype html><meta charset=utf-8><p>Dziennik pokładowy jest połączony z RalveFenem.</p>", "text/html; charset=utf-8"));

            app.MapPost("/stub/devices/{id:guid}/revoke", async (Guid id, IHubContext<StatusHub> status) =>
            {
                if (!site.Paired.TryGetValue(id, out var device)) return Results.NotFound();
                device.Stored = GameDevicePairingStatus.Unavailable;
                await status.Clients.Group(id.ToString("D")).SendAsync(GameDeviceStatusChannel.RevokedMethod);
                site.Print($"odwołano {id}");
                return Results.Json(new { connections = site.StatusConnections.GetValueOrDefault(id) });
            });
            app.MapPost("/stub/devices/{id:guid}/update-check", async (Guid id, Guid? release, IHubContext<StatusHub> status) =>
            {
                var requested = release ?? Guid.NewGuid();
                await status.Clients.Group(id.ToString("D")).SendAsync(GameDeviceStatusChannel.UpdateRequestedMethod, requested);
                site.Print($"prośba o aktualizację {id}: {requested}");
                return Results.Json(new { release = requested, connections = site.StatusConnections.GetValueOrDefault(id) });
            });
            app.MapGet("/stub/received", () => Results.Json(new { events = site.Events.Keys.Order(), lines = site.Received }));

            await app.StartAsync();
            Console.WriteLine("Atrapa serwisu RalveFen: " + string.Join(' ', app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses));
            return app;
        }

        /// <summary>The device named by X-RalveFen-Installation whose secret the Bearer header carries.</summary>
        public Device? Authorize(HttpRequest request)
        {
            var bearer = request.Headers.Authorization.ToString();
            if (!bearer.StartsWith("Bearer ", StringComparison.Ordinal) || !Guid.TryParse(request.Headers["X-RalveFen-Installation"], out var id)
                || !Paired.TryGetValue(id, out var device)
                || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(bearer[7..]), Encoding.UTF8.GetBytes(device.Secret)))
            {
                Print($"odmowa: {request.Path} z nieznanym urządzeniem albo sekretem");
                return null;
            }
            return device;
        }

        /// <summary>
        /// Receipts worked out from what came in: Stored for a new event, Duplicate for an id seen
        /// before, NotPermitted for another installation's event, NeedsReview for a readable envelope
        /// whose payload the reader does not model (it rejects no future variant), Invalid for the rest.
        /// </summary>
        public (int Code, GameEventReceipt[] Receipts) Ingest(Device device, byte[] body, string via)
        {
            GameEventReadResult[] read;
            try { read = GameEventBatchReader.Read(body, 1024 * 1024, 500); }
            catch (Exception error) when (error is JsonException or ArgumentException)
            {
                Print($"partia {via} odrzucona: {error.Message}");
                return (error is ArgumentException ? 413 : 400, []);
            }
            lock (intake)
            {
                var receipts = read.Select(item => new GameEventReceipt(item.EventId ?? "", item switch
                {
                    { Status: GameEventReadStatus.UnrecognizedPayload } => GameEventReceiptStatus.NeedsReview,
                    { Status: not GameEventReadStatus.Parsed } => GameEventReceiptStatus.Invalid,
                    { Event.InstallationId: var owner } when owner != device.Id => GameEventReceiptStatus.NotPermitted,
                    _ => Events.TryAdd(item.EventId!, item.Event!) ? GameEventReceiptStatus.Stored : GameEventReceiptStatus.Duplicate
                })).ToArray();
                Print($"partia {via} od {device.Id}: " + string.Join(", ", receipts.GroupBy(item => item.Status).Select(group => $"{group.Key} {group.Count()}")));
                foreach (var (item, receipt) in read.Zip(receipts))
                    Print($"  {receipt.EventId} {item.Event?.Payload?.GetType().Name ?? item.Status.ToString()} → {receipt.Status}");
                return (200, receipts);
            }
        }

        public IResult? Capturing(HttpRequest request, out Device? device)
        {
            device = Authorize(request);
            if (device?.Status != GameDevicePairingStatus.Linked) return Results.Unauthorized();
            return device.Scopes.HasFlag(GameDeviceScopes.TerminalCapture) ? null : Refuse(403, $"{device.Id} bez zgody na zrzuty terminala");
        }

        /// <summary>The anchor named by the context headers, if it was sent; a digest that does not match refuses.</summary>
        public IResult? Anchor(HttpRequest request, Device device, out GameEventEnvelope? anchor)
        {
            if (Events.TryGetValue(request.Headers[GameTerminalEvidenceProtocol.ContextHeader].ToString(), out anchor)
                && (anchor.InstallationId != device.Id || !GameTerminalEvidenceProtocol.IsAnchor(anchor)
                    || GameTerminalEvidenceProtocol.AnchorDigest(anchor) != request.Headers[GameTerminalEvidenceProtocol.ContextDigestHeader]))
                return Refuse(400, $"zdarzenie {anchor.EventId} nie jest tą kotwicą");
            return null;
        }

        public IResult Note(string line, int code = 204)
        {
            Print(line);
            return Results.StatusCode(code);
        }

        public IResult Refuse(int code, string why)
        {
            Print($"odmowa {code}: {why}");
            return Results.StatusCode(code);
        }

        /// <summary>The number of palette entries (PLTE), or 0 for a PNG without a palette.</summary>
        private static int PaletteColours(byte[] png)
        {
            for (var at = 8; at + 8 <= png.Length; at += 12 + (int)BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(at)))
                if (png.AsSpan(at + 4, 4).SequenceEqual("PLTE"u8)) return (int)BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(at)) / 3;
            return 0;
        }

        /// <summary>Width and height from a PNG's first chunk, which must be IHDR.</summary>
        private static (int, int)? PngSize(byte[] png) =>
            png.Length >= 24 && png.AsSpan(0, 8).SequenceEqual((ReadOnlySpan<byte>)[137, 80, 78, 71, 13, 10, 26, 10]) && png.AsSpan(12, 4).SequenceEqual("IHDR"u8)
                ? ((int)BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(16)), (int)BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(20)))
                : null;
    }

    public sealed record Redeem(string Ticket);

    public sealed class LiveHub(Site site) : Hub
    {
        public object Ingest(JsonElement batch)
        {
            var device = site.Paired[Installation(Context)];
            var (code, receipts) = site.Ingest(device, Encoding.UTF8.GetBytes(batch.GetRawText()), "na żywo");
            return new { statusCode = code, events = receipts };
        }

        public bool UpdateSessionLiveness(GameSessionLeaseUpdate update)
        {
            var valid = GameSessionLiveness.IsProcessSession(update.SessionId);
            site.Print($"żywotność {Installation(Context)}: sesja {update.SessionId}, proces {update.ProcessObservedAt:O}{(valid ? "" : " (zła sesja)")}");
            return valid;
        }

        internal static Guid Installation(HubCallerContext context) =>
            Guid.Parse(context.GetHttpContext()!.Request.Headers["X-RalveFen-Installation"].ToString());
    }

    public sealed class StatusHub(Site site) : Hub
    {
        public override async Task OnConnectedAsync()
        {
            var id = LiveHub.Installation(Context);
            await Groups.AddToGroupAsync(Context.ConnectionId, id.ToString("D"));
            site.StatusConnections.AddOrUpdate(id, 1, (_, count) => count + 1);
            site.Print($"kanał stanu: {id} połączony");
        }

        public override Task OnDisconnectedAsync(Exception? exception)
        {
            site.StatusConnections.AddOrUpdate(LiveHub.Installation(Context), 0, (_, count) => count - 1);
            return Task.CompletedTask;
        }
    }
}
