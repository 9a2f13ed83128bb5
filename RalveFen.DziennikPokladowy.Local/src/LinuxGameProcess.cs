/*
 * Lists processes under a /proc-style root and works out, for each one, the game installation
 * directory that holds Bin64 with the executable. The directory comes from the process's working
 * directory or from executable mappings in its maps file, checked against the device and inode of
 * the file on disk. The uid of the recorder's own process is read once at construction.
 * mappedProof holds a process stamp, a directory and an expiry tick count, and Reject clears it
 * when it refers to the rejected pid.
 */
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text;

namespace RalveFen.DziennikPokladowy.Local;

/// <summary>Odnajduje procesy gry w /proc i ustala ich katalog instalacji.</summary>
[SupportedOSPlatform("linux")]
internal sealed partial class LinuxGameProcess(string procRoot,
    System.TimeProvider? clock = null) : IGameProcessLookup
{
    private const string ExecutableName = "StarCitizen.exe";
    /// <summary>
    /// A maps file larger than 1 MiB is not parsed.
    /// </summary>
    private const int MaximumMapsBytes = 1024 * 1024;
    private static readonly TimeSpan MappedProofLifetime = TimeSpan.FromSeconds(10);
    private readonly System.TimeProvider time = clock ?? System.TimeProvider.System;
    /// <summary>
    /// The uid comes from the recorder's own "self" entry; construction throws IOException if no
    /// Uid line is found.
    /// </summary>
    private readonly string uid = ReadStatus(Path.Combine(procRoot, "self", "status")).Uid
                                 ?? throw new IOException(
                                     "Nie można ustalić właściciela rejestratora z metadanych procesu.");

    private (GameProcessStamp Process, string Directory, long UntilTicks)? mappedProof;

    public GameProcessStamp? Find(string gameDirectory)
    {
        var matches = Candidates(gameDirectory).Take(2).ToArray();
        // Zero processes, or more than one, for the same directory give null.
        if (matches.Length != 1) return null;
        return matches[0].Identity;
    }

    /// <summary>Wylicza procesy z numerycznych katalogów /proc.</summary>
    public IEnumerable<GameProcessCandidate> Candidates(string? expectedDirectory = null)
    {
        foreach (var directory in Directory.EnumerateDirectories(procRoot))
        {
            // Only positive decimal names are pids, and NumberStyles.None rejects signs and
            // spaces, so names like "self" or "-1" are skipped.
            if (!int.TryParse(Path.GetFileName(directory.AsSpan()),
                    NumberStyles.None, CultureInfo.InvariantCulture, out var pid) || pid <= 0)
                continue;
            if (Read(pid, expectedDirectory, directory) is { } candidate) yield return candidate;
        }
    }

    public bool Matches(GameProcessStamp process, string gameDirectory)
    {
        if (Read(process.Pid, gameDirectory, directory: null) is { } exact
            && exact.Identity == process)
            return exact.Directory == gameDirectory;
        return false;
    }

    public bool Matches(GameProcessStamp process) =>
        Read(process.Pid, expectedDirectory: null, directory: null) is { } exact
        && exact.Identity == process;

    private GameProcessCandidate? Reject(int pid)
    {
        if (mappedProof?.Process.Pid == pid) mappedProof = null;
        return null;
    }

    private static long? ReadStartTime(string directory)
    {
        var stat = File.ReadAllText(Path.Combine(directory, "stat"));
        // The command name in parentheses may contain spaces or ')', so splitting starts after the
        // last ')'. Index 19 then lands on field 22 of stat, the process start time.
        var close = stat.LastIndexOf(')');
        if (close < 0) return null;
        var fields = stat[(close + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return fields.Length > 19 && long.TryParse(fields[19], NumberStyles.None,
            CultureInfo.InvariantCulture, out var start) && start > 0 ? start : null;
    }

    /// <summary>Ustala katalog instalacji z bieżącego katalogu roboczego procesu.</summary>
    private static string? DirectoryFromWorkingDirectory(string process, string? expected)
    {
        DirectoryInfo? workingDirectory;
        try
        {
            workingDirectory = new DirectoryInfo(Path.Combine(process, "cwd")).ResolveLinkTarget(returnFinalTarget: true)
                as DirectoryInfo;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return null; }
        if (workingDirectory is null || !workingDirectory.Exists) return null;
        var cwd = LinuxGameLogDiscovery.NormalizedPath(workingDirectory.FullName);
        // A working directory equal to the expected one is accepted at once.
        if (cwd == expected) return cwd;
        // If the working directory is Bin64, its parent is the candidate. Otherwise the directory
        // itself must be an installation whose Bin64 holds the executable.
        if (Path.GetFileName(cwd).Equals("Bin64", StringComparison.OrdinalIgnoreCase))
            return InstallationDirectory(Path.Combine(cwd, ExecutableName));
        return InstallationDirectory(Path.Combine(cwd, "Bin64", ExecutableName)) != cwd ? null : cwd;
    }

    private static string? DirectoryFromMappedExecutable(string process)
    {
        using var stream = File.OpenRead(Path.Combine(process, "maps"));
        var bytes = ArrayPool<byte>.Shared.Rent(MaximumMapsBytes + 1);
        try
        {
            // Reading one byte past the limit tells a file of exactly 1 MiB apart from a larger
            // one.
            var length = stream.ReadAtLeast(bytes.AsSpan(0, MaximumMapsBytes + 1),
                MaximumMapsBytes + 1, throwOnEndOfStream: false);
            if (length > MaximumMapsBytes) return null;
            string? match = null;
            foreach (var line in Encoding.UTF8.GetString(bytes, 0, length).AsSpan().EnumerateLines())
            {
                if (!line.EndsWith(ExecutableName.AsSpan(), StringComparison.OrdinalIgnoreCase)) continue;
                if (MappedInstallation(line.ToString()) is not { } candidate) continue;
                // Mappings that point at two different installations make the result ambiguous, so
                // null is returned.
                if (match is not null && match != candidate) return null;
                match = candidate;
            }
            return match;
        }
        finally { ArrayPool<byte>.Shared.Return(bytes); }
    }

    private static string? MappedInstallation(string line)
    {
        // Splitting into at most six fields (address, permissions, offset, device, inode, path)
        // keeps spaces inside the path.
        var fields = line.Split(' ', 6, StringSplitOptions.RemoveEmptyEntries);
        // A mapping is accepted only if the last permission character is 'p' or 's', the path is
        // absolute with no escaped newline, and the inode is non-zero.
        if (fields.Length != 6 || fields[1] is not { Length: 4 } permissions ||
            permissions[3] is not ('p' or 's') ||
            !Path.IsPathFullyQualified(fields[5]) || fields[5].Contains("\\012", StringComparison.Ordinal) ||
            !ulong.TryParse(fields[4], NumberStyles.None, CultureInfo.InvariantCulture, out var inode) ||
            inode == 0)
            return null;
        var device = fields[3].Split(':', 2);
        // The device is "major:minor" in hex, so "08:02" gives 8 and 2.
        if (device.Length != 2 ||
            !uint.TryParse(device[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture,
                out var major) ||
            !uint.TryParse(device[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture,
                out var minor))
            return null;
        var installation = InstallationDirectory(fields[5]);
        // The file on disk must still have the mapped device and inode, so a file replaced after
        // mapping is rejected.
        return installation is not null && LinuxLogFileIdentity.Read(fields[5]) is { } identity &&
               identity.DeviceMajor == major && identity.DeviceMinor == minor && identity.Inode == inode
                ? installation : null;
    }

    private static string? InstallationDirectory(string executable)
    {
        var bin64 = Path.GetDirectoryName(executable);
        return bin64 is not null && Path.GetFileName(bin64).Equals("Bin64", StringComparison.OrdinalIgnoreCase) &&
               Path.GetFileName(executable).Equals(ExecutableName, StringComparison.OrdinalIgnoreCase) &&
               LinuxLogFileIdentity.IsRegularFile(executable) &&
               LinuxGameLogDiscovery.NormalizedPath(executable) == executable
            ? Path.GetDirectoryName(bin64!) : null;
    }

    private static (string? Uid, char? State) ReadStatus(string path)
    {
        string? uid = null;
        char? state = null;
        foreach (var line in File.ReadLines(path))
        {
            // Uid: real effective saved set filesystem. effective to właściwy właściciel procesu.
            if (line.StartsWith("Uid:", StringComparison.Ordinal))
                uid = line[4..].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                    .ElementAtOrDefault(1);
            if (line.StartsWith("State:", StringComparison.Ordinal) &&
                line[6..].Trim() is { Length: > 0 } value)
                state = value[0];
            // The loop stops as soon as both values are known.
            if (uid is not null && state is not null) break;
        }
        return (uid, state);
    }
}
