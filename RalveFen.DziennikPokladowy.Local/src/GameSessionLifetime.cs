/*
 * Derives stable identities for a locally observed game process and builds the process-sourced
 * events recorded about it. GameSessionLifetime reads the boot id, boot time and clock-tick rate
 * once at construction on Linux. It then turns a process stamp into a GameProcessIdentity and a
 * GameObservedSession whose session id is a SHA-256 hash over installation, boot, pid and start
 * ticks. Event and RecordingGap derive event ids the same way, so equal inputs always give equal
 * ids. IGameSessionJournal is the contract for persisting a session from Start through checkpoints
 * and reads to End.
 */
using System.Security.Cryptography;
using System.Text;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using RalveFen.Core.GameRecording;
using RalveFen.DziennikPokladowy.Logs;

namespace RalveFen.DziennikPokladowy.Local;

/// <summary>
/// Boot id, pid and start ticks are kept together because a pid alone can repeat after a reboot or
/// once the process exits.
/// </summary>
public readonly record struct GameProcessIdentity(
    Guid BootId,
    int ProcessId,
    long StartTicks);

/// <summary>
/// StartedAt is computed by GameSessionLifetime.Start from the process start ticks, not from when
/// the watcher noticed the process.
/// </summary>
public sealed record GameObservedSession(
    GameLogReplayContext Context,
    GameProcessIdentity Process,
    DateTimeOffset StartedAt);

/// <summary>Systemowy dowód istnienia procesu w momencie odczytu dziennika.</summary>
public sealed record GameProcessProof(
    DateTimeOffset ObservedAt,
    long Timestamp);

/// <summary>Wynik watchera. Krawędź łapie okno, w którym proces już zginął, a plik jeszcze czeka na wejście.</summary>
public sealed record GameLogWatchNotice(
    GameObservedSession Session,
    GameLogWatchChange Change,
    GameLogJournalResult? ReadResult = null,
    GameSessionEndReason? EndReason = null,
    GameProcessProof? ProcessProof = null);

/// <summary>Zamrożone miejsce dogrywania ostatnich zapisów po zakończeniu procesu.</summary>
public readonly record struct GameLogTail(
    GameLogFileIdentity File,
    DateTimeOffset ObservedEndAt,
    long MaximumLength);

/// <summary>
/// ReadFinal has a default body returning null, so implementers need not support tail reads.
/// </summary>
public interface IGameSessionJournal
{
    GameObservedSession? GetOpenSession();

    void Start(GameObservedSession session, GameEventEnvelope started, DateTimeOffset? confirmedAt = null);

    void Resume(GameObservedSession session, DateTimeOffset confirmedAt);

    void Checkpoint(GameObservedSession session, DateTimeOffset confirmedAt);

    GameLogJournalResult Read(GameObservedSession session, CancellationToken ct);

    /// <summary>Czyta końcówkę po wejściu, ale przed zamknięciem sesji.</summary>
    GameLogJournalResult? ReadFinal(GameObservedSession session, GameLogTail tail, CancellationToken ct) => null;

    void End(GameObservedSession session, GameEventEnvelope ended, GameSessionEndReason reason);
}

[SupportedOSPlatform("linux")]
[SupportedOSPlatform("windows")]
internal sealed class GameSessionLifetime
{
    /// <summary>
    /// On Windows this is a fixed constant, not read from the system.
    /// </summary>
    private readonly Guid boot;
    private readonly DateTimeOffset bootAt;
    /// <summary>
    /// Stays zero on Windows, where Start never divides by it.
    /// </summary>
    private readonly long ticksPerSecond;

    [DllImport("libc", EntryPoint = "sysconf")]
    private static extern nint Sysconf(int name);

