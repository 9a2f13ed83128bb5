/*
 * Runs a polling loop that waits for the game process tied to the log's directory, opens a journal
 * session when the process appears (or first resumes an open session left by an earlier run), and
 * hands control to the log reader while the process stays the same. It then closes the session
 * with an end reason. A process is identified by its process id plus start ticks, and the session
 * lifetime's recorded identity and the directory lookup must both agree. Every journal write goes
 * through the retry wrapper, and onSaved is called only after the write returns. Cancelling ct
 * ends the loop without an exception.
 */
using System.Runtime.Versioning;
using RalveFen.Core.GameRecording;
using RalveFen.DziennikPokladowy.Logs;

namespace RalveFen.DziennikPokladowy.Local;

[SupportedOSPlatform("linux")]
[SupportedOSPlatform("windows")]
public static partial class GameLogWatcher
{
    /// <summary>
    /// Public entry point that delegates with a new GameJournalWriteRetry built from null, no idle
    /// exit and no recordSince.
    /// </summary>
    public static Task WatchLifecycleAsync(
        string logPath,
        GameLogReplayContext context,
        IGameSessionJournal journal,
        Action<GameLogWatchNotice> onSaved,
        CancellationToken ct = default)
    {
        return WatchLifecycleAsync(
            logPath,
            context,
            journal,
            onSaved,
            ct,
            new GameJournalWriteRetry(null));
    }

    internal static Task WatchLifecycleAsync(
        string logPath,
        GameLogReplayContext context,
        IGameSessionJournal journal,
        Action<GameLogWatchNotice> onSaved,
        CancellationToken ct,
        GameJournalWriteRetry storage,
        Func<bool>? leaveIdle = null,
        DateTimeOffset? recordSince = null)
    {
        // Supplies default options: the "/proc" root, intervals of 2 seconds and 150 milliseconds,
        // and three fields left null.
        return WatchLifecycleAsync(
            logPath,
            context,
            journal,
            onSaved,
            new LogWatchOptions(
                "/proc",
                TimeSpan.FromSeconds(2),
                TimeSpan.FromMilliseconds(150),
                null,
                null,
                null),
            ct,
            storage,
            leaveIdle,
            recordSince);
    }

