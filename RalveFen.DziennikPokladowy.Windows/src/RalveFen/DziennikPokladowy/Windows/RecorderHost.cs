/*
 * Runs the recorder's background work: a recording loop, a device-status watcher and an hourly
 * update check, all stopped through one cancellation source. Start launches the three tasks and
 * keeps their combined task in services, which StopAsync cancels and awaits. The recording loop
 * reruns LinkedRecorder.RunAsync until stop is requested. After listed I/O, SQLite, HTTP or Win32
 * failures it waits five seconds before retrying. When a release coincides with a ready update and
 * a panel reservation, it applies the update before freeing the reservation.
 */
using Microsoft.Data.Sqlite;
using RalveFen.DziennikPokladowy.Local;
using RalveFen.DziennikPokladowy.Capture;
using RalveFen.DziennikPokladowy.Capture.Windows;
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;

namespace RalveFen.DziennikPokladowy.Windows;

internal sealed class RecorderHost
{
    /// <summary>
    /// Resolved once when the type initializes and shared by every instance and by the static Open
    /// method.
    /// </summary>
    internal static readonly Uri Site = GameDevicePilotClient.ResolveSite();
    internal readonly WindowsUpdates Updates;
    /// <summary>
    /// Read by the recording loop on a thread-pool task when an update is applied, so volatile
    /// makes writes from other threads visible there.
    /// </summary>
    internal volatile bool Hidden;
    /// <summary>
    /// Raised from the status watcher's thread-pool task, so handlers do not run on the thread that
    /// called Start.
    /// </summary>
    internal event Action? DeviceRevoked;
    private readonly CancellationTokenSource stop = new();
    private readonly string defaultJournal = Path.Combine(
        GameRecorderPlatform.StateDirectory(),
        "journal.db");
    /// <summary>
    /// Lets ReadyForUpdate hold back updates during the first minute after construction.
    /// </summary>
    private readonly long startedAt = Stopwatch.GetTimestamp();
    /// <summary>
    /// Starts completed so StopAsync called before Start only cancels and returns.
    /// </summary>
    private Task services = Task.CompletedTask;

    internal RecorderHost() => Updates = new WindowsUpdates(stop.Token);

    internal void Start()
    {
        Task[] tasks =
        [
            Task.Run(RecordAsync),
            Task.Run(() => LinkedRecorder.WatchDeviceStatusAsync(
                Site,
                Updates.Request,
                _ =>
                {
                    DeviceRevoked?.Invoke();
                    return Task.CompletedTask;
                },
                stop.Token,
                identifier => new RecorderDiagnostics(
                    LinkedRecorder.DeviceJournal(defaultJournal, identifier)).Record(
                    RecorderDiagnosticCode.Unlinked))),
            Task.Run(PeriodicUpdatesAsync)
        ];
        // If any task faults with something other than cancellation, StopAsync rethrows that
        // exception.
        services = Task.WhenAll(tasks);
    }

    async Task RecordAsync()
    {
        while (!stop.IsCancellationRequested)
        {
            // Set inside switchRelease during RunAsync. A non-null value means the recorder was
            // released while an update was ready, so the update is applied while this reservation
            // is still held.
            FileStream? panelReservation = null;
            try
            {
                await LinkedRecorder.RunAsync(
                    Site,
                    defaultJournal,
                    () => GameRecorderPlatform.FindGameLog("LIVE"),
                    (log, database, device, enabled) =>
                    {
                        // Captured per visit, so consecutive identical texts are published once:
                        // "A", "A", "B" publishes "A" then "B".
                        string? lastStatus = null;
                        TerminalVisitObserver observer = WindowsTerminalCapture.CreateObserver(
                            log,
                            database,
                            device,
                            enabled,
                            text =>
                            {
                                if (lastStatus == text) return;
                                lastStatus = text;
                                WindowsPanelState.PublishTerminalStatus(database, text);
                            });
                        return new RecorderVisit(observer.Observe, observer.RunAsync);
                    },
                    interruptForUpdate: null,
                    switchRelease: () =>
                        ReadyForUpdate() &&
                        (panelReservation = WindowsPanelState.TryReserveOperation()) is not null,
                    stop.Token,
                    createDevice: null,
                    leaveIdleForUpdate: ReadyForUpdate);
                // Skips the update during shutdown; the finally block still releases the
                // reservation.
                if (panelReservation is not null && !stop.IsCancellationRequested)
                    await Updates.ApplyAsync(Hidden);
            }
            catch (Exception exception) when (exception is IOException or
                UnauthorizedAccessException or SqliteException or HttpRequestException or
                Win32Exception)
            {
                // The delay honours the stop token, so stopping during a retry wait ends the loop
                // with an OperationCanceledException that StopAsync absorbs.
                await Task.Delay(TimeSpan.FromSeconds(5), stop.Token);
            }
            finally
            {
                panelReservation?.Dispose();
            }
        }
    }

    /// <summary>
    /// All three conditions must hold; a pending update 30 seconds after start is still refused.
    /// </summary>
    bool ReadyForUpdate() => Updates.Pending &&
        Stopwatch.GetElapsedTime(startedAt) >= TimeSpan.FromMinutes(1) &&
        GameRecorderPlatform.CanApplyWindowsUpdate();

    async Task PeriodicUpdatesAsync()
    {
        using PeriodicTimer timer = new(TimeSpan.FromHours(1));
        while (true)
        {
            // Checks once immediately, then after each hourly tick; cancellation surfaces as an
            // OperationCanceledException from the wait.
            await Updates.CheckAsync();
            if (!await timer.WaitForNextTickAsync(stop.Token)) break;
        }
    }

    internal async Task StopAsync()
    {
        await stop.CancelAsync();
        // Only cancellation caused by this stop is absorbed; other failures from the services
        // propagate.
        try { await services; }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
    }

    internal async Task<(bool Paired, string Journal)> ReadBindingAsync()
    {
        using GameRememberedDevice device = new(Site);
        using GameRememberedDevice.RecordingBinding? binding =
            await LinkedRecorder.TryOpenBindingAsync(device, stop.Token);
        // Without a binding, pairing falls back to the local pairing flag and the default journal;
        // with one, the journal is specific to the installation identifier.
        return binding is null
            ? (device.HasLocalPairing(), defaultJournal)
            : (true, LinkedRecorder.DeviceJournal(defaultJournal, binding.InstallationId));
    }

    internal static bool Open(string path)
    {
        try
        {
            // The path is resolved against Site and opened through the shell; only Win32Exception
            // maps to false, so a malformed path still throws.
            ProcessStartInfo start = new(new Uri(Site, path).AbsoluteUri)
            {
                UseShellExecute = true
            };
            using Process? _ = Process.Start(start);
            return true;
        }
        catch (Win32Exception) { return false; }
    }
}
