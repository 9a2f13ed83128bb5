using System.Text;

namespace RalveFen.DziennikPokladowy.Local;

public static partial class RememberedGameLog
{
    /// <summary>
    /// A missing side file gives null with unreadable false. A link, an oversized file, text that
    /// is not strict UTF-8, a path that is not fully qualified or a read failure gives null with
    /// unreadable true.
    /// </summary>
    public static string? Read(string database, out bool unreadable)
    {
        unreadable = false;
        var target = Path.GetFullPath(database) + ".live-log";
        try
        {
            if (OperatingSystem.IsWindows()) WindowsRecorderFiles.RejectReparsePoints(target);
            if (new FileInfo(target).LinkTarget is not null)
            {
                unreadable = true;
                return null;
            }
            using var file = RecorderFiles.OpenPrivate(target, FileMode.Open, FileAccess.Read, FileShare.Read);
            var bytes = new byte[MaximumBytes + 1];
            var length = file.ReadAtLeast(bytes, bytes.Length, throwOnEndOfStream: false);
            var value = length <= MaximumBytes ? Utf8.GetString(bytes, 0, length) : null;
            if (value is not null && Path.IsPathFullyQualified(value)) return value;
        }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or DecoderFallbackException)
        {
        }
        unreadable = true;
        return null;
    }
}
