/*
 * Keeps the user's pause of Game.log uploads as an empty marker file beside the journal, and the
 * file's existence is the whole state. SetPaused creates or deletes the file, IsPaused and
 * IsEnabled probe it, and ThrowIfPaused lets callers stop work when a supplied enabled-check
 * returns false.
 */
using System.Runtime.Versioning;
using RalveFen.DziennikPokladowy.Local;

namespace RalveFen.DziennikPokladowy.Local;

/// <summary>Sprawdza, czy użytkownik wstrzymał wysyłanie Game.log.</summary>
[SupportedOSPlatform("linux")]
[SupportedOSPlatform("windows")]
public sealed class GameSynchronizationPause(string journalPath)
{
    /// <summary>
    /// The marker path is fixed at construction, for example "/x/journal.db" gives
    /// "/x/journal.db.sync-paused".
    /// </summary>
    private readonly string marker = Path.GetFullPath(journalPath) + ".sync-paused";

    /// <summary>Pokazuje bieżący stan wstrzymania.</summary>
    public bool IsPaused => ReadMarker();

    /// <summary>Zwraca, czy synchronizacja jest włączona; błąd odczytu markera traktuje jako wyłączoną.</summary>
    public bool IsEnabled()
    {
        // If the marker cannot be read, uploads are reported as disabled, so they stop rather than
        // run while the state is unknown.
        try
        {
            return !ReadMarker();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Zatrzymuje albo wznawia wysyłanie.</summary>
    public void SetPaused(bool paused)
    {
        if (!paused)
        {
            if (ReadMarker())
                File.Delete(marker);
            return;
        }
        if (ReadMarker()) return;
        RecorderFiles.CreatePrivateDirectory(Path.GetDirectoryName(marker));
        try
        {
            // CreateNew fails if another process created the marker in the meantime; the filter
            // swallows that IOException only when the marker now exists, so a concurrent pause
            // counts as success.
            using var _ = RecorderFiles.OpenPrivate(marker, FileMode.CreateNew, FileAccess.Write, FileShare.Read, false);
        }
        catch (IOException) when (ReadMarker()) { }
    }

    private bool ReadMarker()
    {
        try
        {
            // GetAttributes succeeds for any existing entry. Only a missing file or directory
            // means "not paused"; any other error goes to the caller, including through IsPaused.
            File.GetAttributes(marker);
            return true;
        }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException) { return false; }
    }
}

internal sealed class GameSynchronizationPausedException : Exception
{
    internal static void ThrowIfPaused(Func<bool>? syncEnabled)
    {
        // A null check function means there is no gate, so nothing is thrown.
        if (syncEnabled is not null && !syncEnabled()) throw new GameSynchronizationPausedException();
    }
}
