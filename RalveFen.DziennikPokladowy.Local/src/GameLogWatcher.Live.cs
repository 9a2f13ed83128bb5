/*
 * Adds the public WatchAsync entry point with its default options and storage-full callback. It
 * also holds two helpers: one reads a log file's size, times and (on Windows) file identity as a
 * nullable stamp, and one releases a wake-up semaphore while ignoring the expected release
 * failures.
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
    /// File is filled only on Windows; on other systems the stamp holds just the length and
    /// timestamps.
    /// </summary>
    private readonly record struct LogStamp(
        long Length,
        DateTimeOffset ModifiedAt,
        DateTimeOffset CreatedAt,
        GameLogFileIdentity? File);

    private static readonly TimeSpan FreshLogAge = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan CheckpointInterval = TimeSpan.FromMinutes(1);

    public static Task WatchAsync(
        string logPath,
        string databasePath,
        GameLogReplayContext context,
        Action<GameLogJournalResult> onSaved,
        CancellationToken cancellationToken,
        Action<bool>? reportStorageFull = null)
    {
        // Uses slower defaults than the lifecycle watcher (5 seconds and 1 second) and hands
        // reportStorageFull to the retry wrapper so storage-full state can be reported.
        return WatchAsync(
            logPath,
            databasePath,
            context,
            onSaved,
            new LogWatchOptions(
                "/proc",
                TimeSpan.FromSeconds(5),
                TimeSpan.FromSeconds(1),
                null,
                null,
                null),
            cancellationToken,
            new GameJournalWriteRetry(reportStorageFull));
    }

    /// <summary>
    /// Returns null for a missing file, a missing directory or a sharing violation, so callers see
    /// "no readable file now"; other I/O errors still propagate.
    /// </summary>
    private static LogStamp? ReadStamp(string file)
    {
        try
        {
            var info = new FileInfo(file);
            return info.Exists
                ? new LogStamp(
                    info.Length,
                    info.LastWriteTimeUtc,
                    info.CreationTimeUtc,
#pragma warning disable CA1416 // Tożsamość pliku w systemowym katalogu gry dotyczy Windows.
                    OperatingSystem.IsWindows() ? RecorderFiles.Identity(file) : null)
#pragma warning restore CA1416
                : null;
        }
        catch (IOException ex) when (
            ex is FileNotFoundException or DirectoryNotFoundException ||
            RecorderFiles.IsSharingViolation(ex))
        {
            return null;
        }
    }

    /// <summary>
    /// Extra releases beyond the semaphore's limit and releases after disposal are ignored, so
    /// repeated or late wake-ups cannot throw.
    /// </summary>
    private static void Wake(SemaphoreSlim signal)
    {
        try
        {
            signal.Release();
        }
        catch (Exception ex) when (ex is SemaphoreFullException or ObjectDisposedException)
        {
            // Obserwator zostaje w jednym stanie w chwili wielokrotnego wzbudzenia albo zwolnienia przez zamknięcie.
        }
    }
}
