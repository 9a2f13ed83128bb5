/*
 * Holds what must be known before a terminal capture may go on: the game log event, how it
 * arrived, the consent flags and the focused game window. IsFresh checks one gate against the
 * current time. Continues checks that a later gate still refers to the same window and event as
 * the armed one.
 */
using RalveFen.Core.GameRecording;

namespace RalveFen.DziennikPokladowy.Capture;

public readonly record struct CaptureGameWindow(
    ulong WindowId,
    int ProcessId,
    long StartTicks,
    DateTimeOffset FocusObservedAt);

public sealed record TerminalCaptureGate(
    GameEventEnvelope Evidence,
    bool NewFromLiveLog,
    bool RequestedByPlayer,
    bool LocalCaptureAllowed,
    CaptureGameWindow? ActiveGameWindow)
{
    /// <summary>
    /// Focus older than this fails IsFresh; focus seen 2.5 s before now is stale.
    /// </summary>
    static readonly TimeSpan FocusLifetime = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Every clause must hold. Timestamps later than now are rejected, and the event id must be
    /// exactly 64 ASCII hex characters.
    /// </summary>
    internal bool IsFresh(DateTimeOffset now) =>
        NewFromLiveLog &&
        RequestedByPlayer &&
        LocalCaptureAllowed &&
        ActiveGameWindow is { } window &&
        window.WindowId > 0 && window.ProcessId > 0 &&
        window.StartTicks > 0 &&
        window.FocusObservedAt <= now &&
        now - window.FocusObservedAt <= FocusLifetime &&
        Evidence.ObservedAt <= now &&
        now - Evidence.ObservedAt <=
            GameTerminalEvidenceProtocol.ClientVisitLifetime &&
        Evidence is
        {
            Source: GameEventSource.GameLog,
            Place.Terminal:
            {
                KeyNamespace: "game-shop", Key.Length:
                > 0 and <= 256
            },
            Build.Channel.Length: > 0,
            SessionId.Length: > 0,
            Payload: GameMarketLayoutObserved,
            EventId.Length: 64
        } &&
        Evidence.InstallationId != Guid.Empty &&
        Evidence.EventId.All(char.IsAsciiHexDigit);
    /// <summary>
    /// Starts from this gate's own freshness, then requires the same window id, process id and
    /// process start ticks as the armed gate. A restarted process that reuses the pid therefore
    /// does not continue.
    /// </summary>
    internal bool Continues(
        TerminalCaptureGate armed,
        DateTimeOffset now) =>
        IsFresh(now) &&
        ActiveGameWindow is { } current &&
        armed.ActiveGameWindow is { } anchored &&
        current.WindowId == anchored.WindowId &&
        current.ProcessId == anchored.ProcessId &&
        current.StartTicks == anchored.StartTicks &&
        Evidence.EventId == armed.Evidence.EventId &&
        Evidence.InstallationId == armed.Evidence.InstallationId &&
        GameTerminalEvidenceProtocol.AnchorDigest(Evidence) ==
            GameTerminalEvidenceProtocol.AnchorDigest(armed.Evidence);
}
