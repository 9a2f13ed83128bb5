using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.Versioning;
using Microsoft.AspNetCore.SignalR;
using RalveFen.Core.GameRecording;
using RalveFen.DziennikPokladowy.Logs;
using RalveFen.DziennikPokladowy.Telemetry;

namespace RalveFen.DziennikPokladowy.Local;

/// <summary>
/// The live pipeline of one recording: the game's sessions and Game.log go into the device's
/// journal, the local telemetry of an open session into the same journal, and while sending is
/// enabled the journal and the session's liveness go out to the site.
/// </summary>
[SupportedOSPlatform("linux")]
[SupportedOSPlatform("windows")]
public static class GameSessionPipeline
{
    /// <summary>
    /// Returns when ct ends, or, with leaveIdleForUpdate, once no game runs and the callback
    /// allows the recorder to go idle. A local storage fault of any part ends the whole pipeline
    /// and is rethrown.
    /// </summary>
    public static async Task WatchAsync(
        string log,
        string database,
        GameLogReplayContext context,
        Uri address,
        TelemetryLiveSource telemetry,
        Func<bool> syncEnabled,
        Action<GameLogWatchNotice> onNotice,
        CancellationToken ct,
        Action<bool> storageFull,
        Func<bool>? leaveIdleForUpdate = null,
        DateTimeOffset? linkedSince = null,
        RecorderDiagnostics? diagnostics = null)
    {
        var storage = new GameJournalWriteRetry(storageFull);
        var directory = Path.GetDirectoryName(GameLogJournal.NormalizeSourcePath(log))!;
        using var journal = GameLogJournal.Open(log, database, context);
        using var device = new GameRememberedDevice(address);
        using var pipeline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        using var wake = new SemaphoreSlim(0, 1);
        var gate = new Lock();
        // The session whose liveness is sent, and the end of a session still to be reported.
        GameObservedSession? live = null;
        GameSessionLeaseUpdate? ended = null;
        CancellationTokenSource? reading = null;
        var telemetryTask = Task.CompletedTask;

        void Wake()
        {
            try { wake.Release(); }
            catch (SemaphoreFullException) { }
        }

        // A local fault in a background part stops the watcher too, so it surfaces at once.
        async Task Guard(Func<Task> part)
        {
            try { await part(); }
            catch (OperationCanceledException) when (pipeline.IsCancellationRequested) { }
            catch
            {
                await pipeline.CancelAsync();
                throw;
            }
        }

        // Samples are read with the session's own context, which carries the build the watcher
        // resolved for the running client; the source reads nothing for an unverified build.
        async Task RecordTelemetryAsync(GameObservedSession session, Task previous, CancellationTokenSource stop)
        {
            using (stop)
            {
                await previous;
                // The source itself reports a lost endpoint and reconnects until stop ends it.
                try
                {
                    await foreach (var sample in telemetry.ReadAsync(session.Context, stop.Token))
                    {
                        if (await storage.RunAsync(() => journal.AppendLiveTelemetry(session, sample), stop.Token))
                            Wake();
                    }
                }
                // The session ended or the pipeline stopped.
                catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
            }
        }

        void StopTelemetry()
        {
            // A reading that has already ended has disposed its source.
            try { reading?.Cancel(); }
            catch (ObjectDisposedException) { }
            reading = null;
        }

        void Observe(GameLogWatchNotice notice)
        {
            if (notice.Change is GameLogWatchChange.Started or GameLogWatchChange.Resumed)
            {
                if (notice.Change == GameLogWatchChange.Started)
                    diagnostics?.Record(RecorderDiagnosticCode.GameStarted);
                lock (gate) live = notice.Session;
                StopTelemetry();
                if (TelemetryPresenceReplay.Supports(notice.Session.Context.Build))
                {
                    var stop = CancellationTokenSource.CreateLinkedTokenSource(pipeline.Token);
                    reading = stop;
                    var previous = telemetryTask;
                    telemetryTask = Guard(() => RecordTelemetryAsync(notice.Session, previous, stop));
                }
            }
            else if (notice.Change == GameLogWatchChange.Ended)
            {
                lock (gate)
                {
                    live = null;
                    ended = new GameSessionLeaseUpdate(notice.Session.Context.SessionId, null);
                }
                StopTelemetry();
            }
            Wake();
            onNotice(notice);
        }

        async Task SendAsync()
        {
            GameLiveQueueDelivery? delivery = null;
            var provedAt = DateTimeOffset.MinValue;
            var token = pipeline.Token;
            try
            {
                while (true)
                {
                    // Wakes on every saved change, and at least once per liveness interval.
                    await wake.WaitAsync(GameSessionLiveness.ProofInterval, token);
                    GameSessionLeaseUpdate? lease;
                    GameObservedSession? session;
                    lock (gate)
                    {
                        lease = ended;
                        ended = null;
                        session = live;
                    }
                    var now = DateTimeOffset.UtcNow;
                    // Liveness is proved at most twice per interval, and only while the session's
                    // own process still runs from the game's folder.
                    if (lease is null && session is not null && now - provedAt >= GameSessionLiveness.ProofInterval / 2
                        && GameRecorderPlatform.Matches(session.Process, directory))
                    {
                        lease = new GameSessionLeaseUpdate(session.Context.SessionId, now);
                        provedAt = now;
                    }
                    if (!syncEnabled()) continue;
                    try
                    {
                        delivery ??= await device.OpenLiveDeliveryAsync(context.InstallationId, token);
                        if (delivery is null) continue;
                        if (lease is not null)
                        {
                            using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
                            limit.CancelAfter(TimeSpan.FromSeconds(10));
                            await delivery.UpdateLivenessAsync(lease, limit.Token, syncEnabled);
                        }
                        diagnostics?.ObserveSync(await delivery.DrainAsync(journal, token, storage: storage, syncEnabled: syncEnabled));
                    }
                    catch (GameSynchronizationPausedException) { }
                    catch (Exception error) when (!token.IsCancellationRequested && error is IOException
                        or HttpRequestException or HubException or WebSocketException or TimeoutException
                        or OperationCanceledException or InvalidOperationException)
                    {
                        // Unsent events stay queued; the channel is opened afresh on the next pass.
                        var (pending, blocked) = journal.QueueCounts();
                        diagnostics?.ObserveSync(new GameSyncResult(GameSyncStatus.RetryLater, 0, pending, blocked));
                        var failed = delivery;
                        delivery = null;
                        if (failed is not null)
                        {
                            try { await failed.DisposeAsync(); }
                            catch (Exception closing) when (closing is IOException or WebSocketException or OperationCanceledException) { }
                        }
                    }
                }
            }
            finally
            {
                if (delivery is not null) await delivery.DisposeAsync();
            }
        }

        // Events left from an earlier run are sent at once.
        Wake();
        var sending = Guard(SendAsync);
        try
        {
            await GameLogWatcher.WatchLifecycleAsync(
                log,
                context,
                journal,
                Observe,
                pipeline.Token,
                storage,
                leaveIdleForUpdate,
                linkedSince);
        }
        finally
        {
            await pipeline.CancelAsync();
            StopTelemetry();
            await Task.WhenAll(sending, telemetryTask);
        }
    }
}
