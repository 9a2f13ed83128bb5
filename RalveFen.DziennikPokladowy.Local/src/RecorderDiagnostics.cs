/*
 * Keeps a diagnostic log in a JSON file beside a given database and turns it into display entries,
 * using helpers that open files with owner-only permissions. ObserveSync receives each sync result
 * under a lock and records an entry only when the connection or rejection state changes, or when a
 * queue confirmation passes a five-minute throttle. Read and IsRetrying read the stored entries
 * back and return an empty or false result if the file cannot be read or parsed. RecorderFiles
 * chooses a Windows or Linux path at runtime and refuses links and files that are not regular.
 */
using System.Buffers;
using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32.SafeHandles;

namespace RalveFen.DziennikPokladowy.Local;

/// <summary>
/// Display form of a diagnostic, built by Describe: Tab is "queue" for queue confirmations and
/// otherwise repeats Severity.
/// </summary>
public sealed record RecorderDiagnosticEntry(
    DateTimeOffset? At, string Severity, string Title, string Detail, string Tab);

[SupportedOSPlatform("windows")]
[SupportedOSPlatform("linux")]
public sealed partial class RecorderDiagnostics(string database, TimeProvider? clock = null)
{
    /// <summary>
    /// For example, database "data/log.db" gives "&lt;full path&gt;/data/log.db.diagnostics.json",
    /// and OpenWriter locks "&lt;that path&gt;.lock".
    /// </summary>
    private readonly string path = Path.GetFullPath(database) + ".diagnostics.json";
    /// <summary>
    /// Every timestamp in this class comes from this clock, and the system clock is used when the
    /// caller passes none.
    /// </summary>
    private readonly TimeProvider time = clock ?? TimeProvider.System;
    /// <summary>
    /// Guards the three fields below, so overlapping ObserveSync calls see and update a consistent
    /// state.
    /// </summary>
    private readonly Lock syncState = new();
    /// <summary>
    /// These are the last observed states, so that only a change between results produces an entry.
    /// </summary>
    private bool connectionInterrupted, syncRejected;
    /// <summary>
    /// Time of the last recorded QueueConfirmed entry, used to throttle further confirmations.
    /// </summary>
    private DateTimeOffset? lastQueueConfirmation;

    /// <summary>
    /// Readable is false only for I/O, access or JSON errors, so callers can tell an unreadable log
    /// from an empty one, which gives an empty array with true.
    /// </summary>
    public (RecorderDiagnosticEntry[] Entries, bool Readable) Read()
    {
        try
        {
            // Reverse flips the stored order, so the entry stored last is returned first.
            return (ReadStored(time.GetUtcNow()).Reverse()
                .Select(Describe).ToArray(), true);
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or JsonException)
        {
            return ([], false);
        }
    }

    /// <summary>
    /// Takes the last stored entry about the connection. The result is true only if that entry is
    /// an interruption newer than the acknowledged time. Example: interrupted at 10:00 and
    /// acknowledged at 09:55 gives true, acknowledged at 10:05 gives false. A later
    /// ConnectionRestored entry or a read failure gives false.
    /// </summary>
    public bool IsRetrying(DateTimeOffset? acknowledged)
    {
        try
        {
            var latest = ReadStored(time.GetUtcNow()).LastOrDefault(entry =>
                entry.Code is RecorderDiagnosticCode.ConnectionInterrupted
                    or RecorderDiagnosticCode.ConnectionRestored);
            return latest?.Code == RecorderDiagnosticCode.ConnectionInterrupted
                && (acknowledged is not { } confirmed || latest.At > confirmed);
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or JsonException)
        {
            return false;
        }
    }

