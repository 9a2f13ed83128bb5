using System.Runtime.Versioning;
using System.Security.Cryptography;
using RalveFen.Core.GameRecording;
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

/// <summary>
/// One terminal visit's capture, shared by Linux (AutomaticGameWindowSampler) and Windows (Windows
/// Graphics Capture): read the site's policy, start, sample a frame each interval while the game's
/// window keeps the focus, publish each frame, complete, and return the number of frames sent.
/// </summary>
[SupportedOSPlatform("linux")]
[SupportedOSPlatform("windows10.0.19045.0")]
public static class WindowManager {
  /// <summary>
  /// A TerminalVisitObserver whose capture samples the game's window on this Linux session
  /// through AutomaticGameWindowSampler and the helper in helperDirectory (the recorder's own
  /// folder when null). Meant for sessions where AutomaticGameWindowSampler.HasSupportedSession.
  /// </summary>
  [SupportedOSPlatform("linux")]
  public static TerminalVisitObserver CreateLinuxObserver(
    string log,
    string database,
    GameRememberedDevice device,
    Func<bool> enabled,
    Action<string> publishStatus,
    string? helperDirectory = null) {
    var sampler = new AutomaticGameWindowSampler(helperDirectory);
    return new TerminalVisitObserver(
      log,
      database,
      (visit, visitState, ct) => {
        sampler.Reset();
        return CaptureVisitAsync(
          device,
          visit,
          visitState,
          enabled,
          async token => await sampler.HasFocusedWindowAsync(visit.Process, token)
            ? TerminalFocusState.Focused
            : sampler.FocusUnavailable ? TerminalFocusState.Ended : TerminalFocusState.Unfocused,
          async (bits, token) => await sampler.SampleAsync(visit.Process, token, bits) is { } png
            ? (TerminalSampleResult.Captured, png, sampler.SampledAt ?? DateTimeOffset.UtcNow)
            : (sampler.FocusUnavailable ? TerminalSampleResult.Stop : TerminalSampleResult.Retry, null, default),
          publishStatus,
          ct);
      },
      publishStatus);
  }

  /// <summary>
  /// A refusal (sending paused, or the site refusing the policy or the start) sends nothing; its
  /// status stands until the visit ends. Frames are taken at most ceil(duration / interval) times
  /// within the policy's duration; a frame is taken only while the visit is current and the game's
  /// window has the focus, and each is published while both still hold. Queued, duplicate and
  /// not-captured (dropped at sending) frames go on; any other answer ends the capture. A started
  /// capture is completed unless the recorder is stopping.
  /// </summary>
  internal static async Task<int> CaptureVisitAsync(
    GameRememberedDevice device,
    GameLiveTerminalEvidence visit,
    Func<GameAutomaticTerminalVisitState> visitState,
    Func<bool> syncEnabled,
    Func<CancellationToken, Task<TerminalFocusState>> readFocus,
    Func<int, CancellationToken, Task<(TerminalSampleResult Result, byte[]? Png, DateTimeOffset CapturedAt)>> sample,
    Action<string> publishStatus,
    CancellationToken ct) {
    var anchor = visit.Event;
    if (!syncEnabled())
      return await RefusedAsync(GameTerminalCaptureResult.Paused);
    var (refused, policy) = await device.ReadTerminalCapturePolicyAsync(anchor.InstallationId, ct);
    // The client hands on only a policy that IsValid.
    if (refused is not null || policy is null)
      return await RefusedAsync(refused);
    if (await device.StartTerminalCaptureAsync(anchor, ct) is { } declined)
      return await RefusedAsync(declined);
    var sent = 0;
    var interval = TimeSpan.FromSeconds(policy.IntervalSeconds);
    var until = DateTimeOffset.UtcNow.AddSeconds(policy.DurationSeconds);
    var frames = (policy.DurationSeconds + policy.IntervalSeconds - 1) / policy.IntervalSeconds;
    try {
      for (var taken = 0; taken < frames && DateTimeOffset.UtcNow < until; ) {
        var state = visitState();
        if (state == GameAutomaticTerminalVisitState.Ended)
          break;
        var focus = state == GameAutomaticTerminalVisitState.Current
          ? await readFocus(ct)
          : TerminalFocusState.Unfocused;
        if (focus == TerminalFocusState.Ended)
          break;
        if (focus == TerminalFocusState.Focused) {
          var (result, png, capturedAt) = await sample(policy.QualityBits, ct);
          if (result == TerminalSampleResult.Stop)
            break;
          if (result == TerminalSampleResult.Captured && png is not null) {
            taken++;
            GameTerminalCaptureResult published;
            try {
              published = await device.PublishTerminalCaptureAsync(
                anchor,
                capturedAt,
                png,
                async token => visitState() == GameAutomaticTerminalVisitState.Current
                  && await readFocus(token) == TerminalFocusState.Focused,
                ct,
                syncEnabled,
                captureId: Guid.NewGuid(),
                anchorAlreadySent: sent > 0,
                pausableVisit: policy.SupportsPausableVisits);
            } finally {
              CryptographicOperations.ZeroMemory(png);
            }
            if (published == GameTerminalCaptureResult.Queued)
              publishStatus($"Przesłano kadry terminala · {++sent}");
            else if (published is not (GameTerminalCaptureResult.Duplicate or GameTerminalCaptureResult.NotCaptured)) {
              publishStatus(Refusal(published));
              break;
            }
          }
        }
        if (taken < frames)
          await Task.Delay(interval, ct);
      }
    } finally {
      // A cancelled recorder leaves the visit for the site to expire.
      if (!ct.IsCancellationRequested)
        await device.CompleteTerminalCaptureAsync(anchor, ct);
    }
    return sent;

    // The refusal stays the status while the visit lasts; the observer then reports its end.
    async Task<int> RefusedAsync(GameTerminalCaptureResult? result) {
      publishStatus(Refusal(result));
      while (visitState() != GameAutomaticTerminalVisitState.Ended)
        await Task.Delay(TimeSpan.FromSeconds(1), ct);
      return 0;
    }
  }

  static string Refusal(GameTerminalCaptureResult? result) => result switch {
    GameTerminalCaptureResult.ConsentRequired => "Przechwytywanie terminala niedozwolone · brak zgody na stronie",
    GameTerminalCaptureResult.Paused => "Wysyłanie wstrzymane · terminal nie jest przechwytywany",
    GameTerminalCaptureResult.DeviceUnavailable => "Urządzenie niepołączone · terminal nie jest przechwytywany",
    GameTerminalCaptureResult.QueueFull => "Kolejka kadrów terminala pełna",
    _ => "Strona nie przyjmuje kadrów terminala"
  };
}
