using System.Globalization;
using System.Runtime.Versioning;

namespace RalveFen.DziennikPokladowy.Local;

[SupportedOSPlatform("linux")]
internal sealed partial class LinuxGameProcess
{
    /// <summary>
    /// Reads one process from its /proc folder (procRoot/pid unless given). It counts only when it
    /// runs as the recorder's own user, is not a zombie, its working folder gives the installation
    /// (the expected one when given) and that installation's Bin64 executable is mapped into it.
    /// </summary>
    private GameProcessCandidate? Read(int pid, string? expectedDirectory, string? directory)
    {
        directory ??= Path.Combine(procRoot, pid.ToString(CultureInfo.InvariantCulture));
        try
        {
            var (owner, state) = ReadStatus(Path.Combine(directory, "status"));
            if (owner != uid || state is null or 'Z' or 'X' || ReadStartTime(directory) is not { } start)
                return Reject(pid);
            var stamp = new GameProcessStamp(pid, start);
            if (DirectoryFromWorkingDirectory(directory, expectedDirectory) is not { } installation ||
                expectedDirectory is not null && installation != expectedDirectory)
                return Reject(pid);
            // The maps scan is the costly part, so its proof for this process and folder is reused
            // until it expires.
            var now = time.GetTimestamp();
            if (mappedProof is not { } proof || proof.Process != stamp || proof.Directory != installation ||
                now >= proof.UntilTicks)
            {
                if (DirectoryFromMappedExecutable(directory) != installation) return Reject(pid);
                mappedProof = (stamp, installation,
                    now + (long)(MappedProofLifetime.TotalSeconds * time.TimestampFrequency));
            }
            return new GameProcessCandidate(stamp, installation);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // A process that exits while it is read, or one whose files are closed to us, is no
            // candidate.
            return Reject(pid);
        }
    }
}
