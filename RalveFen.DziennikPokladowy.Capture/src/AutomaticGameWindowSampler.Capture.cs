using System.Globalization;
using System.Security.Cryptography;
using RalveFen.DziennikPokladowy.Local;

namespace RalveFen.DziennikPokladowy.Capture;

public sealed partial class AutomaticGameWindowSampler
{
    /// <summary>
    /// Samples the game's focused window through the helper ("SAMPLEPNG/1 length width height"
    /// and the PNG, with at most 2^uploadColorBits colours, 8 when not given). The frame counts
    /// only when the PNG has the size its header gives and the same window still holds the focus
    /// afterwards; otherwise its bytes are cleared and null is returned.
    /// </summary>
    public async Task<byte[]?> SampleAsync(
        GameProcessIdentity process,
        CancellationToken token,
        int? uploadColorBits = null)
    {
        if (!await CheckFocusAsync(process, null, token) || previous is not { } focused)
            return null;
        var answer = await TerminalWindowCapture.RunHelperAsync(
            path,
            [NativeX11 ? TerminalWindowCapture.X11Argument : TerminalWindowCapture.HyprlandArgument, "sample",
                focused.WindowId.ToString("x", CultureInfo.InvariantCulture),
                (uploadColorBits ?? 8).ToString(CultureInfo.InvariantCulture)],
            header => ParseHeader(header)?.Length,
            token);
        if (answer is not { } sample)
            return null;
        if (ParseHeader(sample.Header) is not { } shape
            || !TerminalWindowCapture.MatchesPng(sample.Body, shape.Width, shape.Height)
            || !await CheckFocusAsync(process, focused.WindowId, token))
        {
            CryptographicOperations.ZeroMemory(sample.Body);
            return null;
        }
        SampledAt = DateTimeOffset.UtcNow;
        return sample.Body;
    }

    /// <summary>
    /// True when a window of the game holds the focus (the given one, when a window id is
    /// passed); that window is then remembered. FocusUnavailable tells that focus cannot be read
    /// at all: no supported session, or no X11 helper beside the recorder.
    /// </summary>
    private async Task<bool> CheckFocusAsync(
        GameProcessIdentity process,
        ulong? windowId,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        FocusUnavailable = !HasSupportedSession || (NativeX11 && !File.Exists(path));
        if (FocusUnavailable
            || await ReadWindowAsync(process, token) is not { } window
            || (windowId is not null && window.WindowId != windowId))
            return false;
        previous = (process, window.WindowId);
        return true;
    }
}
