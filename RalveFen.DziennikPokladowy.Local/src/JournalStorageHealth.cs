/*
 * Publishes whether the journal storage is full, so that other processes can read it. On Windows
 * the state is a manual-reset named event, named from a SHA-256 of the upper-cased full database
 * path. On Linux it is an exclusive lock on byte 0 of a marker file beside the database; when the
 * disk is full, a file in a private XDG_RUNTIME_DIR is used instead. The owning instance calls
 * Update, and readers call the static IsFull with the same database path, which maps to the same
 * name or marker.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace RalveFen.DziennikPokladowy.Local;

/// <summary>Publikuje stan zapełnienia magazynu dziennika przez blokadę markera pliku albo zdarzenie Windows.</summary>
[SupportedOSPlatform("linux")]
[SupportedOSPlatform("windows")]
public sealed class JournalStorageHealth : IDisposable
{
    /// <summary>
    /// These values are passed to libc fcntl: command 5 queries for a conflicting lock, type 0 is a
    /// read lock and type 1 a write lock.
    /// </summary>
    private const int GetLock = 5;
    private const short SharedLock = 0;
    private const short ExclusiveLock = 1;
    private readonly FileStream? marker;
    private readonly EventWaitHandle? windowsStatus;

    public JournalStorageHealth(string database)
    {
        if (OperatingSystem.IsWindows())
        {
            // A manual-reset event stays signalled until Update(false), so any number of readers
            // can observe it with a zero-timeout wait.
            windowsStatus = new EventWaitHandle(false, EventResetMode.ManualReset,
                WindowsStatusName(database));
            return;
        }
        var path = MarkerPath(database);
        try
        {
            RecorderFiles.CreatePrivateDirectory(Path.GetDirectoryName(path));
            // The stream stays open for the object's lifetime, because the byte-range lock belongs
            // to it and is released when it is disposed.
            marker = Open(path, FileMode.OpenOrCreate, FileAccess.ReadWrite);
        }
        catch (IOException error) when (GameJournalWriteRetry.IsFileSystemFull(error) &&
                                         RuntimeMarkerPath(database) is { } fallback)
        {
            try { marker = Open(fallback, FileMode.OpenOrCreate, FileAccess.ReadWrite); }
            catch (Exception inner) when (inner is IOException or UnauthorizedAccessException) { }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Publikuje stan zapełnienia magazynu.</summary>
    public void Update(bool full)
    {
        if (windowsStatus is not null)
        {
            if (full) windowsStatus.Set();
            else windowsStatus.Reset();
            return;
        }
        if (marker is null) return;
        try
        {
            if (full) marker.Lock(0, 1);
            else marker.Unlock(0, 1);
        }
        catch (IOException) { }
    }

    /// <summary>Odczytuje stan zapełnienia opublikowany przez inny proces.</summary>
    public static bool IsFull(string database)
    {
        if (OperatingSystem.IsWindows())
        {
            if (!EventWaitHandle.TryOpenExisting(WindowsStatusName(database), out var handle)) return false;
            // A zero timeout only polls, so the result is true while the owner has the event set.
            using (handle) return handle.WaitOne(0);
        }
        // Both locations are checked because the owner may have opened either one.
        return ReadLock(MarkerPath(database)) ||
               RuntimeMarkerPath(database) is { } fallback && ReadLock(fallback);
    }

    private static string WindowsStatusName(string database)
    {
        // Upper-casing maps paths that differ only in letter case to one name, so "C:\Data\j.db"
        // and "c:\data\J.DB" share an event.
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(database).ToUpperInvariant()));
        return @"Local\RalveFen.Dziennik.Storage." + Convert.ToHexString(digest);
    }

    private static bool ReadLock(string path)
    {
        try
        {
            using var stream = Open(path, FileMode.Open, FileAccess.Read);
            var region = new FileRegion { Type = SharedLock, Length = 1 };
            // F_GETLK asks whether a read lock on byte 0 could be placed. The kernel overwrites
            // Type with the type of a conflicting lock held by another process, so ExclusiveLock
            // means the owner has published "full". A lock held by the calling process is not
            // reported.
            return Fcntl(stream.SafeFileHandle, GetLock, ref region) == 0 && region.Type == ExclusiveLock;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return false; }
    }

    private static FileStream Open(string path, FileMode mode, FileAccess access) =>
        RecorderFiles.OpenPrivate(path, mode, access, FileShare.ReadWrite, false);

    private static string MarkerPath(string database) => Path.GetFullPath(database) + ".storage-status";

    /// <summary>Zapasowa ścieżka markera w prywatnym katalogu XDG_RUNTIME_DIR na Linuksie.</summary>
    private static string? RuntimeMarkerPath(string database)
    {
        if (!OperatingSystem.IsLinux()) return null;
        var runtime = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
        // There is a fallback only for an absolute runtime path that passes the private-ownership
        // check.
        if (runtime is null || !Path.IsPathFullyQualified(runtime)) return null;
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(runtime));
        if (!LinuxLogFileIdentity.IsPrivateOwnedDirectory(full)) return null;
        // A lower-case hex hash of the full database path gives each database its own stable file
        // name with no separators in it.
        var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(database))));
        return Path.Combine(full, "ralvefen-recorder-storage-" + hash + ".lock");
    }

    public void Dispose()
    {
        windowsStatus?.Dispose();
        marker?.Dispose();
    }

    [DllImport("libc", EntryPoint = "fcntl")]
    private static extern int Fcntl(SafeFileHandle fd, int command, ref FileRegion region);

    /// <summary>
    /// The fields follow the order of the libc flock structure. Whence 0 and Start 0 place the
    /// one-byte range at the start of the file.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FileRegion
    {
        public short Type;
        public short Whence;
        public long Start;
        public long Length;
        public int ProcessId;
    }
}
