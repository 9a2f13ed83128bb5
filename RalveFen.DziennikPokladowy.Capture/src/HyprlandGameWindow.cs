/*
 * Asks the running Hyprland compositor, over its Unix control socket, which window has focus, and
 * returns a CaptureGameWindow only when that window belongs to the given game process. ReadAsync
 * builds the socket path from environment variables, sends one JSON query, parses the reply with
 * ReadResponse and checks the process with GamescopeGameFocus.Matches. Any listed failure along
 * the way, including a timeout, gives null instead of an exception.
 */
using System.Globalization;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using RalveFen.DziennikPokladowy.Local;

namespace RalveFen.DziennikPokladowy.Capture;

[SupportedOSPlatform("linux")]
internal static class HyprlandGameWindow
{
    internal static async Task<CaptureGameWindow?> ReadAsync(
        GameProcessIdentity game,
        CancellationToken ct)
    {
        var signature = Environment.GetEnvironmentVariable(
            "HYPRLAND_INSTANCE_SIGNATURE");
        // The signature may hold only ASCII letters, digits, '-' and '_', so it cannot add
        // separators or '..' segments to the socket path.
        if (string.IsNullOrWhiteSpace(signature) ||
            !signature.All(static character =>
                char.IsAsciiLetterOrDigit(character) ||
                character is '-' or '_'))
            return null;
        var runtime = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
        if (string.IsNullOrWhiteSpace(runtime)) return null;
        var path = Path.Combine(runtime, "hypr", signature, ".socket.sock");

        Socket? socket = null;
        NetworkStream? stream = null;
        using var timeout = CancellationTokenSource
            .CreateLinkedTokenSource(ct);
        // One 500 ms limit, linked to the caller's token, covers the connect, the write, both
        // reads and the process check together.
        timeout.CancelAfter(TimeSpan.FromMilliseconds(500));
        try
        {
            socket = new Socket(
                AddressFamily.Unix,
                SocketType.Stream,
                ProtocolType.Unspecified);
            await socket.ConnectAsync(
                new UnixDomainSocketEndPoint(path),
                timeout.Token);
            // The stream does not own the socket, so the finally block disposes each of them
            // itself.
            stream = new NetworkStream(
                socket,
                ownsSocket: false);
            var request = Encoding.Latin1.GetBytes("j/activewindow");
            await stream.WriteAsync(request, timeout.Token);
            var response = new byte[16384];
            var read = await stream.ReadAsync(response, timeout.Token);
            // A read that fills the whole 16384-byte buffer may be cut short, so it is rejected
            // like an empty read.
            if (read is <= 0 or >= 16384) return null;
            // The focus time is taken as soon as the reply arrives, before the process check runs.
            var observation = DateTimeOffset.UtcNow;
            if (ReadResponse(response.AsMemory()[..read]) is not { } focus)
                return null;
            if (!await Task.Run(
                    () => GamescopeGameFocus.Matches(focus.ProcessId, game),
                    timeout.Token))
                return null;
            // This second read must return 0, meaning the compositor closed the stream, which
            // shows the first read held the complete reply; any further bytes give null.
            var confirmation = await stream.ReadAsync(response, timeout.Token);
            return confirmation == 0
                ? new CaptureGameWindow(
                    focus.Window,
                    focus.ProcessId,
                    game.StartTicks,
                    observation)
                : null;
        }
        catch (Exception exception) when (exception is SocketException
            or InvalidOperationException or ObjectDisposedException
            or OperationCanceledException or IOException
            or JsonException or ArgumentOutOfRangeException)
        {
            return null;
        }
        finally
        {
            stream?.Dispose();
            socket?.Dispose();
        }
    }

    /// <summary>
    /// Accepts only a native Wayland window (xwayland false) with a positive int pid and an address
    /// of '0x' plus 1 to 16 hex digits that is not zero. For example, "0x5612ab" gives window
    /// 0x5612AB. Malformed JSON throws JsonException, which ReadAsync catches.
    /// </summary>
    internal static (ulong Window, int ProcessId)? ReadResponse(
        ReadOnlyMemory<byte> response)
    {
        using var document = JsonDocument.Parse(response);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("xwayland", out var xwayland) ||
            xwayland.ValueKind != JsonValueKind.False ||
            !root.TryGetProperty("pid", out var pidValue) ||
            pidValue.ValueKind != JsonValueKind.Number ||
            !pidValue.TryGetInt32(out var pid) || pid <= 0 ||
            !root.TryGetProperty("address", out var addressValue) ||
            addressValue.ValueKind != JsonValueKind.String)
            return null;
        var address = addressValue.GetString();
        return address is
            { Length: >= 3 and <= 18 } &&
            address.StartsWith("0x", StringComparison.Ordinal) &&
            ulong.TryParse(
                address.AsSpan(2),
                NumberStyles.AllowHexSpecifier,
                CultureInfo.InvariantCulture,
                out var window) &&
            window != 0
                ? (window, pid)
                : null;
    }
}
