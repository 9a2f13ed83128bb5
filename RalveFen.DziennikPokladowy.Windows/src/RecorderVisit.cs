/*
 * Pairs a notice callback with the capture task that it runs.
 */
using RalveFen.DziennikPokladowy.Local;

internal sealed record RecorderVisit(
    Action<GameLogWatchNotice> Observe,
    Func<CancellationToken, Task> RunAsync);
