/*
 * Defines the live-update contract: handlers subscribe to async events for each area (dashboard
 * feature, reading, fleet, game recording, game market, session liveness), each area has a
 * matching Request method, and some areas expose a revision string.
 */
using RalveFen.Core.GameRecording;

namespace RalveFen.Core.Realtime;

public interface ILiveUpdates
{
    event Func<LiveEvent, Task> Changed;
    event Func<Task> DashboardFeatureChanged;

    string DashboardFeatureRevision { get; }

    Task RequestDashboardFeatureAsync(CancellationToken ct = default);

    event Func<IReadOnlyList<Guid>, Task> ReadingChanged;

    string ReadingRevision { get; }

    Task RequestReadingAsync(CancellationToken ct = default);

    event Func<long, Task> FleetChanged;

    Task RequestFleetAsync(string? session, CancellationToken ct = default);

    event Func<Task> GameRecordingChanged;

    Task RequestGameRecordingAsync(string? session, CancellationToken ct = default);

    event Func<Task> GameMarketChanged;

    string GameMarketRevision { get; }

    Task RequestGameMarketAsync(CancellationToken ct = default);

    event Func<GameSessionLeaseSnapshot, Task> GameSessionLivenessChanged;

    /// <summary>
    /// session is non-nullable here, unlike the fleet and game recording requests, which accept
    /// null.
    /// </summary>
    Task RequestGameSessionLivenessAsync(string session, CancellationToken ct = default);

    Task StartAsync(CancellationToken ct = default);
}
