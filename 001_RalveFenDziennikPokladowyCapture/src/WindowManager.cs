using RalveFen.DziennikPokladowy.Local;

namespace RalveFen.DziennikPokladowy.Capture;

public interface IGameWindowSampler {
  bool FocusUnavailable { get; }
  ulong? SampledWindow { get; }
  DateTimeOffset? SampledAt { get; }

  Task<byte[]?> SampleAsync(
    GameProcessIdentity process,
    CancellationToken token,
    int? uploadColorBits = null);

  Task<bool> HasFocusedWindowAsync(
    GameProcessIdentity process,
    CancellationToken token);

  Task<bool> IsFocusedAsync(
    GameProcessIdentity process,
    CancellationToken token);

  /// <summary>
  /// The window id here is a ulong, wider than the uint ids that ReadX11WindowId parses.
  /// </summary>
  Task<bool> IsSameFocusedWindowAsync(
    GameProcessIdentity process,
    ulong windowId,
    CancellationToken token);
}
internal enum TerminalFocusState {
  Focused,
  Unfocused,
  Ended
}

internal enum TerminalSampleResult {
  Captured,
  Retry,
  Stop
}
