/*
 * Builds the Linux state directory under XDG_STATE_HOME or ~/.local/state, and renames the
 * directory of the older install name to the current one. The rename runs only while the pairing
 * marker files in XDG_RUNTIME_DIR and the older writer lease files are held by this process. A
 * busy file aborts with LinuxRecorderMigrationBusyException. Configured journal paths that point
 * at either default location are redirected to the migrated directory.
 */
using Microsoft.Win32.SafeHandles;

namespace RalveFen.DziennikPokladowy.Local;

/// <summary>Ścieżki stanu Dziennika pokładowego na Linuksie wraz z przeniesieniem katalogu starszej wersji.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
public static class LinuxRecorderPaths
{
    public static string StateDirectory() => StateDirectory(StateRoot());

    /// <summary>Domyślne ścieżki dziennika (sprzed i po zmianie nazwy) kieruje do bieżącego katalogu stanu;
    /// inne ścieżki zwraca bez zmian.</summary>
    public static string ResolveJournalPath(string configuredPath)
    {
        var full = Path.GetFullPath(configuredPath);
        var state = StateRoot();
        // For example, with root /home/u/.local/state, both
        // ".../ralvefen/game-recorder/journal.db" and ".../ralvefen/dziennik-pokladowy/journal.db"
        // return the latter, after StateDirectory has run the migration.
        return full == Path.Combine(state, "ralvefen", "game-recorder", "journal.db") ||
               full == Path.Combine(state, "ralvefen", "dziennik-pokladowy", "journal.db")
            ? Path.Combine(StateDirectory(state), "journal.db") : full;
    }

    private static string StateRoot()
    {
        var path = Environment.GetEnvironmentVariable("XDG_STATE_HOME");
        // An empty or relative value falls back to the home-relative default.
        if (string.IsNullOrEmpty(path) || !Path.IsPathFullyQualified(path))
            path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "state");
        return path;
    }

    internal static string PairingLockDirectory(string runtime) =>
        Path.Combine(runtime, "ralvefen-dziennik-pokladowy");

    internal static string PreviousPairingLockDirectory(string runtime) =>
        Path.Combine(runtime, "ralvefen-game-recorder");

    internal static string StateDirectory(string root, string? runtime = null)
    {
        var ralveFen = Path.Combine(root, "ralvefen");
        var legacyDirectory = new DirectoryInfo(Path.Combine(ralveFen, "game-recorder"));
        var directory = new DirectoryInfo(Path.Combine(ralveFen, "dziennik-pokladowy"));
        // Both names must be real directories, so the rename cannot act on a location elsewhere.
        if (legacyDirectory.LinkTarget is not null || directory.LinkTarget is not null)
            throw new IOException("Katalog stanu Dziennika pokładowego nie może być dowiązaniem.");
        // Without the old directory there is nothing to migrate, even if the new one does not
        // exist yet.
        if (!legacyDirectory.Exists) return directory.FullName;
        var leaseHolders = new List<FileStream>();
        try
        {
            // Markery parowania i pliki zapisu starszej wersji są blokowane na czas przenosin.
            if (runtime is null) runtime = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
            try
            {
                if (Path.IsPathFullyQualified(runtime ?? ""))
                {
                    foreach (var marker in new[] { PairingLockDirectory(runtime!), PreviousPairingLockDirectory(runtime!) })
                    {
                        if (!Directory.Exists(marker))
                            continue;
                        foreach (var file in Directory.EnumerateFiles(marker, "*.lock"))
                        {
                            // Each stream is added before it is locked, so the finally block
                            // disposes it even if Lock throws.
                            var stream = File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                            leaseHolders.Add(stream);
                            // A lock held by another process makes Lock throw IOException, which
                            // is reported as busy.
                            stream.Lock(0, 1);
                        }
                    }
                }
                foreach (var lease in Directory.EnumerateFiles(legacyDirectory.FullName, "*.writer-lock"))
                    leaseHolders.Add(File.Open(lease, FileMode.Open, FileAccess.ReadWrite, FileShare.None));
            }
            catch (IOException busy)
            {
                // The original IOException is kept as the inner cause.
                throw new LinuxRecorderMigrationBusyException(busy);
            }
            // Pusty stary katalog jest usuwany; w przeciwnym razie zastępuje nowy katalog.
            if (Directory.Exists(directory.FullName) &&
                !Directory.EnumerateFileSystemEntries(legacyDirectory.FullName).Any())
                Directory.Delete(legacyDirectory.FullName);
            else
            {
                // Delete is not recursive, so it succeeds only for an empty new directory;
                // otherwise the IOException reaches the caller.
                if (Directory.Exists(directory.FullName)) Directory.Delete(directory.FullName);
                Directory.Move(legacyDirectory.FullName, directory.FullName);
            }
        }
        catch (IOException) when (!Directory.Exists(legacyDirectory.FullName) && Directory.Exists(directory.FullName))
        {
            // The other instance completed the same bounded rename.
        }
        finally
        {
            // All locks and leases are released after the rename or the failure.
            foreach (var lease in leaseHolders) lease.Dispose();
        }
        return directory.FullName;
    }
}

/// <summary>Migracja nie może przenieść danych, gdy starsza wersja Dziennika wciąż z nich korzysta.</summary>
public sealed class LinuxRecorderMigrationBusyException(IOException cause)
    : IOException("Starsza wersja Dziennika pokładowego korzysta jeszcze z danych.", cause);