    internal void ObserveSync(GameSyncResult? result)
    {
        // A null result is neither unavailable nor rejected, so after an interruption it records
        // ConnectionRestored.
        bool unavailable = result is { Status:
            GameSyncStatus.DeviceUnavailable or GameSyncStatus.RetryLater or
            GameSyncStatus.InvalidResponse };
        bool rejected = result?.Status == GameSyncStatus.RequestRejected;

        using var guard = syncState.EnterScope();
        // Paused returns before any field changes, so the state from before the pause is carried
        // over to the next result.
        if (result?.Status == GameSyncStatus.Paused) return;
        // Both flags start false, so a successful first result records nothing and the first
        // unavailable result records ConnectionInterrupted.
        if (unavailable != connectionInterrupted)
        {
            connectionInterrupted = unavailable;
            Record(unavailable
                ? RecorderDiagnosticCode.ConnectionInterrupted
                : RecorderDiagnosticCode.ConnectionRestored);
        }
        // A run of consecutive rejections produces one SyncRejected entry, and any other
        // non-paused result clears the flag so the next rejection is recorded again.
        if (rejected && !syncRejected) Record(RecorderDiagnosticCode.SyncRejected);
        syncRejected = rejected;

        var confirmedAt = time.GetUtcNow();
        // A positive acknowledgement is recorded if none was recorded before, if the clock moved
        // backwards, or if at least five minutes have passed. Example: last at 12:00, then 12:03
        // is skipped and 12:05 is recorded. Skipped counts are not added to later entries.
        if (result?.Acknowledged is > 0
            && (lastQueueConfirmation is not { } last || confirmedAt < last
                || confirmedAt - last >= RepeatInterval))
        {
            Record(RecorderDiagnosticCode.QueueConfirmed, result.Acknowledged);
            lastQueueConfirmation = confirmedAt;
        }
    }

    /// <summary>
    /// RepeatInterval is the minimum gap between QueueConfirmed entries in ObserveSync.
    /// </summary>
    private static readonly TimeSpan Retention = TimeSpan.FromDays(14);
    private static readonly TimeSpan RepeatInterval = TimeSpan.FromMinutes(5);
    internal const int MaximumEntries = 128;
    private const int MaximumBytes = 32 * 1024;

    /// <summary>
    /// Persisted form of an entry. Count holds the acknowledged number passed to Record for
    /// QueueConfirmed.
    /// </summary>
    private sealed record StoredEntry(
        DateTimeOffset At, RecorderDiagnosticCode Code, int Count);