    internal GameSessionLifetime(string procRoot)
    {
        // The early return leaves bootAt and ticksPerSecond at their defaults, which only the
        // Linux branch of Start uses.
        if (OperatingSystem.IsWindows())
        {
            boot = new Guid("1b4542a9-15df-4678-97d7-b124d90c5a80");
            return;
        }

        var bootPath = Path.Combine(procRoot, "sys/kernel/random/boot_id");
        // An empty GUID is rejected along with unparseable text.
        if (!Guid.TryParse(File.ReadAllText(bootPath).Trim(), out boot) || boot == Guid.Empty)
            throw new IOException("Nie udało się rozpoznać bieżącego uruchomienia Linuksa.");

        var stat = Path.Combine(procRoot, "stat");
        var btime = File.ReadLines(stat)
            .FirstOrDefault(line => line.StartsWith("btime ", StringComparison.Ordinal));

        // NumberStyles.None accepts only digits, so a sign or trailing whitespace fails the parse;
        // a value later than now is rejected as an impossible boot time.
        if (btime is null
            || !long.TryParse(btime.AsSpan("btime ".Length), NumberStyles.None, CultureInfo.InvariantCulture, out var seconds)
            || seconds <= 0
            || seconds > DateTimeOffset.UtcNow.ToUnixTimeSeconds())
        {
            throw new IOException("Nie udało się rozpoznać czasu uruchomienia Linuksa.");
        }

        bootAt = DateTimeOffset.FromUnixTimeSeconds(seconds);
        // Converts process start ticks to seconds in Start, so a zero or negative result would
        // make that division meaningless, hence the throw.
        ticksPerSecond = ClockTicksPerSecond();
        if (ticksPerSecond <= 0) throw new IOException("Nie udało się odczytać jednostki czasu procesu.");
    }

    internal GameProcessIdentity Identity(GameProcessStamp process)
        => new(boot, process.Pid, process.StartTime);

    internal GameObservedSession Start(GameLogReplayContext context, GameProcessStamp process)
    {
        var identity = Identity(process);
        // Invariant formatting keeps the hashed text, and thus the session id, independent of the
        // current culture; the v1 prefix separates this input from the event and gap hash inputs.
        var input = FormattableString.Invariant(
            $"ralvefen-game-session-v1:{context.InstallationId:D}:{identity.BootId:D}:{identity.ProcessId}:{identity.StartTicks}");
        var session = Hash(input);
        // On Windows StartTime is read as a FILETIME; on Linux it is taken as clock ticks since
        // boot, e.g. 12,345 ticks at 100 per second gives bootAt plus 123.45 seconds.
        var startedAt = OperatingSystem.IsWindows()
            ? DateTimeOffset.FromFileTime(process.StartTime).ToUniversalTime()
            : bootAt.AddSeconds((double)process.StartTime / ticksPerSecond);

        // Only SessionId is replaced; the rest of the replay context is kept.
        return new GameObservedSession(context with { SessionId = session }, identity, startedAt);
    }

    internal static GameEventEnvelope Event(
        GameObservedSession session,
        GameSessionChange change,
        DateTimeOffset time,
        GameSessionEndReason? reason = null)
    {
        var context = session.Context;

        // The id depends only on session id and change, so emitting the same change twice for one
        // session yields the same event id.
        return new GameEventEnvelope(
            Hash($"ralvefen-process-event-v1:{context.SessionId}:{change}"),
            context.InstallationId,
            context.SessionId,
            time.ToUniversalTime(),
            context.Build,
            GameEventSource.LocalProcess,
            Place: null,
            Payload: new GameSessionObserved(change, EndReason: reason));
    }

    internal static GameEventEnvelope RecordingGap(
        GameLogReplayContext context,
        GameRecordingGapReason reason,
        DateTimeOffset detected,
        DateTimeOffset? lastConfirmedAt = null)
    {
        // Detection time in UTC ticks is part of the input, so gaps with the same reason at
        // different moments get distinct ids.
        var input = FormattableString.Invariant(
            $"ralvefen-recording-gap-v1:{context.SessionId}:{reason}:{detected.UtcTicks}");

        return new GameEventEnvelope(
            Hash(input),
            context.InstallationId,
            context.SessionId,
            detected.ToUniversalTime(),
            context.Build,
            GameEventSource.LocalProcess,
            Place: null,
            Payload: new GameRecordingGapObserved(
                reason,
                lastConfirmedAt?.ToUniversalTime()));
    }

    /// <summary>
    /// Lowercase hex of SHA-256 over the UTF-8 bytes, always 64 characters.
    /// </summary>
    private static string Hash(string value)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// Called from the constructor only on Linux, where the result must be positive.
    /// </summary>
    internal static long ClockTicksPerSecond()
        => Sysconf(2);
}
