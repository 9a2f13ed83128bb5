/*
 * Finds Game.log of a running game client on Linux by scanning process entries through
 * LinuxGameProcess. A candidate counts only if its installation directory name equals the channel
 * (ignoring case) and the directory holds Bin64 with the game executable. Exactly one candidate
 * must match. The log path is made canonical with libc realpath and accepted only if it stays in
 * that directory, is a regular file, and the process still matches.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace RalveFen.DziennikPokladowy.Local;

/// <summary>Wyszukuje Game.log uruchomionego klienta gry na podstawie bieżących procesów.</summary>
[SupportedOSPlatform("linux")]
public static class LinuxGameLogDiscovery
{
    [DllImport("libc")]
    private static extern IntPtr realpath(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path, IntPtr output);

    [DllImport("libc")]
    private static extern void free(IntPtr pointer);

    public static bool IsChannel(string? value) => GameRecorderPlatform.IsChannel(value);

    /// <summary>Zwraca znormalizowaną ścieżkę zgodną z procesem; null oznacza brak lub niejednoznaczny kandydat.</summary>
    public static string? Find(string channel) => Find(channel, "/proc");

    internal static string? Find(string channel, string procRoot)
    {
        if (!IsChannel(channel))
            throw new ArgumentException("Podaj nazwę kanału gry, np. LIVE.", nameof(channel));
        var processes = new LinuxGameProcess(procRoot);
        var matches = processes.Candidates()
            .Where(candidate => string.Equals(Path.GetFileName(candidate.Directory), channel,
                StringComparison.OrdinalIgnoreCase) &&
                LinuxLogFileIdentity.IsRegularFile(Path.Combine(candidate.Directory, "Bin64",
                    "StarCitizen.exe")))
            .Take(2).ToArray();
        if (matches.Length > 1)
            throw new IOException("Znaleziono kilka uruchomionych klientów w tym kanale. Podaj ścieżkę do Game.log ręcznie.");
        if (matches.Length == 0) return null;
        var candidate = matches[0];
        var log = NormalizedPath(Path.Combine(candidate.Directory, "Game.log"));
        // Comparing the resolved parent with the candidate rejects a Game.log that links
        // elsewhere. The final Matches reads the process again to catch one that exited or
        // changed.
        return Path.GetDirectoryName(log) == candidate.Directory &&
            LinuxLogFileIdentity.IsRegularFile(log) && processes.Matches(candidate.Identity, candidate.Directory)
                ? log : null;
    }

    /// <summary>Zapewnia zgodność porównań procesu ze ścieżkami zapisanymi w używanym systemie plików.</summary>
    internal static string NormalizedPath(string path)
    {
        // realpath is tried on the whole path first. If that fails, for example because the file
        // does not exist, a symlink is followed through .NET and only the parent directory is
        // resolved, keeping the file name.
        var full = Path.GetFullPath(path);
        if (Resolve(full) is { } resolved) return resolved;
        var link = new FileInfo(full);
        if (link.LinkTarget is not null && link.ResolveLinkTarget(returnFinalTarget: true) is { } target)
            full = target.FullName;
        var parent = Path.GetDirectoryName(full);
        if (parent is not null && Resolve(parent) is { } normalized)
            return Path.Combine(normalized, Path.GetFileName(full));
        return full;
    }

    private static string? Resolve(string path)
    {
        // With a null buffer, realpath allocates the result, which is copied and then released
        // with libc free.
        var resolved = realpath(path, IntPtr.Zero);
        if (resolved == IntPtr.Zero) return null;
        try { return Marshal.PtrToStringUTF8(resolved); }
        finally { free(resolved); }
    }
}
