using System.Diagnostics;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using RalveFen.Core.GameRecording;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace RalveFen.DziennikPokladowy.Local;

// resolve the exact StarCitizen process by start identity and normalized executable image path.
[SupportedOSPlatform("windows")]
internal sealed class WindowsGameProcess : IGameProcessLookup
{
    [DllImport("kernel32.dll", SetLastError = true)]
    // read-only process identity queries require only limited rights and do not read game memory.
    private static extern SafeProcessHandle OpenProcess(uint access, bool inheritHandle, int processId);
    [DllImport("advapi32.dll")]
    // request only TOKEN_QUERY; this is enough for the stable SID-equality authorization check.
    private static extern bool OpenProcessToken(SafeProcessHandle process, uint access,
        out SafeAccessTokenHandle token);
    [DllImport("advapi32.dll")]
    // class 12 is TokenSessionId and returns the owning Windows logon session.
    private static extern bool GetTokenInformation(SafeAccessTokenHandle token,
        int informationClass, out int information, int length, out int returnedLength);
    [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW", ExactSpelling = true,
        CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(SafeProcessHandle process, uint flags,
        StringBuilder image, ref int length);
    [DllImport("kernel32.dll")]
    private static extern bool GetProcessTimes(SafeProcessHandle process, out long creation,
        out long exit, out long kernelTime, out long userTime);
    [DllImport("kernel32.dll")]
    private static extern bool GetExitCodeProcess(SafeProcessHandle process, out uint exitCode);
    // capturing this windowsidentity user SID and session makes ordinary pid reuse benign.
    private readonly SecurityIdentifier? user;
    private readonly int session;
    internal WindowsGameProcess()
    {
        // identity.User can be null, and Read then rejects every process.
        using var identity = WindowsIdentity.GetCurrent();
        using var current = Process.GetCurrentProcess();
        user = identity.User;
        session = current.SessionId;
    }

    // treat an unidentifiable process with this service's executable name as potentially in control.
    // waiting in the host is safer than treating a transient process-enumeration failure as game exit.
    internal static bool HasPotentialGameInSession()
    {
        using var current = Process.GetCurrentProcess();
        // this check uses name and session only, not the owning user, so any StarCitizen in this
        // session counts.
        var candidates = Process.GetProcessesByName("StarCitizen");
        try
        {
            foreach (var candidate in candidates)
                if (candidate.SessionId == current.SessionId) return true;
            return false;
        }
        catch (Exception error) when (error is InvalidOperationException or
            System.ComponentModel.Win32Exception)
        {
            return true;
        }
        finally
        {
            // Process objects are disposed even after the early return inside the loop.
            foreach (var candidate in candidates) candidate.Dispose();
        }
    }

    // query by the process handle, then compare the exact creation FILETIME.
    // a zero exit time distinguishes a still-running StarCitizen.exe from one that has exited.
    internal static bool CouldStillBeRunning(GameProcessStamp stamp)
    {
        using var process = OpenProcess(Windows.ProcessQueryLimitedInformation, false, stamp.Pid);
        if (process.IsInvalid)
            return Marshal.GetLastPInvokeError() != Windows.ErrorInvalidParameter;
        // a failed time query also assumes running, while a different creation time means the pid
        // was reused and returns false.
        return !GetProcessTimes(process, out var creation, out var exit, out _, out _) ||
            (creation == stamp.StartTime && exit == 0);
    }

    // recreate the process-start timestamp only after proving that the image is StarCitizen.exe.
    public GameProcessStamp? Find(string gameDirectory)
    {
        // Take(2) stops enumeration at a second match; two or more matches give null instead of a
        // guess.
        var matches = Candidates(gameDirectory).Take(2).ToArray();
        return matches.Length == 1 ? matches[0].Identity : null;
    }
    // enumerate by executable name, then require one normalized Bin64\..\StarCitizen.exe path.
    public IEnumerable<GameProcessCandidate> Candidates(string? expectedDirectory = null)
    {
        var processes = Process.GetProcessesByName("StarCitizen");
        try
        {
            // the iterator is lazy; abandoning it, as Take(2) does, still runs the finally and
            // disposes every Process.
            foreach (var candidate in processes)
                if (Read(candidate.Id, expectedDirectory) is { } stamp)
                    yield return stamp;
        }
        finally
        {
            foreach (var candidate in processes) candidate.Dispose();
        }
    }

    // pass the known install root so the synchronizer can recompute an exact identity.
    public bool Matches(GameProcessStamp process, string gameDirectory) =>
        Read(process.Pid, gameDirectory)?.Identity == process;

    // recompute both its creation timestamp and its path; matching the pid alone is insufficient.
    public bool Matches(GameProcessStamp process) => Read(process.Pid, null)?.Identity == process;

    private GameProcessCandidate? Read(int pid, string? expectedDirectory)
    {
        using var process = OpenProcess(Windows.ProcessQueryLimitedInformation, false, pid);
        // without a captured user SID no process can be authorized.
        if (process.IsInvalid || user is null)
            return null;
        // authorize the session recorded for this process, not whatever session owns the service now.
        if (!OpenProcessToken(process, 8, out var token))
            return null;
        using (token)
        {
            // 4 is the size of the int that receives the session id.
            if (!GetTokenInformation(token, 12, out var sessionId, 4, out _) ||
                sessionId != session)
                return null;
            using var identity = new WindowsIdentity(token.DangerousGetHandle());
            // the token's user SID must equal the service's user SID; another account in the same
            // session is rejected.
            if (identity.User != user)
                return null;
        }
        // use the Unicode native buffer and retry once only if the normal path buffer was too small.
        var image = new StringBuilder(512);
        var imageLength = image.Capacity;
        if (!QueryFullProcessImageName(process, 0, image, ref imageLength))
        {
            if (Marshal.GetLastPInvokeError() != Windows.ErrorInsufficientBuffer)
                return null;
            image.EnsureCapacity(32768);
            imageLength = image.Capacity;
            if (!QueryFullProcessImageName(process, 0, image, ref imageLength))
                return null;
        }
        try
        {
            // resolve any symlink or redirector in the full image path before the trust comparison.
            var path = WindowsRecorderFiles.FinalPath(image.ToString());
            if (!string.Equals(Path.GetFileName(path), "StarCitizen.exe",
                StringComparison.OrdinalIgnoreCase))
                return null;
            // the image must be …\Bin64\StarCitizen.exe; for D:\Games\LIVE\Bin64\StarCitizen.exe
            // the root is D:\Games\LIVE.
            var bin64 = Path.GetDirectoryName(path);
            if (bin64 is null || !string.Equals(Path.GetFileName(bin64), "Bin64",
                StringComparison.OrdinalIgnoreCase))
                return null;
            var root = Path.GetDirectoryName(bin64);
            // the expected directory is compared case-insensitively against the resolved root,
            // without further normalization.
            if (root is null ||
                (expectedDirectory is not null &&
                    !string.Equals(expectedDirectory, root, StringComparison.OrdinalIgnoreCase)))
                return null;
            // a positive creation time, zero exit time and STILL_ACTIVE exit code are all required
            // before the identity is built.
            if (!GetProcessTimes(process, out var start, out var exit, out _, out _) ||
                start <= 0 || exit != 0 ||
                !GetExitCodeProcess(process, out var code) ||
                code != Windows.ProcessStillActive)
                return null;
            // identity is the pid together with its creation FILETIME.
            return new(new(pid, start), root);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or
            System.Security.SecurityException)
        {
            return null;
        }
    }
}
