/*
 * Immutable queue snapshot: pending and blocked counts, optional oldest timestamp, and an array of
 * recent diagnostic entries.
 */
namespace RalveFen.DziennikPokladowy.Local;

public sealed record DziennikPokladowyDiagnosticQueue(
    long Pending,
    long Blocked,
    DateTimeOffset? Oldest,
    RecorderDiagnosticEntry[] Recent);
