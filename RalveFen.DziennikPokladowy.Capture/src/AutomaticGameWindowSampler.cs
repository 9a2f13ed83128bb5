namespace RalveFen.DziennikPokladowy.Capture;

using System.Globalization;
using System.Runtime.Versioning;
using RalveFen.DziennikPokladowy.Local;
[SupportedOSPlatform("linux")]
public sealed partial class AutomaticGameWindowSampler : IGameWindowSampler
{
    private readonly string path;
    /// <summary>
    /// Pairs the window id with its process identity, so a window remembered for one process is
    /// never used for another.
    /// </summary>
    private (GameProcessIdentity Process, ulong WindowId)? previous;
    private readonly LinuxGameProcess processes;

    public AutomaticGameWindowSampler(string? helperDirectory = null)
    {
        path = Path.Combine(
            helperDirectory ?? AppContext.BaseDirectory,
            TerminalWindowCapture.ActiveHelperName);
        processes = new("/proc");
    }

    /// <summary>
    /// Supported when the session is native X11 or the Hyprland signature variable is non-empty.
    /// </summary>
    public static bool HasSupportedSession => NativeX11 || !string.IsNullOrEmpty(
        Environment.GetEnvironmentVariable("HYPRLAND_INSTANCE_SIGNATURE"));

    public bool FocusUnavailable { get; private set; }
    public DateTimeOffset? SampledAt { get; private set; }
    public ulong? SampledWindow => previous?.WindowId;
    public Task<bool> HasFocusedWindowAsync(
        GameProcessIdentity process, CancellationToken token) =>
        CheckFocusAsync(process, null, token);
    public async Task<bool> IsFocusedAsync(
        GameProcessIdentity process, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Returns false when no window is remembered or the process differs, instead of searching
        // again.
        if (previous is not { } expected || expected.Process != process)
            return false;

        return await IsSameFocusedWindowAsync(
            process, expected.WindowId, token);
    }

    public Task<bool> IsSameFocusedWindowAsync(
        GameProcessIdentity process, ulong windowId,
        CancellationToken token) =>
        CheckFocusAsync(process, windowId, token);

    private static bool NativeX11 =>
        TerminalWindowCapture.IsNativeX11Session(
            Environment.GetEnvironmentVariable("XDG_SESSION_TYPE"),
            Environment.GetEnvironmentVariable("DISPLAY"),
            Environment.GetEnvironmentVariable("WAYLAND_DISPLAY"));

    /// <summary>
    /// Yields null unless the boot id equals the one recorded for the process and the pid still
    /// carries the recorded start ticks, so a reused pid after a reboot or restart never matches.
    /// The boot id is read on every call, and a read failure is not caught here.
    /// </summary>
    private async Task<CaptureGameWindow?> ReadWindowAsync(
        GameProcessIdentity process, CancellationToken token) =>
        Guid.TryParse(File.ReadAllText(
            "/proc/sys/kernel/random/boot_id").Trim(), out var boot)
        && boot == process.BootId
        && processes.Matches(new GameProcessStamp(
            process.ProcessId, process.StartTicks))
            ? NativeX11
                ? await new TerminalWindowCapture(path)
                    .ReadX11GameWindowAsync(process, token)
                : await HyprlandGameWindow.ReadAsync(process, token)
            : null;

    /// <summary>
    /// Accepts only "SAMPLEPNG/1 length width height". For example, "SAMPLEPNG/1 5000 800 600"
    /// gives (5000, 800, 600). Null, a wrong part count or any out-of-range value gives null.
    /// NumberStyles.None rejects signs and padding, so "+5" fails. The upper length bound is 7 ×
    /// 1024 × 1024 bytes.
    /// </summary>
    internal static (int Length, int Width, int Height)? ParseHeader(
        string? header)
    {
        var parts = header?.Split(' ');
        return parts is { Length: 4 }
            && parts[0] == "SAMPLEPNG/1"
            && int.TryParse(parts[1],
                NumberStyles.None, CultureInfo.InvariantCulture, out int length)
            && length is >= 33 and <= 7_340_032
            && int.TryParse(parts[2],
                NumberStyles.None, CultureInfo.InvariantCulture, out int width)
            && width is >= 1 and <= 1920
            && int.TryParse(parts[3],
                NumberStyles.None, CultureInfo.InvariantCulture, out int height)
            && height is >= 1 and <= 1080
                ? (length, width, height)
                : null;
    }

    public void Reset() => previous = null;
}
