using System.Buffers.Binary;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using RalveFen.Core.GameRecording;
using RalveFen.DziennikPokladowy.Local;

namespace RalveFen.DziennikPokladowy.Capture;

[SupportedOSPlatform("linux")]
public sealed partial class TerminalWindowCapture {
  /// <summary>
  /// Size cap for a PNG: 512 * 1024 = 524,288 bytes.
  /// </summary>
  private const int MaximumPng = 512 * 1024;
  private const string PortalArgument = "--portal-once";

  internal const string HyprlandArgument = "--hyprland-once";
  internal const string X11Argument = "--x11-once";
  /// <summary>
  /// The fixed 8-byte PNG file signature, which MatchesPng checks first.
  /// </summary>
  private static readonly byte[] PngSignature =
    [137, 80, 78, 71, 13, 10, 26, 10];

  private string helperPath;

  public TerminalWindowCapture(string helperPath) =>
    this.helperPath = helperPath;

  /// <summary>
  /// Picks the helper using the same X11 test that chooses the capture mode.
  /// </summary>
  public static string ActiveHelperName => NativeX11
    ? "ralvefen-terminal-capture-x11"
    : "ralvefen-terminal-capture";

  private static bool NativeX11 =>
    IsNativeX11Session(
      Environment.GetEnvironmentVariable("XDG_SESSION_TYPE"),
      Environment.GetEnvironmentVariable("DISPLAY"),
      Environment.GetEnvironmentVariable("WAYLAND_DISPLAY"));

  public Task<CapturedTerminalCrop>
    CaptureAsync(
      TerminalCaptureGate gate,
      TerminalCaptureCrop crop,
      Func<CancellationToken, ValueTask<TerminalCaptureGate?>>
        readCurrentGate,
      CancellationToken ct = default) =>
    CaptureAsync(
      gate,
      crop,
      readCurrentGate,
      PortalArgument,
      TimeProvider.System,
      ct);

  public Task<GameTerminalCaptureResult>
    CaptureAndSendAsync(
      GameRememberedDevice device,
      TerminalCaptureGate gate,
      TerminalCaptureCrop crop,
      Func<CancellationToken, ValueTask<TerminalCaptureGate?>>
        readCurrentGate,
      CancellationToken ct = default) =>
    CaptureAndSendAsync(
      device,
      gate,
      crop,
      readCurrentGate,
      PortalArgument,
      ct);


  public async Task<GameTerminalCaptureResult>
    CaptureActiveTerminalAsync(
      GameRememberedDevice device,
      string logPath,
      string journalPath,
      TerminalCaptureCrop crop,
      CancellationToken ct = default) {
    ct.ThrowIfCancellationRequested();
    var synchronization =
      new GameSynchronizationPause(journalPath);
    if (!synchronization.IsEnabled())
      return GameTerminalCaptureResult.Paused;
    bool x11 = NativeX11;
    // Builds the first gate and later serves as the readCurrentGate re-check.
    async ValueTask<TerminalCaptureGate?> Read(
      CancellationToken token) {
      GameLiveTerminalEvidence? live =
        GameLogJournal.ReadLiveTerminalEvidence(
          logPath,
          journalPath);
      if (live is null)
        return null;
      CaptureGameWindow? window = x11
        ? await ReadX11GameWindowAsync(live.Process, token)
        : await HyprlandGameWindow.ReadAsync(
          live.Process,
          token);
      if (window is null)
        return null;
      GameLiveTerminalEvidence?
        current = GameLogJournal.ReadLiveTerminalEvidence(
          logPath,
          journalPath);
      // The log is read again after the window lookup is awaited. If the process, event id or
      // anchor digest changed meanwhile, the window may belong to another session.
      if (current is null
          || current.Process != live.Process
          || current.Event.EventId != live.Event.EventId
          || GameTerminalEvidenceProtocol.AnchorDigest(
            current.Event)
            != GameTerminalEvidenceProtocol.AnchorDigest(
              live.Event))
        return null;
      return new TerminalCaptureGate(
        live.Event,
        NewFromLiveLog: true,
        RequestedByPlayer: true,
        LocalCaptureAllowed: true,
        window);
    }
    if (!crop.IsValid)
      return GameTerminalCaptureResult.NotCaptured;
    TerminalCaptureGate? gate = await Read(ct);
    if (gate is null)
      return GameTerminalCaptureResult.NotCaptured;
    // The sync check is passed as a delegate so it is checked again before consent and during
    // publishing.
    return await CaptureAndSendAsync(
      device,
      gate,
      crop,
      Read,
      x11 ? X11Argument : HyprlandArgument,
      ct,
      synchronization.IsEnabled);
  }

  /// <summary>
  /// Accepts only a local DISPLAY such as ":0" or ":1.0", whose parts are decimal values that fit a
  /// ushort. "host:0" fails because the first character must be ':'. Any WAYLAND_DISPLAY rules out
  /// native X11.
  /// </summary>
  internal static bool IsNativeX11Session(
    string? sessionType,
    string? display,
    string? waylandDisplay) =>
    sessionType == "x11"
    && string.IsNullOrEmpty(waylandDisplay)
    && display is { Length: >= 2 and <= 14 } shown
    && shown[0] == ':'
    && shown[1..].Split('.') is { Length: <= 2 } parts
    && parts.All(part => part.Length > 0
      && part.All(char.IsAsciiDigit)
      && ushort.TryParse(
        part,
        System.Globalization.NumberStyles.None,
        System.Globalization.CultureInfo.InvariantCulture,
        out _));

