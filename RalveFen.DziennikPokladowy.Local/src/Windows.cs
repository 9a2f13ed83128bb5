namespace RalveFen.DziennikPokladowy.Local;

/// <summary>Win32 values used by the Windows process checks.</summary>
internal static class Windows
{
    internal const uint ProcessQueryLimitedInformation = 0x1000;
    internal const int ErrorInvalidParameter = 87;
    internal const int ErrorInsufficientBuffer = 122;
    /// <summary>STILL_ACTIVE, the exit code a running process reports.</summary>
    internal const uint ProcessStillActive = 259;
}
