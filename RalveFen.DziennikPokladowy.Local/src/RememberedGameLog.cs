using System.Text;
using System.Runtime.Versioning;

namespace RalveFen.DziennikPokladowy.Local;

// persists only the absolute log file path Star Citizen itself supplies.
[SupportedOSPlatform("linux"), SupportedOSPlatform("windows")]
public static partial class RememberedGameLog
{
    // keep this bounded and UTF‑8 without a byte-order marker so all platforms share one form.
    private const int MaximumBytes = 128 * 1024;
    /// <summary>
    /// the second argument makes encoding throw on an unpaired surrogate instead of writing a
    /// replacement character.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);

    // let the runtime distinguish a missing optional side file from unreadable content.
    public static string? Read(string database) => Read(database, out _);

    public static void Save(string database, string discovered)
    {
        // the game's value is parsed from AppData; never operate on a relative or malformed path.
        if (!Path.IsPathFullyQualified(discovered))
            throw new ArgumentException("Wymagana jest pełna ścieżka logu gry.");

        // avoid pointless filesystem writes during launcher polling when the value is unchanged.
        if (string.Equals(Read(database, out var unreadable), discovered,
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) && !unreadable)
            return;

        // the side file sits beside the journal, so journal.db gets journal.db.live-log.
        var target = Path.GetFullPath(database) + ".live-log";
        var directory = Path.GetDirectoryName(target);
        RecorderFiles.CreatePrivateDirectory(directory);
        if (OperatingSystem.IsWindows()) WindowsRecorderFiles.RejectReparsePoints(target);
        // LinkTarget is null for a missing or ordinary file, so only an existing link is refused.
        if (new FileInfo(target).LinkTarget is not null)
            throw new IOException("Nieprawidłowy plik ścieżki gry.");
        var value = Utf8.GetBytes(discovered);
        // the limit of 131072 applies to encoded UTF-8 bytes, not characters.
        if (value.Length > MaximumBytes)
            throw new IOException("Zbyt długa ścieżka logu.");
        // publish a complete value; readers never see a truncated file or replacement character.
        var staging = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var file = RecorderFiles.OpenPrivate(staging,
                FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                file.Write(value);
                file.Flush(true);
            }
            File.Move(staging, target, true);
        }
        finally
        {
            // after a successful move the staging name no longer exists and this has nothing to
            // remove; after a failure it removes the partial file.
            File.Delete(staging);
        }
    }
}
