/*
 * Carries an update status message; when FailedAt is set, Problem turns it into an error
 * diagnostic entry.
 */
using RalveFen.DziennikPokladowy.Local;

namespace RalveFen.DziennikPokladowy.Windows;

internal sealed record WindowsUpdateStatus(
    string Message,
    DateTimeOffset? FailedAt = null,
    int? HResult = null)
{
    /// <summary>
    /// HResult is appended as eight hex digits: 5 gives "(0x00000005)".
    /// </summary>
    internal RecorderDiagnosticEntry? Problem => FailedAt is null
        ? null
        : new RecorderDiagnosticEntry(
            FailedAt.Value,
            "error",
            "Aktualizacja Dziennika",
            HResult is null ? Message : $"{Message} (0x{HResult.Value:X8})",
            "error");
}