    /// <summary>
    /// The lock file is opened with FileShare.None, so only one writer holds it at a time. Attempts
    /// 0 to 2 catch a sharing violation and sleep 10 ms, so after about 30 ms the fourth failure
    /// propagates. Other IOExceptions propagate at once.
    /// </summary>
    private FileStream OpenWriter()
    {
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                return OpenPrivate(path + ".lock",
                    FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException error) when (RecorderFiles.IsSharingViolation(error) && attempt < 3)
            {
                Thread.Sleep(10);
            }
        }
    }

    /// <summary>
    /// Rejects symbolic links and existing files that are not regular. A missing file passes, so
    /// the caller's mode can create it.
    /// </summary>
    private static FileStream OpenPrivate(
        string path, FileMode mode, FileAccess access, FileShare share)
    {
        var information = new FileInfo(path);
        if (information.LinkTarget is not null
            || information.Exists && !RecorderFiles.IsRegularFile(path))
            throw new IOException(
                "Plik diagnostyczny musi być zwykłym plikiem.");
        return RecorderFiles.OpenPrivate(path, mode, access, share);
    }

    /// <summary>
    /// Maps each code to a fixed severity and Polish texts. The default arm covers QueueConfirmed
    /// and any unlisted code, and formats Count with N0 under the current culture, for example 1234
    /// as "1,234" in en-US.
    /// </summary>
    private static RecorderDiagnosticEntry Describe(StoredEntry entry)
    {
        var (severity, title, detail) = entry.Code switch
        {
            RecorderDiagnosticCode.GameStarted =>
                ("information", "Rozpoczęto sesję gry", ""),
            RecorderDiagnosticCode.GameEnded =>
                ("information", "Zakończono sesję gry", ""),
            RecorderDiagnosticCode.Linked =>
                ("information", "Połączono ze RalveFenem", ""),
            RecorderDiagnosticCode.Unlinked =>
                ("information", "Odłączono urządzenie", ""),
            RecorderDiagnosticCode.PairingFailed => (
                "warning", "Nie udało się połączyć ze RalveFenem",
                "Spróbuj ponownie w panelu Dziennika."),
            RecorderDiagnosticCode.SyncPaused =>
                ("information", "Zapauzowano wysyłanie", ""),
            RecorderDiagnosticCode.SyncResumed =>
                ("information", "Wznowiono wysyłanie", ""),
            RecorderDiagnosticCode.ConnectionInterrupted => (
                "warning", "Wysyłanie chwilowo niedostępne",
                "Dziennik spróbuje wznowić wysyłanie automatycznie."),
            RecorderDiagnosticCode.ConnectionRestored =>
                ("information", "Przywrócono połączenie ze RalveFenem", ""),
            RecorderDiagnosticCode.SyncRejected => (
                "error", "RalveFen odrzucił partię zdarzeń",
                "Stan zapisanych zdarzeń sprawdzisz w kolejce."),
            RecorderDiagnosticCode.RecordingUnavailable => (
                "warning", "Zapis lokalny chwilowo niedostępny",
                "Dziennik ponowi próbę."),
            RecorderDiagnosticCode.RecordingRestored =>
                ("information", "Przywrócono zapis lokalny", ""),
            RecorderDiagnosticCode.StorageFull => (
                "error", "Brakuje miejsca na dysku",
                "Zapis czeka na zwolnienie miejsca."),
            RecorderDiagnosticCode.StorageRestored =>
                ("information", "Wznowiono zapis po zwolnieniu miejsca", ""),
            RecorderDiagnosticCode.ApiSwitched =>
                ("information", "Zmieniono źródło danych gry", ""),
            RecorderDiagnosticCode.BackgroundStartFailed => (
                "error", "Nie uruchomiono zapisu w tle",
                "Sprawdź, czy działa usługa Dziennika pokładowego."),
            _ => ("information", "RalveFen potwierdził odbiór zdarzeń",
                $"Potwierdzenia dla partii: {entry.Count:N0}.")
        };
        return new(entry.At, severity, title, detail,
            entry.Code == RecorderDiagnosticCode.QueueConfirmed ? "queue" : severity);
    }

    /// <summary>
    /// Matches exact, case-sensitive kind strings to a Polish category label, and any unknown kind
    /// gets the generic journal label.
    /// </summary>
    internal static string QueueCategory(string kind) => kind switch
    {
        "session" or "recording-gap" => "Sesja gry",
        "journey" => "Podróż",
        "pilot" or "flight" or "landing-gear" => "Statek",
        "cargo-operation" or "cargo-inventory" or "freight-elevator" or
            "vehicle-cargo-read-failed" => "Ładunek",
        "market-layout" or "market-observation" => "Dane rynku",
        "trade-transaction" => "Transakcja handlowa",
        "wallet-delta" => "Zmiana salda",
        "mission-accepted" or "mission-resolved" or "mission-objective" or
            "mission-cargo-progress" => "Misja",
        "world-loaded" or "shard-observed" or
            "server-disconnected" or "main-menu" => "Połączenie z grą",
        "input-availability" => "Dostępność telemetrii",
        "log-activity" or "character-activity" => "Aktywność w grze",
        _ => "Zdarzenie dziennika"
    };
}

[SupportedOSPlatform("windows")]
[SupportedOSPlatform("linux")]
internal static class RecorderFiles
{
    /// <summary>
    /// Owner read and write only, 0600 in octal notation.
    /// </summary>
    internal const UnixFileMode PrivateFileMode =
        UnixFileMode.UserRead | UnixFileMode.UserWrite;

    /// <summary>
    /// The owner execute bit is added so the owner can enter the directory.
    /// </summary>
    internal const UnixFileMode PrivateDirectoryMode =
        UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;

    internal static DirectoryInfo CreatePrivateDirectory(string path) =>
        OperatingSystem.IsWindows()
            ? WindowsRecorderFiles.PrivateDirectory(path)
            : System.IO.Directory.CreateDirectory(path, PrivateDirectoryMode);

    /// <summary>
    /// Compares HResult with fixed codes that differ between Windows and other platforms, and these
    /// codes count as sharing violations.
    /// </summary>
    internal static bool IsSharingViolation(IOException error) =>
        OperatingSystem.IsWindows()
            ? error.HResult is -2147024864 or -2147024863
            : error.HResult == 11;

