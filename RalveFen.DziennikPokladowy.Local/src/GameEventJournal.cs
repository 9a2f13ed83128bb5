/*
 * Holds the shared data types of the local journal: an IOException raised when the game log
 * changes mid-read, a queued event with its JSON and observation time, retention limits with a
 * range check, and a status snapshot.
 */
using RalveFen.DziennikPokladowy.Logs;
using RalveFen.DziennikPokladowy.Telemetry;
using Microsoft.Data.Sqlite;
using System.Data.Common;
using RalveFen.Core.GameRecording;
using RalveFen.DziennikPokladowy.Local;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
#pragma warning disable IL2026, IL3050, IL2090, IL2075, IL2036, IL3053

namespace RalveFen.DziennikPokladowy.Local;

/// <summary>
/// Deriving from IOException means any handler catching IOException also catches this case.
/// </summary>
internal sealed class GameLogChangedException()
    : IOException("Game.log zmienił się podczas odczytu. Poprzedni zapis pozostaje w bazie.");

internal sealed record PendingGameEvent(string EventId, string Json, string ObservedAt);

public sealed record JournalRetention(int Days = 30, int Megabytes = 100)
{
    /// <summary>
    /// Both bounds are inclusive, so the defaults of 30 days and 100 MB pass, while 0 days or 2000
    /// MB fail.
    /// </summary>
    public bool IsValid => Days is >= 1 and <= 365 && Megabytes is >= 10 and <= 1024;
}
public sealed record DziennikPokladowyStatus(
    long JournalBytes,
    long WalBytes,
    long PendingEvents,
    long BlockedEvents,
    DateTimeOffset? OldestPendingAt,
    DateTimeOffset? LastGameLogEventAt,
    DateTimeOffset? LastTelemetryEventAt,
    bool? LastReportedTelemetryAvailable,
    DateTimeOffset? LastTelemetryAvailabilityAt,
    DateTimeOffset? OpenSessionStartedAt,
    DateTimeOffset? LastProcessCheckAt)
{
    /// <summary>
    /// These init-only values sit outside the positional constructor, so they stay null unless the
    /// creator sets them.
    /// </summary>
    public GameBuild? OpenSessionBuild { get; init; }
    public DziennikPokladowySessionTelemetry? CurrentSessionTelemetry { get; init; }
    public DateTimeOffset? LastEntryAt { get; init; }
    public DateTimeOffset? LastDeliveryAttemptAt { get; init; }
    public DateTimeOffset? LastDeliveryAcknowledgedAt { get; init; }
}
/// <summary>
/// A null ReportedAvailable means no report was seen, which is distinct from an explicit false.
/// </summary>
public sealed record DziennikPokladowySessionTelemetry(bool? ReportedAvailable, DateTimeOffset? AvailabilityAt, DateTimeOffset? LastObservationAt);