    internal static async Task WatchLifecycleAsync(
        string logPath,
        GameLogReplayContext context,
        IGameSessionJournal journal,
        Action<GameLogWatchNotice> onSaved,
        LogWatchOptions options,
        CancellationToken ct,
        GameJournalWriteRetry? storage = null,
        Func<bool>? leaveIdle = null,
        DateTimeOffset? recordSince = null)
    {
        // Both checks run before any journal access, so a bad context fails at once instead of on
        // the first write.
        if (context.InstallationId == Guid.Empty ||
            string.IsNullOrWhiteSpace(context.Build?.Channel))
            throw new ArgumentException("Wymagany jest identyfikator instalacji i wersja gry.", nameof(context));

        var source = GameLogJournal.NormalizeSourcePath(logPath);
        var directory = Path.GetDirectoryName(source)!;
        var clock = options.Clock ?? TimeProvider.System;
        storage ??= new GameJournalWriteRetry(null);
        var processes = GameProcessLookup.Open(options.ProcRoot);
        var lifetime = new GameSessionLifetime(options.ProcRoot);
        // An open session from a previous run is handled before any new process is looked for; if
        // it belongs to another installation, the watcher throws instead of writing into it.
        GameObservedSession? resumed = journal.GetOpenSession();
        if (resumed is not null && resumed.Context.InstallationId != context.InstallationId)
            throw new IOException("Otwarta sesja jest przypisana do innej instalacji rejestratora.");

        // A reused process id with different start ticks gives a different stamp, so the identity
        // comparison fails and the session counts as inactive.
        bool IsActive(GameObservedSession session)
        {
            var proof = session.Process;
            var stamp = new GameProcessStamp(proof.ProcessId, proof.StartTicks);
            return lifetime.Identity(stamp) == proof &&
                processes.Matches(stamp, directory);
        }

        try
        {
            while (!ct.IsCancellationRequested)
            {
                if (resumed is not null)
                {
                    var existing = resumed;
                    // Cleared first so the open session is handled on one pass only, unless the
                    // crash branch below puts it back.
                    resumed = null;

                    // Recorder mógł umrzeć między czytaniami. Przed doklejeniem
                    // nowych wierszy sprawdzamy, czy proces gry wciąż jest tym samym procesem.
                    if (IsActive(existing))
                    {
                        var resumeProof = ProcessProof(clock);
                        await storage.RunAsync(
                            () => journal.Resume(existing, resumeProof.ObservedAt),
                            ct);
                        // Checked again after the write, because the game may have exited while
                        // the write was retried. In that case the session is closed as
                        // EndedWhileRecorderStopped.
                        if (IsActive(existing))
                        {
                            onSaved(new GameLogWatchNotice(
                                existing,
                                GameLogWatchChange.Resumed,
                                null,
                                null,
                                ProcessProof(clock)));
                            await WatchLifecycleReads(existing);
                        }
                        else
                        {
                            await EndLifecycle(existing, GameSessionEndReason.EndedWhileRecorderStopped);
                        }
                    }
                    else if (ConfirmCrashedProcess(existing))
                    {
                        // On Windows, a process that may still be running keeps the session open,
                        // and the same session is checked again after one poll interval instead of
                        // being ended.
                        resumed = existing;
                        await Task.Delay(options.PollInterval, clock, ct);
                    }
                    else
                    {
                        // Reached when the process is gone and not confirmed as possibly still
                        // running (always the case off Windows), so the session closes as
                        // ProcessExited.
                        await EndLifecycle(existing, GameSessionEndReason.ProcessExited);
                    }
                    continue;
                }

                // With no matching process, a true result from leaveIdle stops the watcher;
                // otherwise it waits one poll interval and looks again.
                if (processes.Find(directory) is not { } present)
                {
                    if (leaveIdle?.Invoke() == true) return;
                    await Task.Delay(options.PollInterval, clock, ct);
                    continue;
                }

                var session = lifetime.Start(context, present);
                var now = clock.GetUtcNow();
                // A start time later than the clock's current time is not recorded yet; the same
                // process is picked up again on a later pass.
                if (session.StartedAt > now)
                {
                    await Task.Delay(options.PollInterval, clock, ct);
                    continue;
                }

                // The build is resolved with the process's own start time, before any recordSince
                // adjustment.
                var build = GameClientBuild.Resolve(
                    source,
                    context.Build,
                    session.StartedAt,
                    now);
                // recordSince can only move the start later, and never past now. Example: a
                // process started at 10:00 with since 10:05 and now 10:03 gets StartedAt 10:03.
                if (recordSince is { } since && since > session.StartedAt)
                {
                    session = session with
                    {
                        StartedAt = since <= now ? since : now,
                    };
                }
                // Checked before anything is written, so a process that vanished during setup
                // leaves no journal entry.
                if (!IsActive(session))
                {
                    await Task.Delay(options.PollInterval, clock, ct);
                    continue;
                }
                session = session with
                {
                    Context = session.Context with { Build = build },
                };
                // This proof's ObservedAt is stored with the start; the notice below takes a fresh
                // proof after the write.
                var proof = ProcessProof(clock);
                var start = GameSessionLifetime.Event(
                    session,
                    GameSessionChange.Started,
                    session.StartedAt);
                await storage.RunAsync(
                    () => journal.Start(
                        session,
                        start,
                        proof.ObservedAt),
                    ct);
                // Rechecked after the write, because retries may outlast the process; then the
                // session is ended immediately instead of being read.
                if (IsActive(session))
                {
                    onSaved(new GameLogWatchNotice(
                        session,
                        GameLogWatchChange.Started,
                        null,
                        null,
                        ProcessProof(clock)));
                    await WatchLifecycleReads(session);
                }
                else
                {
                    await EndLifecycle(session, GameSessionEndReason.EndedWhileRecorderStopped);
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Host zamyka obserwatora przy normalnym zatrzymaniu usługi.
        }

        // Only Windows can report a process as possibly still running; elsewhere this returns
        // false, and the session ends instead of being retried.
        bool ConfirmCrashedProcess(GameObservedSession session)
        {
            if (!OperatingSystem.IsWindows())
                return false;
            var stamp = new GameProcessStamp(session.Process.ProcessId, session.Process.StartTicks);
            return lifetime.Identity(stamp) == session.Process &&
                WindowsGameProcess.CouldStillBeRunning(stamp);
        }

        async Task EndLifecycle(
            GameObservedSession session,
            GameSessionEndReason reason,
            DateTimeOffset? observedAt = null)
        {
            var end = observedAt ?? clock.GetUtcNow();
            // Keeps the end time from falling before the start time. Example: StartedAt 12:00:05
            // with an observed 12:00:03 ends at 12:00:05.
            if (end < session.StartedAt) end = session.StartedAt;
            var finish = GameSessionLifetime.Event(
                session,
                GameSessionChange.Ended,
                end,
                reason);
            await storage.RunAsync(
                () => journal.End(session, finish, reason),
                ct);
            // The end notice carries the reason and no process proof.
            onSaved(new GameLogWatchNotice(
                session,
                GameLogWatchChange.Ended,
                null,
                reason,
                null));
        }

        async Task WatchLifecycleReads(GameObservedSession session)
        {
            // A non-null result supplies the end reason and optional end time; with null, this
            // method writes no end.
            var ended = await ReadWhileGameRunsAsync(
                source,
                session,
                journal,
                onSaved,
                options,
                clock,
                IsActive,
                () => processes.Candidates(directory).Any(),
                () => ConfirmCrashedProcess(session),
                storage,
                ct);
            if (ended is { } result)
                await EndLifecycle(
                    session,
                    result.Item1,
                    result.Item2);
        }
    }

    /// <summary>
    /// Pairs wall-clock time with a monotonic timestamp read from the same TimeProvider.
    /// </summary>
    private static GameProcessProof ProcessProof(TimeProvider clock)
    {
        return new GameProcessProof(clock.GetUtcNow(), clock.GetTimestamp());
    }
}