    /// <summary>
    /// On Windows the file must exist and carry none of the Directory, Device or ReparsePoint
    /// attributes, and an access error counts as not regular.
    /// </summary>
    internal static bool IsRegularFile(string path)
    {
        if (OperatingSystem.IsLinux()) return LinuxLogFileIdentity.IsRegularFile(path);
        try
        {
            var file = new FileInfo(path);
            return file.Exists && (file.Attributes &
                (FileAttributes.Directory | FileAttributes.Device | FileAttributes.ReparsePoint)) == 0;
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// If the final path cannot be resolved because the file or directory is missing, the
    /// unresolved absolute path is returned, so a file not yet created still gets a usable key.
    /// </summary>
    internal static string NormalizedPath(string path)
    {
        if (OperatingSystem.IsLinux()) return LinuxGameLogDiscovery.NormalizedPath(path);
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        var requested = Path.GetFullPath(path);
        try { return WindowsRecorderFiles.FinalPath(requested); }
        catch (Exception error) when (
            error is FileNotFoundException or DirectoryNotFoundException)
        {
            return requested;
        }
    }

    /// <summary>
    /// Read sharing includes ReadWrite and Delete, so other processes can keep writing, renaming or
    /// deleting the file. On Windows, if the handle's final path differs from the requested full
    /// path, ignoring case, GameLogChangedException is thrown. On any failure the stream is
    /// disposed, so the caller gets either an open stream or an exception.
    /// </summary>
    internal static FileStream OpenGameFile(string path)
    {
        var file = File.Open(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        try
        {
            if (OperatingSystem.IsWindows() && !string.Equals(
                WindowsRecorderFiles.FinalPath(file.SafeFileHandle),
                Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
            {
                throw new GameLogChangedException();
            }
            return file;
        }
        catch
        {
            file.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Returns null when the path is not a regular file or cannot be opened, rather than throwing.
    /// </summary>
    internal static GameLogFileIdentity? Identity(string path)
    {
        if (OperatingSystem.IsLinux()) return LinuxLogFileIdentity.Read(path);
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        if (!IsRegularFile(path)) return null;
        try
        {
            using var file = File.OpenHandle(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            return WindowsRecorderFiles.Identity(file);
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    internal static GameLogFileIdentity? Identity(SafeFileHandle file)
    {
        if (OperatingSystem.IsWindows()) return WindowsRecorderFiles.Identity(file);
        if (OperatingSystem.IsLinux()) return LinuxLogFileIdentity.Read(file);
        throw new PlatformNotSupportedException();
    }

    /// <summary>
    /// On Windows, reparse points are rejected before opening, and afterwards the file's access
    /// control must pass RequirePrivate. Elsewhere a link is rejected, and the opened file's mode
    /// may hold no bits beyond owner read and write. Example: 0644 &amp; ~0600 = 0044, which
    /// throws. Passing verifyPermissions false skips only that mode check.
    /// </summary>
    internal static FileStream OpenPrivate(
        string path, FileMode mode, FileAccess access, FileShare share,
        bool verifyPermissions = true)
    {
        if (OperatingSystem.IsWindows())
        {
            WindowsRecorderFiles.RejectReparsePoints(path);
            var file = new FileStream(path, mode, access, share);
            try
            {
                WindowsRecorderFiles.RequirePrivate(file.GetAccessControl());
                return file;
            }
            catch
            {
                file.Dispose();
                throw;
            }
        }
        if (new FileInfo(path).LinkTarget is not null)
            throw new IOException(
                "Plik stanu Dziennika nie może być dowiązaniem.");
        var options = new FileStreamOptions
        {
            Mode = mode, Access = access, Share = share
        };
        // FileMode.Open never creates a file, so a create mode is set only for modes that can
        // create one.
        if (mode != FileMode.Open)
            options.UnixCreateMode = PrivateFileMode;
        var created = new FileStream(path, options);
        try
        {
            if (verifyPermissions && (File.GetUnixFileMode(created.SafeFileHandle) &
                ~PrivateFileMode) != 0)
            {
                throw new IOException(
                    "Plik stanu Dziennika musi być dostępny wyłącznie właścicielowi.");
            }
            return created;
        }
        catch
        {
            created.Dispose();
            throw;
        }
    }
}
