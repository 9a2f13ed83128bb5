using System.Runtime.Versioning;

namespace RalveFen.DziennikPokladowy.Local;

// protects bounded panel side files with the same current-user ACL as other recorder state.
[SupportedOSPlatform("windows")]
public static class WindowsPanelState
{
    // serializes mutually exclusive journal replacement and access creation across all recorder processes.
    public static FileStream? TryReserveOperation()
        => TryReserveOperation(GameRecorderPlatform.StateDirectory());
    internal static FileStream? TryReserveOperation(string stateDirectory)
    {
        // the unprivileged panel helper must not inherit permission to erase another local user's journal.
        var reservation = Path.Combine(stateDirectory, "panel-operation.lock");
        // FileShare.None makes a second opener hit a sharing violation and get null; the
        // reservation lasts while the caller holds the stream, and other IO errors propagate.
        try { return RecorderFiles.OpenPrivate(reservation,
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException error) when (RecorderFiles.IsSharingViolation(error))
        { return null; }
    }
    // accept only the runtime journal identities, never a traversed or device path from a panel command.

    public static string JournalPath(string value)
    {
        // checked before GetFullPath, so a relative value is never resolved against the working
        // directory.
        if (!Path.IsPathFullyQualified(value))
            throw new ArgumentException("Wymagana pełna ścieżka dziennika.");
        var full = Path.GetFullPath(value);
        var name = Path.GetFileName(full);
        // "journal-" is 8 characters and ".db" is 3, so the middle must be a 32-hex-digit GUID in
        // "N" form.
        if (!string.Equals(Path.GetDirectoryName(full), GameRecorderPlatform.StateDirectory(),
                StringComparison.OrdinalIgnoreCase)
            ||
            (name is not ("journal.db") &&
                (!name.StartsWith("journal-", StringComparison.Ordinal) ||
                 !name.EndsWith(".db", StringComparison.Ordinal) ||
                 !Guid.TryParseExact(name[8..^3], "N", out _))))
            throw new ArgumentException("Nieprawidłowa ścieżka dziennika.");
        // the reparse check runs only after name and directory have passed.
        WindowsRecorderFiles.RejectReparsePoints(full);
        return full;
    }

    // read back the one-line verdict; none published yet, or one over the publish limit, reads as empty.
    public static string ReadTerminalStatus(string database)
    {
        try
        {
            using var input = RecorderFiles.OpenPrivate(database + ".terminal-status",
                FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var bytes = new byte[8 * 1024 + 1];
            var length = input.ReadAtLeast(bytes, bytes.Length, throwOnEndOfStream: false);
            return length > 8 * 1024 ? "" : System.Text.Encoding.UTF8.GetString(bytes, 0, length);
        }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException)
        { return ""; }
    }

    public static void PublishTerminalStatus(string database, string status)
    {
        // replace only the redacted one-line verdict and leave global settings untouched.
        var bytes = System.Text.Encoding.UTF8.GetBytes(status);
        // a status over 8192 bytes is dropped silently and the previous verdict stays.
        if (bytes.Length > 8 * 1024) return;
        var path = database + ".terminal-status";
        var staging = path + ".tmp";
        // Best-effort: a locked or transiently missing journal directory
        // never crashes the service host.
        try
        {
            // the fixed staging name is truncated by FileMode.Create if a leftover exists.
            using (var output = RecorderFiles.OpenPrivate(staging,
                FileMode.Create, FileAccess.Write, FileShare.None))
                output.Write(bytes);
            // overwrite replaces the previous verdict in one move, so readers see either the old
            // or the new text.
            File.Move(staging, path, true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
}
