/*
 * Runs a capture loop that, every five seconds, makes sure a current device binding exists, picks
 * the journal database for that installation, and then either watches a discovered or remembered
 * game log or flushes pending events. A release request ends the loop, but when leaveIdleForUpdate
 * is supplied, release is honoured only while the journal has no open session. During a watch, a
 * monitor task and the capture task share one linked token source, and both are awaited before the
 * next pass. Local storage faults are reported once per burst, and the pass is retried.
 */
using System.Runtime.Versioning;
using Microsoft.Data.Sqlite;
using RalveFen.DziennikPokladowy.Capture;
using RalveFen.DziennikPokladowy.Local;
using RalveFen.DziennikPokladowy.Logs;
using RalveFen.DziennikPokladowy.Telemetry;

/// <summary>
/// Maintains capture while this device remains linked. A release request ends the capture cycle.
/// </summary>
[SupportedOSPlatform("windows")]
[SupportedOSPlatform("linux")]
internal static partial class LinkedRecorder
{
    /// <summary>
    /// Shared interval for the main loop's pauses, binding retries and the monitor's timer ticks.
    /// </summary>
    private static readonly TimeSpan Retry = TimeSpan.FromSeconds(5);

    internal static async Task RunAsync(
        Uri address,
        string defaultJournal,
        Func<string?> discover,
        Func<string, string, GameRememberedDevice, Func<bool>, RecorderVisit> createObserver,
        Func<bool> interruptForUpdate,
        Func<bool> switchRelease,
        CancellationToken ct,
        Func<GameRememberedDevice>? createDevice = null,
        Func<bool>? leaveIdleForUpdate = null)
    {
        using GameRememberedDevice device = createDevice?.Invoke() ?? new GameRememberedDevice(address);
        // Other journal*.db files are searched for in this directory before the first recording
        // for an installation.
        string state = Path.GetDirectoryName(defaultJournal)!;
        // Installation whose log was last saved; once it matches the current installation, the
        // check for other active journals is skipped.
        Guid? lastRecording = null;
        GameRememberedDevice.RecordingBinding? binding = null;
        string? database = null;
        RecorderDiagnostics? diagnostics = null;
        // The default value makes retention run on the first idle pass after each binding change.
        DateTimeOffset checkRetentionAt = default;
        // Shared by the loop and observeServer: set by a storage fault, and cleared by the next
        // clean pass or the next server notice.
        bool inputFailure = false;
        // Runs retention at most once an hour, e.g. a run at 10:00 sets the next allowed run to
        // 11:00, so a call at 10:30 returns at once; the time is set before the call, so a
        // swallowed failure also waits an hour.
        void KeepBounded(string journal)
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            if (now < checkRetentionAt) { return; }
            checkRetentionAt = now.AddHours(1);
            try { GameLogJournal.MaintainRetention(journal); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SqliteException) { }
        }
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Without leaveIdleForUpdate, a release request ends the loop at once; with it,
                // release is only checked further down, once no session is open.
                if (leaveIdleForUpdate is null && switchRelease()) { return; }
                // A missing binding and a stale one both lead to a reopen; the cached journal,
                // diagnostics and retention time are reset so a new installation gets its own
                // journal.
                if (binding?.IsCurrent() != true)
                {
                    binding?.Dispose();
                    // May return null after its two-minute limit; the loop then waits and tries
                    // again.
                    binding = await TryOpenBindingAsync(device, ct);
                    database = null;
                    diagnostics = null;
                    checkRetentionAt = default;
                }
                // Release is allowed here only when there is no journal or its status shows no
                // open session, so an open session is not cut off.
                if (leaveIdleForUpdate?.Invoke() == true)
                {
                    if (binding is not null && database is null) { database = DeviceJournal(defaultJournal, binding.InstallationId); }
                    if (database is null || !File.Exists(database) ||
                        !GameLogJournal.ReadStatus(database).OpenSessionStartedAt.HasValue)
                    {
                        if (switchRelease()) { return; }
                    }
                }
                if (binding is not null)
                {
                    Guid installation = binding.InstallationId;
                    try
                    {
                        database ??= DeviceJournal(defaultJournal, installation);
                        diagnostics ??= new RecorderDiagnostics(database);
                        string? log = discover();
                        // Retention is maintained only on passes where no live log was found.
                        if (log is null) { KeepBounded(database); }
                        // A freshly found log for an installation not yet recorded waits while any
                        // other journal has an active, reachable writer.
                        if (log is not null &&
                            lastRecording != installation &&
                            AnotherJournalIsActive(state, database))
                        {
                            await Task.Delay(Retry, ct);
                            continue;
                        }
                        if (log is not null)
                        {
                            RememberedGameLog.Save(database, log);
                            lastRecording = installation;
                        }
                        // Falls back to the remembered log, which SavedLog returns only while the
                        // journal has pending work.
                        string? journaled = log ?? SavedLog(database);
                        if (journaled is not null)
                        {
                            var context = new GameLogReplayContext(
                                installation,
                                "live",
                                new RalveFen.Core.GameRecording.GameBuild("LIVE", null, null));
                            // Both the observer and the pipeline read the pause through closures,
                            // so each sees its current state.
                            GameSynchronizationPause pause = new(database);
                            using JournalStorageHealth health = new(database);
                            using CancellationTokenSource recording = CancellationTokenSource.CreateLinkedTokenSource(ct);
                            // Started first; it cancels the recording token when the binding stops
                            // being current or an update interrupt is requested.
                            Task monitor = MonitorRecordingAsync(binding, interruptForUpdate, recording);
                            RecorderVisit terminal = createObserver(journaled, database, device,
                                () => pause.IsEnabled());
                            // The first notice after a storage fault records RecordingRestored
                            // once, and it also clears the flag.
                            void observeServer(GameLogWatchNotice notice)
                            {
                                terminal.Observe(notice);
                                if (inputFailure)
                                {
                                    inputFailure = false;
                                    diagnostics.Record(RecorderDiagnosticCode.RecordingRestored);
                                }
                                if (notice.Change is GameLogWatchChange.Ended or GameLogWatchChange.ApiSwitched)
                                {
                                    diagnostics.Record(notice.Change is GameLogWatchChange.Ended
                                        ? RecorderDiagnosticCode.GameEnded
                                        : RecorderDiagnosticCode.ApiSwitched);
                                }
                            }
                            void observeStorage(bool full)
                            {
                                health.Update(full);
                                diagnostics.Record(full ? RecorderDiagnosticCode.StorageFull : RecorderDiagnosticCode.StorageRestored);
                            }
                            // Capture runs alongside WatchAsync on the same token and is awaited
                            // in the finally block.
                            Task capture = terminal.RunAsync(recording.Token);
                            try
                            {
                                await GameSessionPipeline.WatchAsync(
                                    journaled,
                                    database,
                                    context,
                                    address,
                                    new TelemetryLiveSource(),
                                    () => pause.IsEnabled(),
                                    observeServer,
                                    recording.Token,
                                    observeStorage,
                                    leaveIdleForUpdate: leaveIdleForUpdate,
                                    linkedSince: binding.LinkedSince,
                                    diagnostics: diagnostics);
                            }
                            catch (OperationCanceledException) when (recording.IsCancellationRequested) { }
                            finally
                            {
                                // Cancelling first is needed because the monitor otherwise keeps
                                // ticking until the binding changes, so WhenAll would not finish
                                // after a normal return from WatchAsync.
                                await recording.CancelAsync();
                                await Task.WhenAll(monitor, capture);
                            }
                        }
                        else if (File.Exists(database) &&
                                 binding.IsCurrent() &&
                                 GameLogJournal.ReadStatus(database).PendingEvents > 0 &&
                                 new GameSynchronizationPause(database).IsEnabled())
                        {
                            using CancellationTokenSource flush =
                                CancellationTokenSource.CreateLinkedTokenSource(ct);
                            // This branch runs only with no log, a current binding, pending events
                            // and an enabled pause; the flush is capped at 15 seconds, and a
                            // timeout not caused by ct is swallowed so the loop goes on.
                            flush.CancelAfter(TimeSpan.FromSeconds(15));
                            try { await device.SynchronizeAsync(database, flush.Token); }
                            catch (OperationCanceledException) when (!ct.IsCancellationRequested && flush.IsCancellationRequested) { }
                        }
                        inputFailure = false; // Every source phase completed without a local storage fault.
                    }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SqliteException)
                    {
                        // Diagnostics may still be null if the fault came from choosing or opening
                        // the journal, so the record falls back to the default journal.
                        if (!inputFailure)
                        {
                            Console.Error.WriteLine("Zapis lokalny jest chwilowo niedostępny. Dziennik ponowi próbę.");
                            (diagnostics ?? new RecorderDiagnostics(defaultJournal))
                                .Record(RecorderDiagnosticCode.RecordingUnavailable);
                        }
                        inputFailure = true; // Diagnose one evidence burst, not every short retry.
                    }
                }
                // The continue after the other-journal check has already waited, so no pass runs
                // without a delay.
                await Task.Delay(Retry, ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        finally { binding?.Dispose(); }
    }

    /// <summary>
    /// The default journal is used when it does not exist yet or already belongs to this
    /// installation; otherwise the journal is journal-{id}.db beside it, with the id in N format
    /// (32 hex digits, no hyphens); an unreadable default counts as belonging to another
    /// installation.
    /// </summary>
    internal static string DeviceJournal(string defaultJournal, Guid installation)
    {
        if (!File.Exists(defaultJournal)) { return defaultJournal; }
        try { if (GameLogJournal.ReadInstallationId(defaultJournal) == installation) { return defaultJournal; } }
        catch (Exception exception) when (exception is IOException or SqliteException) { }
        return Path.Combine(Path.GetDirectoryName(defaultJournal)!, $"journal-{installation:N}.db");
    }

    /// <summary>
    /// Returns true for the first other journal that has an active writer whose panel status also
    /// reports it reachable; journals that cannot be read or parsed are skipped.
    /// </summary>
    private static bool AnotherJournalIsActive(string state, string database)
    {
        foreach (string other in Directory.EnumerateFiles(state, "journal*.db"))
        {
            if (other == database) { continue; }
            try
            {
                if (GameLogJournal.HasActiveWriter(other) &&
                    GameLogJournal.ReadPanelStatus(other).WriterReachable)
                {
                    return true;
                }
            }
            catch (Exception exception) when (exception is IOException or SqliteException or System.Text.Json.JsonException)
            {
            }
        }
        return false;
    }

    /// <summary>Returns the remembered log while work is pending. It must still exist
    /// unless the journal has an open session.</summary>
    private static string? SavedLog(string database)
    {
        if (!File.Exists(database)) { return null; }
        if (!GameLogJournal.HasPendingWork(database)) { return null; }
        string? saved = RememberedGameLog.Read(database);
        return saved is not null && (File.Exists(saved) || GameLogJournal.ReadStatus(database).OpenSessionStartedAt.HasValue) ? saved : null;
    }

    /// <summary>
    /// Checks once straight away and then on every Retry tick; it returns quietly when the
    /// recording source is cancelled by the loop.
    /// </summary>
    private static async Task MonitorRecordingAsync(
        GameRememberedDevice.RecordingBinding binding,
        Func<bool> interruptForUpdate,
        CancellationTokenSource recording)
    {
        using PeriodicTimer timer = new(Retry);
        try
        {
            do
            {
                if (!binding.IsCurrent() || interruptForUpdate?.Invoke() == true)
                {
                    await recording.CancelAsync();
                    return;
                }
            }
            while (await timer.WaitForNextTickAsync(recording.Token));
        }
        catch (OperationCanceledException) when (recording.IsCancellationRequested) { }
    }

    /// <summary>
    /// Owns its own device instance, which is disposed when the status watcher returns.
    /// </summary>
    internal static async Task WatchDeviceStatusAsync(
        Uri address,
        Action<Guid> requestUpdate,
        Func<CancellationToken, Task> onRevoked,
        CancellationToken ct,
        Action<Guid>? recordRevoked = null)
    {
        using GameRememberedDevice device = new(address);
        await DeviceStatusWatcher.WatchAsync(address, requestUpdate, onRevoked, ct, device, recordRevoked);
    }

    /// <summary>
    /// Caps the whole attempt, retries included, at two minutes under ct, writes errors to stderr
    /// and retries every Retry interval.
    /// </summary>
    internal static async Task<GameRememberedDevice.RecordingBinding?> TryOpenBindingAsync(
        GameRememberedDevice device, CancellationToken ct)
    {
        using CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(TimeSpan.FromMinutes(2));
        return await TryOpenBindingAsync(device, Console.Error, limit.Token, Retry);
    }

    /// <summary>
    /// Null when the device has no approved link, or when ct ends first. An unreadable
    /// credential store or an unreachable site is reported once and tried again after retry.
    /// </summary>
    internal static async Task<GameRememberedDevice.RecordingBinding?> TryOpenBindingAsync(
        GameRememberedDevice device, TextWriter errors, CancellationToken ct, TimeSpan retry)
    {
        bool reported = false;
        try
        {
            while (true)
            {
                // A cancellation that does not come from ct, such as an HTTP timeout, is treated
                // like any other retryable failure.
                try { return await device.OpenRecordingBindingAsync(ct); }
                catch (Exception exception) when (!ct.IsCancellationRequested &&
                    exception is IOException or UnauthorizedAccessException or HttpRequestException or OperationCanceledException)
                {
                    // Only the first failure is printed; later retries stay silent until a binding
                    // opens or ct ends.
                    if (!reported)
                    {
                        errors.WriteLine($"Nie udało się odczytać połączenia ze RalveFenem. Dziennik ponowi próbę. ({exception.Message})");
                    }
                    reported = true;
                }
                await Task.Delay(retry, ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return null; }
    }

}
