using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using RalveFen.DziennikPokladowy.Local;

namespace RalveFen.DziennikPokladowy.Capture;

public sealed partial class TerminalWindowCapture {
  /// <summary>
  /// One helper run, from start to exit, must finish within this budget.
  /// </summary>
  private static readonly TimeSpan HelperBudget = TimeSpan.FromSeconds(5);

  /// <summary>
  /// Asks the X11 helper which window holds the input focus. Only a window that belongs to the
  /// game's process answers "WINDOW/1 id"; the focus time is taken when the answer arrives.
  /// </summary>
  internal async Task<CaptureGameWindow?> ReadX11GameWindowAsync(
    GameProcessIdentity process,
    CancellationToken ct) {
    var answer = await RunHelperAsync(
      helperPath,
      [X11Argument, "focus", process.ProcessId.ToString(CultureInfo.InvariantCulture)],
      header => ReadX11WindowId(header) is null ? null : 0,
      ct);
    return answer is { } focus && ReadX11WindowId(focus.Header) is { } window
      ? new CaptureGameWindow(window, process.ProcessId, process.StartTicks, DateTimeOffset.UtcNow)
      : null;
  }

  /// <summary>
  /// Has the helper cut the crop out of the game's window (the portal picks its own window, so it
  /// gets id 0) and answer "PNG/1 length" with the PNG. The PNG must have the crop's size and the
  /// gate must still continue afterwards, or the bytes are cleared and null is returned.
  /// </summary>
  private async Task<CapturedTerminalCrop?> CaptureAsync(
    TerminalCaptureGate gate,
    TerminalCaptureCrop crop,
    Func<CancellationToken, ValueTask<TerminalCaptureGate?>> readCurrentGate,
    string mode,
    TimeProvider time,
    CancellationToken ct) {
    ct.ThrowIfCancellationRequested();
    if (!crop.IsValid || !gate.IsFresh(time.GetUtcNow()))
      return null;
    ulong window = mode == PortalArgument ? 0 : gate.ActiveGameWindow!.Value.WindowId;
    var answer = await RunHelperAsync(
      helperPath,
      [mode, "crop", window.ToString("x", CultureInfo.InvariantCulture),
        .. new[] { crop.FrameWidth, crop.FrameHeight, crop.X, crop.Y, crop.Width, crop.Height }
          .Select(value => value.ToString(CultureInfo.InvariantCulture))],
      header => header.Split(' ') is ["PNG/1", var text]
        && TryReadNumber(text, out int length)
        && length is >= 33 and <= MaximumPng
          ? length
          : null,
      ct);
    if (answer is not { Body: var png })
      return null;
    TerminalCaptureGate? current = await readCurrentGate(ct).AsTask().WaitAsync(ct);
    if (!MatchesPng(png, crop.Width, crop.Height)
        || current is null
        || !current.Continues(gate, time.GetUtcNow())) {
      CryptographicOperations.ZeroMemory(png);
      return null;
    }
    return new CapturedTerminalCrop(png, crop.Width, crop.Height);
  }

  /// <summary>
  /// Runs the helper, reads its header line, then exactly the number of bytes bodyLength gives for
  /// that header (null rejects it). Extra output, a non-zero exit, a missing helper or the budget
  /// running out give null; the caller's cancellation propagates. The helper is killed with its
  /// children whenever it is still running at the end.
  /// </summary>
  internal static async Task<(string Header, byte[] Body)?> RunHelperAsync(
    string path,
    IEnumerable<string> arguments,
    Func<string, int?> bodyLength,
    CancellationToken ct) {
    var start = new ProcessStartInfo(path) {
      RedirectStandardOutput = true,
      UseShellExecute = false
    };
    foreach (string argument in arguments)
      start.ArgumentList.Add(argument);
    Process? process;
    try {
      process = Process.Start(start);
    } catch (Win32Exception) {
      return null;
    }
    if (process is null)
      return null;
    using (process)
    using (var budget = CancellationTokenSource.CreateLinkedTokenSource(ct)) {
      budget.CancelAfter(HelperBudget);
      byte[]? body = null;
      try {
        Stream output = process.StandardOutput.BaseStream;
        string? header = await ReadHeaderAsync(output, budget.Token);
        if (header is null || bodyLength(header) is not { } length)
          return null;
        body = new byte[length];
        await output.ReadExactlyAsync(body, budget.Token);
        if (await output.ReadAsync(new byte[1], budget.Token) != 0)
          return null;
        await process.WaitForExitAsync(budget.Token);
        if (process.ExitCode != 0)
          return null;
        var answer = (header, body);
        body = null;
        return answer;
      } catch (Exception exception) when (exception is IOException
        || (exception is OperationCanceledException && !ct.IsCancellationRequested)) {
        return null;
      } finally {
        if (body is not null)
          CryptographicOperations.ZeroMemory(body);
        try {
          if (!process.HasExited)
            process.Kill(entireProcessTree: true);
        } catch (InvalidOperationException) {
        }
      }
    }
  }
}
