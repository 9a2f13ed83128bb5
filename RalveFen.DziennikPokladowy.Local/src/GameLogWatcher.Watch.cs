using System.Runtime.Versioning;
using RalveFen.Core.GameRecording;
using RalveFen.DziennikPokladowy.Logs;

namespace RalveFen.DziennikPokladowy.Local;

[SupportedOSPlatform("linux")]
[SupportedOSPlatform("windows")]
public static partial class GameLogWatcher
{
    /// <summary>
    /// Imports the log into the journal now and again whenever its stamp changes, until cancelled.
    /// A missing log is waited for. Every import is reported through onSaved.
    /// </summary>
    internal static async Task WatchAsync(
        string logPath,
        string databasePath,
        GameLogReplayContext context,
        Action<GameLogJournalResult> onSaved,
        LogWatchOptions options,
        CancellationToken cancellationToken,
        GameJournalWriteRetry storage)
    {
        var source = GameLogJournal.NormalizeSourcePath(logPath);
        using var journal = GameLogJournal.Open(source, databasePath, context);
        using var signal = new SemaphoreSlim(0, 1);
        using var watcher = WatchFile(source, signal);
        LogStamp? imported = null;
        try
        {
            while (true)
            {
                if (ReadStamp(source) is { } stamp && stamp != imported)
                {
                    // The stamp is taken before the import, so lines written during it change the
                    // stamp again and are read on the next round.
                    imported = stamp;
                    if (await ReadLogAsync(() => journal.ImportCurrent(cancellationToken), storage,
                            cancellationToken) is { } result)
                        onSaved(result);
                    else
                        imported = null;
                }
                await WaitAsync(signal, options, cancellationToken);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The host stopping the watcher is a normal end, not a failure.
        }
    }

    /// <summary>
    /// Tails the log of one running session. Reads follow stamp changes; while the process stays
    /// the session's own, the journal is checkpointed every CheckpointInterval and an Active notice
    /// carries a fresh process proof every ProofInterval. Once the process is gone, the rest of the
    /// log up to its length at that moment is read and the end reason is returned with that moment:
    /// ProcessReplaced when another game process now runs from the folder, else ProcessExited.
    /// Null leaves the session open: a process that may still be running after a crash (Windows)
    /// whose log has not been written for FreshLogAge.
    /// </summary>
    private static async Task<(GameSessionEndReason, DateTimeOffset?)?> ReadWhileGameRunsAsync(
        string source,
        GameObservedSession session,
        IGameSessionJournal journal,
        Action<GameLogWatchNotice> onSaved,
        LogWatchOptions options,
        TimeProvider clock,
        Func<GameObservedSession, bool> isActive,
        Func<bool> processPresent,
        Func<bool> crashedStillRunning,
        GameJournalWriteRetry storage,
        CancellationToken ct)
    {
        var checkpointEvery = options.CheckpointInterval ?? CheckpointInterval;
        var proofEvery = options.ProofInterval ?? GameSessionLiveness.ProofInterval;
        using var signal = new SemaphoreSlim(0, 1);
        using var watcher = WatchFile(source, signal);
        var checkpointed = clock.GetUtcNow();
        var proved = checkpointed;
        LogStamp? read = null;
        while (true)
        {
            var stamp = ReadStamp(source);
            var now = clock.GetUtcNow();
            GameProcessProof? proof = null;
            if (isActive(session))
            {
                proof = ProcessProof(clock);
            }
            else if (!crashedStillRunning())
            {
                // The tail is frozen at the file and length seen now, so a log the next run
                // starts is never read into this session.
                GameLogJournalResult? final = null;
                if (stamp is { } last && RecorderFiles.Identity(source) is { } file)
                    final = await ReadLogAsync(
                        () => journal.ReadFinal(session, new GameLogTail(file, now, last.Length), ct),
                        storage,
                        ct);
                if (final is not null)
                    onSaved(new GameLogWatchNotice(session, GameLogWatchChange.Read, final));
                return (processPresent()
                    ? GameSessionEndReason.ProcessReplaced
                    : GameSessionEndReason.ProcessExited, now);
            }
            else if (stamp is not { } written || now - written.ModifiedAt > FreshLogAge)
            {
                return null;
            }

            if (stamp is { } current && current != read)
            {
                read = current;
                if (await ReadLogAsync(() => journal.Read(session, ct), storage, ct) is { } result)
                    onSaved(new GameLogWatchNotice(session, GameLogWatchChange.Read, result, null, proof));
                else
                    read = null;
            }
            if (proof is { ObservedAt: var confirmedAt } && now - checkpointed >= checkpointEvery)
            {
                await storage.RunAsync(() => journal.Checkpoint(session, confirmedAt), ct);
                checkpointed = now;
            }
            if (proof is not null && now - proved >= proofEvery)
            {
                onSaved(new GameLogWatchNotice(session, GameLogWatchChange.Active, null, null, proof));
                proved = now;
            }
            await WaitAsync(signal, options, ct);
        }
    }

    /// <summary>
    /// Runs one read with the disk-full retry. A log replaced or removed during the read gives null,
    /// so the caller tries again on its next round; other failures propagate.
    /// </summary>
    private static async Task<GameLogJournalResult?> ReadLogAsync(
        Func<GameLogJournalResult?> read, GameJournalWriteRetry storage, CancellationToken ct)
    {
        try
        {
            return await storage.RunAsync(read, ct);
        }
        catch (IOException error) when (error is GameLogChangedException or EndOfStreamException
                                            or FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Waits one poll interval or until the file watcher reports a change; after a change the
    /// debounce lets a burst of writes finish before the next read.
    /// </summary>
    private static async Task WaitAsync(SemaphoreSlim signal, LogWatchOptions options, CancellationToken ct)
    {
        if (await signal.WaitAsync(options.PollInterval, ct))
            await Task.Delay(options.Debounce, ct);
    }

    /// <summary>
    /// Wakes the loop on changes to the log. Without a watcher (for example when the system's
    /// watch limit is reached) polling alone still sees every change, only later.
    /// </summary>
    private static FileSystemWatcher? WatchFile(string file, SemaphoreSlim signal)
    {
        FileSystemWatcher? watcher = null;
        try
        {
            watcher = new FileSystemWatcher(Path.GetDirectoryName(file)!, Path.GetFileName(file))
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size |
                               NotifyFilters.CreationTime,
            };
            watcher.Changed += (_, _) => Wake(signal);
            watcher.Created += (_, _) => Wake(signal);
            watcher.Deleted += (_, _) => Wake(signal);
            watcher.Renamed += (_, _) => Wake(signal);
            watcher.EnableRaisingEvents = true;
            return watcher;
        }
        catch (Exception error) when (error is IOException or ArgumentException)
        {
            watcher?.Dispose();
            return null;
        }
    }
}
