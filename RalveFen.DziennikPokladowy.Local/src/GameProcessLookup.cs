/*
 * Picks the game-process lookup for the current system: Windows gets its own implementation, Linux
 * one reading the given proc root (default /proc), and any other system throws
 * PlatformNotSupportedException.
 */
using System.Runtime.Versioning;

namespace RalveFen.DziennikPokladowy.Local;

internal readonly record struct GameProcessStamp(int Pid, long StartTime);

internal readonly record struct GameProcessCandidate(
    GameProcessStamp Identity,
    string Directory);

[SupportedOSPlatform("windows")]
[SupportedOSPlatform("linux")]
internal static class GameProcessLookup {
    internal static IGameProcessLookup Open(string procRoot = "/proc") =>
        OperatingSystem.IsWindows() ? new WindowsGameProcess() :
        OperatingSystem.IsLinux() ? new LinuxGameProcess(procRoot) :
        throw new PlatformNotSupportedException();
}
