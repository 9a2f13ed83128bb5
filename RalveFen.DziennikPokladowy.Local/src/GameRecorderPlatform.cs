/*
 * Decides where recorder state is kept and which running game client's Game.log to follow. On
 * Linux both questions go to Linux-specific helpers. On Windows the answers come from the user
 * profile and the running-process list. Finding a log and Matches both use GameProcessLookup, and
 * a process is accepted only while its stamp still matches its directory.
 */
using System.Runtime.Versioning;
using RalveFen.Core.GameRecording;

namespace RalveFen.DziennikPokladowy.Local;

[SupportedOSPlatform("windows")]
[SupportedOSPlatform("linux")]
public static class GameRecorderPlatform {
    public static string StateDirectory() {
        if (OperatingSystem.IsLinux()) {
            return LinuxRecorderPaths.StateDirectory();
        }

        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // GetFolderPath can give a relative or empty path. Such a path is rejected, so the state
        // directory is never created relative to the working directory.
        if (!Path.IsPathFullyQualified(local)) {
            throw new IOException("Nie znaleziono lokalnego profilu użytkownika.");
        }

        return RecorderFiles.CreatePrivateDirectory(
            Path.Combine(local, "RalveFen", "DziennikPokladowy")).FullName;
    }

    public static string? FindGameLog(string channel) {
        if (OperatingSystem.IsLinux()) {
            return LinuxGameLogDiscovery.Find(channel);
        }

        if (!IsChannel(channel)) {
            throw new ArgumentException("Nieprawidłowy kanał gry.", nameof(channel));
        }

        var lookup = GameProcessLookup.Open();
        // The channel is compared, ignoring case, with the last segment of each process directory.
        // Taking two is enough to tell none, one and several clients apart.
        var candidates = lookup.Candidates()
            .Where(item => string.Equals(
                Path.GetFileName(item.Directory),
                channel,
                StringComparison.OrdinalIgnoreCase))
            .Take(2)
            .ToArray();
        if (candidates.Length > 1) {
            throw new IOException("Kilka uruchomionych klientów gry korzysta z tego kanału.");
        }

        if (candidates.Length == 0) {
            return null;
        }

        var candidate = candidates[0];
        var candidatePath = Path.Combine(candidate.Directory, "Game.log");
        // A missing Game.log, or one that is not a regular file, counts as not found rather than
        // as an error.
        if (!RecorderFiles.IsRegularFile(candidatePath)) {
            return null;
        }

        // The normalized path must still sit directly in the candidate directory, and the process
        // must still match its stamp. Otherwise null is returned, which drops a path that
        // normalizes elsewhere or a client that exited since the listing.
        var normalized = RecorderFiles.NormalizedPath(candidatePath);
        if (!string.Equals(
                Path.GetDirectoryName(normalized),
                candidate.Directory,
                StringComparison.OrdinalIgnoreCase) ||
            !lookup.Matches(candidate.Identity, candidate.Directory)) {
            return null;
        }

        return normalized;
    }

    [SupportedOSPlatform("windows")]
    public static bool CanApplyWindowsUpdate() => !WindowsGameProcess.HasPotentialGameInSession();

    /// <summary>
    /// Reports whether <paramref name="identity"/> names a currently alive instance of the game
    /// started from <paramref name="gameDirectory"/>.
    /// </summary>
    public static bool Matches(GameProcessIdentity identity, string gameDirectory) {
        // Zero or negative values fail before any lookup. The identity read back for the stamp
        // must equal the given one before the directory check runs.
        var stamp = new GameProcessStamp(identity.ProcessId, identity.StartTicks);
        return identity.ProcessId > 0 &&
               identity.StartTicks > 0 &&
               new GameSessionLifetime("/proc").Identity(stamp) == identity &&
               GameProcessLookup.Open().Matches(stamp, gameDirectory);
    }

    /// <summary>
    /// For example, "live-2" passes, "-live" fails on its first character, and empty or
    /// 33-character values fail the length check.
    /// </summary>
    internal static bool IsChannel(string? value) =>
        value is { Length: > 0 and <= 32 } &&
        char.IsAsciiLetterOrDigit(value[0]) &&
        value.All(character => char.IsAsciiLetterOrDigit(character) || character == '-');
}
