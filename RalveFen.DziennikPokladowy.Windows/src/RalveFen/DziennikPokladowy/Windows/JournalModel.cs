/*
 * Drives a Windows status panel for a local game-journal recorder. It reads the recorder's status
 * and the device's consent state off the UI thread, pairs the device through a browser flow, and
 * runs pause, reset, diagnostics and storage commands. Each async operation captures `epoch`
 * before its first await and drops its result if `SwitchDatabase` or `PairAsync` has bumped it
 * since. A 4-second dispatcher timer runs `RefreshAsync` only while the panel is visible.
 * `RefreshAsync` can chain into `CheckConsentsAsync`, and every visible change is announced
 * through `Changed`.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using RalveFen.DziennikPokladowy.Capture;
using RalveFen.DziennikPokladowy.Local;
using RalveFen.Core.GameRecording;
using RalveFen.DziennikPokladowy.Logs;
using Microsoft.UI.Dispatching;

namespace RalveFen.DziennikPokladowy.Windows;

/// <summary>
/// Fields are not locked, and callbacks from `DeviceRevoked` and pairing progress reach them only
/// through `ui.TryEnqueue`.
/// </summary>
internal sealed class JournalModel : IDisposable
{
    private readonly RecorderHost host;
    private readonly DispatcherQueue ui;
    private readonly CancellationToken lifetime;
    private readonly CancellationTokenSource stop = new();
    private readonly DispatcherQueueTimer poll;
    /// <summary>
    /// `reading` and `checking` stop a refresh or consent check from overlapping another of its
    /// kind. `consentRequested` keeps an explicit request alive while a check is already running.
    /// </summary>
    private CancellationTokenSource? pairing; private bool visible, reading, checking, consentRequested, disposed, connectedSweep = true;
    /// <summary>
    /// `retryAfter` is set 10 seconds ahead at the start of every consent check. It throttles only
    /// the automatic checks started from `RefreshAsync`.
    /// </summary>
    private long epoch; private DateTimeOffset retryAfter;
    /// <summary>
    /// A null `database` means each call resolves the path from the host binding until a read
    /// succeeds and caches it.
    /// </summary>
    private string? database; private DateTimeOffset noticeUntil;
    internal event Action? Changed;
    internal event Action? BindingChanged;
    internal event Action? Paired;
    internal Snapshot? Current { get; private set; }
    internal DziennikPokladowyStatus? Journal => Current?.Journal;
    /// <summary>
    /// The empty initial status counts as unknown, so the first refresh also runs a consent check.
    /// </summary>
    internal Permissions Consent { get; private set; } = new("", false, false, false, false);
    internal bool LoginRequired { get; private set; }
    internal bool Linking => pairing is not null;
    internal bool HasStatus => Current is not null;
    internal bool ActiveGame => Current?.GameActive == true;
    internal bool Paused => Current?.SyncPaused == true;
    internal bool StorageFull => Current?.StorageFull == true;
    internal string ConnectionStatus => Consent.Status;
    internal bool Linked => ConnectionStatus is "Linked" or "DifferentJournal";
    /// <summary>
    /// This is also true while linked if the last consent check failed, because a failed check
    /// leaves `ConsentError` non-empty.
    /// </summary>
    internal bool Retrying => Current?.Retrying == true || (Linked && ConsentError.Length > 0);
    internal bool EventScopes => Consent.PrivateHistory || Consent.ActiveShip || Consent.MarketReports || Consent.TerminalCapture;
    internal string StatusError { get; private set; } = "";
    internal string ConsentError { get; private set; } = "";
    internal DateTimeOffset? LastDeliveryAttemptAt => Journal?.LastDeliveryAttemptAt;
    internal DateTimeOffset? LastDeliveryAcknowledgedAt => Journal?.LastDeliveryAcknowledgedAt;
    internal bool ConsentNotice => noticeUntil > DateTimeOffset.UtcNow;

    internal string LinkCode { get; private set; } = "";
    internal string LinkMessage { get; private set; } = "";

    internal sealed record Permissions(string Status, bool PrivateHistory, bool ActiveShip, bool MarketReports, bool TerminalCapture);

    /// <summary>
    /// The branches are tested in priority order. Example: a game is active, the status is Linked
    /// and no scope is granted, so the lamp falls through to the last "paused". If storage is full,
    /// the lamp shows "error" no matter what else holds.
    /// </summary>
    internal string LampState => StorageFull || StatusError.Length > 0 ? "error" : !HasStatus ? "idle"
        : Paused ? "paused"
        : ConnectionStatus is "Unlinked" or "DifferentJournal" ? "disconnected"
        : Retrying || (ActiveGame && ConnectionStatus == "Unavailable") ? "retry"
        : ActiveGame && Linked && EventScopes ? "active" : ActiveGame ? "paused" : "idle";
    /// <summary>
    /// In the "paused" state, the text tells an explicit sync pause apart from an active game that
    /// has no link or no granted scopes.
    /// </summary>
    internal string LampDetail => StorageFull ? "Brak miejsca na zapis" : StatusError.Length > 0 ? "Zapis lokalny niedostępny"
        : LampState switch { "paused" => Paused ? "Wysyłanie w pauzie" : "Wysyłanie wyłączone", "retry" => "Ponawianie wysyłki", "disconnected" => "Rozłączono", "active" => "W grze. Synchronizacja aktywna.", _ => HasStatus ? "Poza grą" : "Sprawdzanie stanu" };

    /// <summary>
    /// The value is written to the installation setting, and `Notify` is called only when it
    /// actually changes.
    /// </summary>
    internal bool ConnectedSweepEnabled { get => connectedSweep; set { if (connectedSweep == value) return; connectedSweep = value; WindowsInstallation.ActivityAnimation = value; Notify(); } }
    /// <summary>
    /// Showing the panel starts polling and refreshes at once. Hiding it stops the timer. Changes
    /// are ignored after dispose.
    /// </summary>
    internal bool PanelVisible { get => visible; set { if (visible == value || disposed) return; visible = value; if (value) { poll.Start(); _ = RefreshAsync(); } else poll.Stop(); Notify(); } }

    /// <summary>
    /// Timer ticks that arrive while a read is in flight are dropped by the `reading` guard. The
    /// `DeviceRevoked` subscription is removed in `Dispose`.
    /// </summary>
    internal JournalModel(RecorderHost host, DispatcherQueue ui) { lifetime = stop.Token; this.host = host; this.ui = ui; connectedSweep = WindowsInstallation.ActivityAnimation; poll = ui.CreateTimer(); poll.Interval = TimeSpan.FromSeconds(4); poll.Tick += (_, _) => _ = RefreshAsync(); host.DeviceRevoked += Revoked; }
    /// <summary>
    /// Clearing the database bumps `epoch`, so reads still in flight for the revoked device are
    /// discarded.
    /// </summary>
    private void Revoked() => ui.TryEnqueue(() => { if (disposed) return; SwitchDatabase(null); Consent = new("Unlinked", false, false, false, false); LinkMessage = LinkCode = ConsentError = ""; Notify(); if (visible) _ = RefreshAsync(); });
    /// <summary>
    /// Only timestamps 0 to 8000 ms in the past count. A future timestamp gives a negative span,
    /// and a null gives false.
    /// </summary>
    internal static bool RecentDelivery(DateTimeOffset? at) => at is { } value && (DateTimeOffset.UtcNow - value).TotalMilliseconds is >= 0 and <= 8000;
    private void Notify() { if (!disposed) Changed?.Invoke(); }
    /// <summary>
    /// Only these exception types are caught by the handlers that use this filter. Any other
    /// exception propagates.
    /// </summary>
    private static bool Recoverable(Exception error) => error is IOException or UnauthorizedAccessException or SqliteException or JsonException
        or HttpRequestException or TimeoutException or OperationCanceledException or System.ComponentModel.Win32Exception or ArgumentException;
    /// <summary>
    /// This raises `BindingChanged` but not `Changed`. Callers notify separately.
    /// </summary>
    private void SwitchDatabase(string? path) { epoch++; database = path; Current = null; StatusError = ""; noticeUntil = default; consentRequested = false; BindingChanged?.Invoke(); }
    private async Task<string> DatabaseAsync() => database ?? (await host.ReadBindingAsync()).Journal;
    /// <summary>
    /// A JSON `null` becomes a `JsonException`, so it is handled as a recoverable read failure.
    /// </summary>
    private static T ReadDocument<T>(string json) => JsonSerializer.Deserialize<T>(json, JsonSerializerOptions.Web) ?? throw new JsonException();

    internal async Task RefreshAsync()
    {
        if (disposed || reading) return; reading = true; var version = epoch;
        // The status is read on the thread pool. If the epoch changed in the meantime, the
        // snapshot and the resolved path are both discarded.
        try { var path = await DatabaseAsync(); var status = await Task.Run(() => ReadDocument<Snapshot>(RecorderPanelData.Status(path, WindowsPanelState.ReadTerminalStatus)), lifetime); if (version != epoch || disposed) return; database = path; Current = status; StatusError = ""; }
        catch (Exception e) when (Recoverable(e)) { if (version == epoch) StatusError = OperationError(e, "Nie udało się odczytać stanu dziennika."); }
        finally { reading = false; Notify(); }
        // A consent check is started when the state is unknown, pending or unavailable, or when
        // the last check failed. Example: a check at :00 sets `retryAfter` to :10, so the poll at
        // :04 skips it and the poll at :12 runs it.
        if (!disposed && !Linking && (!HasStatus || ConnectionStatus is "" or "Pending" or "Unavailable" || ConsentError.Length > 0) && DateTimeOffset.UtcNow >= retryAfter) await CheckConsentsAsync();
    }

    internal async Task CheckConsentsAsync(bool requested = false)
    {
        // An explicit request is recorded even when a check is already running. `consentRequested`
        // is read after that check's await, so the running check shows the notice.
        if (Linking || disposed) return; if (requested) { consentRequested = true; noticeUntil = default; Notify(); } if (checking) return; checking = true; var version = epoch; retryAfter = DateTimeOffset.UtcNow.AddSeconds(10);
        try { var path = await DatabaseAsync(); var result = await Task.Run(async () => ReadDocument<Permissions>(await RecorderPanelData.ConsentsAsync(path, RecorderHost.Site, lifetime)), lifetime); if (version != epoch || disposed) return; database = path; ApplyConsentResult(result, consentRequested); }
        catch (Exception e) when (Recoverable(e)) { if (version == epoch) ConsentError = OperationError(e, "Nie udało się sprawdzić zezwoleń."); }
        finally { checking = false; if (version == epoch) consentRequested = false; Notify(); }
    }

    private void ApplyConsentResult(Permissions result, bool requested)
    {
        // While linked, an "Unavailable" answer does not downgrade `Consent`. It only sets the
        // error, which turns `Retrying` on.
        if (result.Status == "Unavailable" && Linked) { ConsentError = "Nie udało się sprawdzić zezwoleń."; return; }
        Consent = result; ConsentError = "";
        if (result.Status == "Linked" && !Linking) LinkMessage = "";
        // An explicit check that confirms Linked shows the notice for 3200 ms. `HideNoticeAsync`
        // is not awaited.
        if (requested && result.Status == "Linked") HideNoticeAsync(noticeUntil = DateTimeOffset.UtcNow.AddMilliseconds(3200));
    }

    private static string OperationError(Exception error, string message) => error is TimeoutException or OperationCanceledException ? "Dziennik pokładowy nie odpowiedział na czas." : message;

    /// <summary>
    /// The timer notifies only if no newer notice replaced it. Dispose cancels the delay.
    /// </summary>
    private async Task HideNoticeAsync(DateTimeOffset until) { try { await Task.Delay(TimeSpan.FromMilliseconds(3200), lifetime); } catch (OperationCanceledException) { return; } if (until == noticeUntil) Notify(); }
    /// <summary>
    /// Example: `manual` gives "/konto/dziennik-gry?recznie=1#urzadzenia". `devices` alone adds
    /// only the anchor.
    /// </summary>
    internal bool OpenJournal(bool manual = false, bool devices = false) { if (RecorderHost.Open("/konto/dziennik-gry" + (manual ? "?recznie=1" : "") + (manual || devices ? "#urzadzenia" : ""))) return true; ConsentError = "Nie udało się otworzyć ustawień w przeglądarce."; Notify(); return false; }
    /// <summary>
    /// Statuses other than Linked, Unlinked and Pending, such as empty or Unavailable, lead to a
    /// recheck.
    /// </summary>
    internal async Task PrimaryActionAsync() { if (Linking) return; if (Linked) OpenJournal(); else if (ConnectionStatus is "Unlinked" or "Pending") await PairAsync(); else await CheckConsentsAsync(); }
    internal void CancelPairing() => pairing?.Cancel();

    internal async Task PairAsync()
    {
        if (Linking || Linked || disposed) return;
        // The token is cancelled by dispose, by `CancelPairing`, or after 31 minutes. Setting
        // `pairing` makes `Linking` true, which blocks consent checks. Bumping `epoch` discards
        // any reads in flight.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(lifetime); limit.CancelAfter(TimeSpan.FromMinutes(31)); pairing = limit; epoch++;
        LinkMessage = "Przygotowuję połączenie ze RalveFenem…"; LinkCode = ""; LoginRequired = false; Notify();
        var succeeded = false; var browserOpened = false;
        try
        {
            // The operation lock is held for the whole pairing. If it is taken, `Reserve` throws
            // an `IOException`, which the recoverable catch handles.
            using var reservation = Reserve(); using var device = new GameRememberedDevice(RecorderHost.Site);
            var link = await Task.Run(() => device.LinkAsync((prompt, redeem, ct) => PairingCallback.OpenAsync(RecorderHost.Site, prompt, redeem, RecorderHost.Open, progress =>
            {
                ui.TryEnqueue(() =>
                {
                    // Progress from a cancelled or superseded pairing is ignored.
                    if (pairing != limit || limit.IsCancellationRequested) return;
                    if (progress.BrowserOpened is { } opened) browserOpened = opened;
                    if (progress.Code is not null) LinkCode = progress.Code;
                    // A manual code replaces any earlier code and clears the login prompt.
                    if (progress.ManualCode is { } manualCode) { LinkCode = manualCode; LoginRequired = false; }
                    if (progress.LoginRequired == true) LoginRequired = true;
                    LinkMessage = "";
                    Notify();
                });
            }, ct), limit.Token), limit.Token);
            succeeded = link.Status == GameDevicePairingStatus.Linked;
            var shared = Path.Combine(GameRecorderPlatform.StateDirectory(), "journal.db");
            // On success the recorder switches to a per-installation journal derived from the
            // shared path. On failure it stays on the shared journal.
            var target = succeeded ? LinkedRecorder.DeviceJournal(shared, link.InstallationId) : shared;
            SwitchDatabase(target);
            new RecorderDiagnostics(target).Record(succeeded ? RecorderDiagnosticCode.Linked : RecorderDiagnosticCode.PairingFailed);
            LinkMessage = succeeded ? "" : "Nie udało się dokończyć połączenia ze RalveFenem.";
            // Each granted scope flag maps to one permission. The update check is not awaited.
            if (succeeded) { Consent = new("Linked", link.Scopes.HasFlag(GameDeviceScopes.PrivateHistory), link.Scopes.HasFlag(GameDeviceScopes.ActiveShip), link.Scopes.HasFlag(GameDeviceScopes.MarketReports), link.Scopes.HasFlag(GameDeviceScopes.TerminalCapture)); ConsentError = ""; host.Updates.CheckAsync(); }
        }
        catch (OperationCanceledException) when (limit.IsCancellationRequested) { LinkMessage = ""; }
        catch (Exception e) when (Recoverable(e)) { LinkMessage = "Nie udało się dokończyć połączenia ze RalveFenem."; }
        finally { pairing = null; LinkCode = ""; LoginRequired = false; Notify(); }
        if (disposed) return;
        // Both follow-up reads run whether pairing succeeded or not.
        await CheckConsentsAsync(); await RefreshAsync();
        if (succeeded && browserOpened && !limit.IsCancellationRequested && !disposed) Paired?.Invoke();
    }

    /// <summary>
    /// Disposing the returned stream releases the operation lock.
    /// </summary>
    private static FileStream Reserve() => WindowsPanelState.TryReserveOperation() ?? throw new IOException("Trwa inna operacja Dziennika.");
    internal async Task SetPausedAsync(bool paused)
    { try { var path = await DatabaseAsync(); using (Reserve()) await Task.Run(() => RecorderPanelData.SetPaused(path, paused), lifetime); await RefreshAsync(); } catch (Exception error) when (error is not OutOfMemoryException) { StatusError = OperationError(error, "Nie udało się zmienić stanu synchronizacji."); Notify(); } }
    internal async Task ForgetAsync()
    { try { var path = await DatabaseAsync(); using (Reserve()) await Task.Run(() => RecorderPanelData.ForgetAsync(path, RecorderHost.Site, lifetime)); SwitchDatabase(null); Consent = new("Unlinked", false, false, false, false); ConsentError = ""; Notify(); await CheckConsentsAsync(); await RefreshAsync(); } catch (Exception error) when (error is not OutOfMemoryException) { ConsentError = OperationError(error, "Nie udało się zresetować połączenia."); Notify(); } }

    internal sealed record Diagnostics(RecorderDiagnosticEntry[] Entries, bool Available);
    internal RecorderDiagnosticEntry? UpdateProblem => host.Updates.Status.Problem;
    internal IEnumerable<RecorderDiagnosticEntry> DiagnosticsForTab(Diagnostics local, string tab)
    {
        var entries = local.Entries.Where(entry => entry.Tab == tab);
        // The "error" tab puts the updater's problem, if any, before the local entries.
        return tab == "error" && UpdateProblem is { } problem ? entries.Prepend(problem) : entries;
    }
    internal async Task<Diagnostics> ReadDiagnosticsAsync() { var path = await DatabaseAsync(); return await Task.Run(() => ReadDocument<Diagnostics>(RecorderPanelData.Diagnostics(path)), lifetime); }
    internal sealed record Storage(int Days, int Megabytes, long Removable, long? Removed);
    /// <summary>
    /// A "read" takes no lock. A "save" passes the limits in invariant form, so the defaults give
    /// ["save", "30", "100"]. Any other action is passed alone.
    /// </summary>
    internal async Task<Storage> ReadStorageAsync(string action, int days = 30, int megabytes = 100) { var path = await DatabaseAsync(); return await Task.Run(() => { using var reservation = action == "read" ? null : Reserve(); return ReadDocument<Storage>(RecorderPanelData.Storage(path, action == "save" ? ["save", days.ToString(System.Globalization.CultureInfo.InvariantCulture), megabytes.ToString(System.Globalization.CultureInfo.InvariantCulture)] : [action])); }, lifetime); }

    /// <summary>
    /// `disposed` is set first so pending callbacks stop. Cancelling `stop` also cancels pairing
    /// through its linked token, as well as pending delays.
    /// </summary>
    public void Dispose() { disposed = true; host.DeviceRevoked -= Revoked; poll.Stop(); stop.Cancel(); stop.Dispose(); }

    internal sealed record Snapshot(DziennikPokladowyStatus Journal, bool SyncPaused, bool GameActive, bool StorageFull, string TerminalStatus, bool Retrying);
}
