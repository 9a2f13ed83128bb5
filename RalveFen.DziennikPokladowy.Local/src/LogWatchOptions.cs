/*
 * Settings for log watching: the proc root, polling and debounce intervals, and optional clock,
 * proof and checkpoint intervals.
 */
namespace RalveFen.DziennikPokladowy.Local;

internal sealed record LogWatchOptions(
    string ProcRoot,
    TimeSpan PollInterval,
    TimeSpan Debounce,
    TimeProvider? Clock = null,
    TimeSpan? ProofInterval = null,
    TimeSpan? CheckpointInterval = null);
