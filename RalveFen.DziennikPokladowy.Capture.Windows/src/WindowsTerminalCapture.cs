using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using RalveFen.DziennikPokladowy.Local;
using SharpGen.Runtime;

namespace RalveFen.DziennikPokladowy.Capture.Windows;

/// <summary>
/// The Windows side of terminal capture: the visit loop of WindowManager with frames of the game's
/// window taken by Windows Graphics Capture and encoded by TerminalPng.
/// </summary>
[SupportedOSPlatform("windows10.0.19045.0")]
public static partial class WindowsTerminalCapture
{
    [LibraryImport("user32.dll")]
    private static partial nint GetForegroundWindow();

    [LibraryImport("user32.dll")]
    private static partial uint GetWindowThreadProcessId(nint window, out uint processId);

    public static TerminalVisitObserver CreateObserver(
        string log,
        string database,
        GameRememberedDevice device,
        Func<bool> enabled,
        Action<string> publishStatus) =>
        new(log, database, (visit, visitState, ct) =>
        {
            // The game's window is the foreground window its process owns, as last seen focused.
            nint window = 0;
            Task<TerminalFocusState> ReadFocus(CancellationToken _)
            {
                var foreground = GetForegroundWindow();
                var owned = foreground != 0
                    && GetWindowThreadProcessId(foreground, out var owner) != 0
                    && owner == (uint)visit.Process.ProcessId;
                if (owned) window = foreground;
                return Task.FromResult(owned ? TerminalFocusState.Focused : TerminalFocusState.Unfocused);
            }
            async Task<(TerminalSampleResult, byte[]?, DateTimeOffset)> Sample(int bits, CancellationToken token)
            {
                var captured = window;
                try
                {
                    // The frame is dropped as soon as another window comes to the foreground.
                    return await WgcFrame.CaptureAsync(captured, bits, () => GetForegroundWindow() == captured, token)
                        is { } frame
                        ? (TerminalSampleResult.Captured, frame.Png, frame.Moment)
                        : (TerminalSampleResult.Retry, null, default);
                }
                // A window closed or moved during capture fails this frame only (CreateForWindow
                // answers E_INVALIDARG for a closed window, which surfaces as ArgumentException).
                catch (Exception exception) when (exception is COMException or SharpGenException or ArgumentException)
                {
                    return (TerminalSampleResult.Retry, null, default);
                }
            }
            return WindowManager.CaptureVisitAsync(device, visit, visitState, enabled, ReadFocus, Sample, publishStatus, ct);
        }, publishStatus);
}