  /// <summary>
  /// The header must be exactly "WINDOW/1" plus 1 to 8 hex digits. For example, "WINDOW/1 3a00007"
  /// gives 0x3a00007. Zero and any other shape give null.
  /// </summary>
  internal static uint? ReadX11WindowId(string? header) {
    string[]? fields = header?.Split(' ');
    return fields is [
      "WINDOW/1",
      { Length: >= 1 and <= 8 } hex
    ]
    && uint.TryParse(
      hex,
      System.Globalization.NumberStyles.AllowHexSpecifier,
      System.Globalization.CultureInfo.InvariantCulture,
      out uint window)
    && window != 0
      ? window
      : null;
  }

  private async Task<GameTerminalCaptureResult>
    CaptureAndSendAsync(
      GameRememberedDevice device,
      TerminalCaptureGate gate,
      TerminalCaptureCrop crop,
      Func<CancellationToken, ValueTask<TerminalCaptureGate?>>
        readCurrentGate,
      string mode,
      CancellationToken ct,
      Func<bool>? syncEnabled = null) {
    ct.ThrowIfCancellationRequested();
    if (!crop.IsValid || !gate.IsFresh(DateTimeOffset.UtcNow))
      return GameTerminalCaptureResult.NotCaptured;
    // A null delegate, as in the public overloads, skips this check. Only an explicit false
    // returns Paused.
    if (syncEnabled?.Invoke() == false)
      return GameTerminalCaptureResult.Paused;
    GameTerminalCaptureResult? consent =
      await device.CheckTerminalCaptureConsentAsync(
        gate.Evidence.InstallationId,
        ct);
    // A non-null consent result ends the capture as is. Null means go ahead.
    if (consent is not null)
      return consent.Value;
    // Bounds the session re-check to 2 seconds. A timeout counts as NotCaptured, but cancellation by
    // the caller still propagates.
    using (var preflight = CancellationTokenSource
      .CreateLinkedTokenSource(ct)) {
      preflight.CancelAfter(TimeSpan.FromSeconds(2));
      try {
        if (!await Continues(preflight.Token))
          return GameTerminalCaptureResult.NotCaptured;
      } catch (OperationCanceledException)
        when (!ct.IsCancellationRequested) {
        return GameTerminalCaptureResult.NotCaptured;
      }
    }
    CapturedTerminalCrop? capture = await CaptureAsync(
      gate,
      crop,
      readCurrentGate,
      mode,
      TimeProvider.System,
      ct);
    if (capture is null)
      return GameTerminalCaptureResult.NotCaptured;
    try {
      return await device.PublishTerminalCaptureAsync(
        gate.Evidence,
        DateTimeOffset.UtcNow,
        capture.Png,
        Continues,
        ct,
        syncEnabled);
    } finally {
      // Clears the image even when publishing throws.
      CryptographicOperations.ZeroMemory(capture.Png);
    }
    // WaitAsync bounds the wait by the token even if the reader ignores it.
    async ValueTask<bool> Continues(
      CancellationToken token) {
      TerminalCaptureGate? fresh =
        await readCurrentGate(token).AsTask()
          .WaitAsync(token);
      return fresh is not null
        && fresh.Continues(gate, DateTimeOffset.UtcNow);
    }
  }
  /// <summary>
  /// Expects at least 24 bytes. IHDR must come first with length 13, and width and height are
  /// big-endian at offsets 16 and 20.
  /// </summary>
  internal static bool MatchesPng(
    byte[] bytes,
    int width,
    int height) => bytes.AsSpan(0, 8)
      .SequenceEqual(PngSignature)
    && BinaryPrimitives.ReadUInt32BigEndian(
      bytes.AsSpan(8, 4)) == 13
    && "IHDR"u8.SequenceEqual(bytes.AsSpan(12, 4))
    && BinaryPrimitives.ReadUInt32BigEndian(
      bytes.AsSpan(16, 4)) == width
    && BinaryPrimitives.ReadUInt32BigEndian(
      bytes.AsSpan(20, 4)) == height;
  /// <summary>
  /// NumberStyles.None accepts digits only, with no sign or whitespace.
  /// </summary>
  private static bool TryReadNumber(
    string value,
    out int number) => int.TryParse(
      value,
      System.Globalization.NumberStyles.None,
      System.Globalization.CultureInfo.InvariantCulture,
      out number);

  /// <summary>
  /// Reads one byte at a time so that nothing past the newline is consumed. Returns null on end of
  /// stream, a non-printable byte, or no newline within 64 bytes.
  /// </summary>
  internal static async Task<string?> ReadHeaderAsync(
    Stream stream,
    CancellationToken ct) {
    byte[] line = new byte[64];
    int index = 0;
    while (index < line.Length) {
      if (await stream.ReadAsync(
        line.AsMemory(index, 1),
        ct) != 1)
        return null;
      if (line[index] == '\n')
        return System.Text.Encoding.ASCII.GetString(
          line,
          0,
          index);
      if (line[index] is < 32 or > 126)
        return null;
      index++;
    }
    return null;
  }
}
