/*
 * Keeps one device paired with a remote service for a single origin and routes every
 * device-authenticated call through the stored credentials. The vault holds the link (installation
 * id, device secret and, while pairing is pending, a verification code), and an empty ".linked"
 * marker file in the state directory records that pairing happened locally. Pairing changes run
 * under a process-wide semaphore plus per-origin file locks taken by EnterMutation. Readers open
 * the marker, read the vault and compare the marker's file identity, so a removed or recreated
 * marker makes them stop. LinkAsync creates or resumes a link and polls until it is Linked,
 * ForgetAsync clears it, and ObserveRevocationAsync removes the marker after a server-side
 * revocation.
 */
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;
using RalveFen.Core.GameRecording;

namespace RalveFen.DziennikPokladowy.Local;

[SupportedOSPlatform("linux")]
[SupportedOSPlatform("windows")]
public sealed class GameRememberedDevice : IDisposable
{
    /// <summary>
    /// Static, so every instance in the process shares it; the file locks from EnterMutation extend
    /// the same exclusion to other processes.
    /// </summary>
    private static readonly SemaphoreSlim LocalMutation = new(1, 1);
    /// <summary>
    /// Owner read, write and execute only; used when creating the state directory outside Windows.
    /// </summary>
    private const UnixFileMode PrivateDirectoryMode =
        UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
    /// <summary>
    /// If any of these bits is set on the state directory, PrivateDirectory rejects it.
    /// </summary>
    private const UnixFileMode OtherPermissions =
        UnixFileMode.GroupRead | UnixFileMode.GroupWrite | UnixFileMode.GroupExecute
        | UnixFileMode.OtherRead | UnixFileMode.OtherWrite | UnixFileMode.OtherExecute;
    private readonly GameDevicePilotClient pilot;
    private readonly IDeviceCredentialVault vault;
    /// <summary>
    /// Scheme, host and port only; it is the key for every vault call, so addresses that differ
    /// only in path share one stored link.
    /// </summary>
    private readonly string origin;
    /// <summary>
    /// Directory for lock files; on Linux it is null when XDG_RUNTIME_DIR is unset, and then every
    /// EnterMutation call throws.
    /// </summary>
    private readonly string? runtimePath;
    private readonly string statePath;
    /// <summary>
    /// Uppercase hex of the SHA-256 of the origin, 64 characters, so lock and marker file names
    /// hold only hex digits and each origin gets its own files.
    /// </summary>
    private readonly string originKey;

    /// <summary>
    /// Uses this system's credential store: Secret Service on Linux (locks under XDG_RUNTIME_DIR),
    /// DPAPI files on Windows (locks in the state directory).
    /// </summary>
    public GameRememberedDevice(Uri address)
        : this(
            address,
            new GameDevicePilotClient(address),
            OperatingSystem.IsWindows()
                ? new WindowsDeviceCredentialVault(Path.Combine(GameRecorderPlatform.StateDirectory(), "credentials"))
                : OperatingSystem.IsLinux() ? new LinuxDeviceCredentialVault() : throw new PlatformNotSupportedException(),
            OperatingSystem.IsWindows() ? GameRecorderPlatform.StateDirectory() : Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR"),
            GameRecorderPlatform.StateDirectory())
    {
    }

    /// <summary>
    /// Checks the address before storing anything, so an instance never exists for a rejected
    /// address.
    /// </summary>
    internal GameRememberedDevice(
        Uri address,
        GameDevicePilotClient pilot,
        IDeviceCredentialVault vault,
        string? runtimePath,
        string statePath)
    {
        if (!GameDevicePilotClient.IsPilotAddress(address))
        {
            throw new ArgumentException("Wymagany jest adres https://portal.example lub lokalny adres RalveFena.", nameof(address));
        }

        this.pilot = pilot;
        this.vault = vault;
        this.runtimePath = runtimePath;
        this.statePath = statePath;
        origin = address.GetLeftPart(UriPartial.Authority);
        originKey = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(origin)));
    }

    /// <summary>
    /// Adapts a callback that only shows the code: it ignores the redeem function and finishes at
    /// once, so the pairing can only complete through the status polling in the main overload.
    /// </summary>
    public Task<GameRememberedLink> LinkAsync(Action<GamePairingPrompt> showCode, CancellationToken ct) =>
        LinkAsync((prompt, _, _) =>
        {
            showCode(prompt);
            return Task.CompletedTask;
        }, ct);

    public async Task<GameRememberedLink> LinkAsync(
        Func<GamePairingPrompt, Func<string, CancellationToken, Task<bool>>, CancellationToken, Task> openBrowser,
        CancellationToken ct)
    {
        // If ct is cancelled while waiting, the exception is thrown before the try, so Release is
        // not called for a semaphore that was never taken.
        await LocalMutation.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Whether the vault reports a previous store decides if the legacy lock directory is
            // locked as well on Linux.
            using var mutation = EnterMutation(await vault.HasPreviousAsync(origin, ct).ConfigureAwait(false));
            var marker = LinkMarker();
            var link = await vault.ReadAsync(origin, ct).ConfigureAwait(false);
            if (link?.MigrationPending == true)
            {
                await vault.MigrateAsync(origin, link, ct).ConfigureAwait(false);
            }

            var status = link is null ? null : await pilot.ReadStatusAsync(link.InstallationId, link.DeviceSecret, ct).ConfigureAwait(false);
            if (link is null || status?.Status == GameDevicePairingStatus.Unavailable)
            {
                // A marker without credentials means the device was paired here but the store
                // cannot return the link, so this throws instead of starting a new pairing.
                if (link is null && File.Exists(marker))
                {
                    throw new GameCredentialStoreUnavailableException();
                }

                var pairing = await pilot.BeginPairingAsync(ct).ConfigureAwait(false);
                link = new GameStoredLink
                {
                    InstallationId = pairing.InstallationId,
                    DeviceSecret = pairing.DeviceSecret,
                    VerificationCode = pairing.VerificationCode,
                    ExpiresAt = pairing.ExpiresAt
                };
                // The new pending link is saved first; the old marker is then removed and
                // recreated below as a new file, so PairingMarker handles opened on the old one
                // report IsCurrent false.
                await vault.SaveAsync(origin, link, ct).ConfigureAwait(false);
                if (File.Exists(marker))
                {
                    RemoveLinkMarker(marker);
                }
            }

            if (!File.Exists(marker))
            {
                // The using closes the handle at once; only the file's existence and identity
                // matter.
                using var create = OpenPrivateFile(marker);
            }

            // Cancelled at code expiry or when the method exits; it bounds only the browser
            // callback, while polling uses ct.
            using var linkedAttempt = CancellationTokenSource.CreateLinkedTokenSource(ct);
            Task? browser = null;
            var opened = false;
            try
            {
                while (true)
                {
                    var current = await pilot.ReadStatusAsync(link.InstallationId, link.DeviceSecret, ct).ConfigureAwait(false);
                    if (current.Status == GameDevicePairingStatus.Linked)
                    {
                        await FinalizeLinkAsync(link, ct).ConfigureAwait(false);
                        return new GameRememberedLink(link.InstallationId, current.Status, current.Scopes);
                    }

                    // For example, a code expiring 90 seconds from now gives 90 seconds here; once
                    // it reaches zero the next check returns Unavailable.
                    var remaining = link.ExpiresAt - DateTimeOffset.UtcNow;
                    // Any status other than Pending, an expired code, or a missing code ends with
                    // Unavailable. The stored link is left as it is.
                    if (current.Status != GameDevicePairingStatus.Pending || remaining <= TimeSpan.Zero || link.VerificationCode is null)
                    {
                        return new GameRememberedLink(link.InstallationId, GameDevicePairingStatus.Unavailable, default);
                    }

                    // The browser callback is started once, on the first Pending poll, and may
                    // redeem a ticket through the pilot with the stored secret.
                    if (!opened)
                    {
                        opened = true;
                        linkedAttempt.CancelAfter(remaining);
                        browser = openBrowser(
                            new GamePairingPrompt(link.VerificationCode, link.ExpiresAt),
                            (ticket, redeemCt) => pilot.RedeemBrowserPairingAsync(link.InstallationId, link.DeviceSecret, ticket, redeemCt),
                            linkedAttempt.Token);
                    }

                    // A faulted browser task is rethrown here; a completed or cancelled one is
                    // left alone and polling goes on.
                    if (browser?.IsFaulted == true)
                    {
                        await browser.ConfigureAwait(false);
                    }

                    // Polls at most every 2 seconds; with 0.5 seconds left it waits 0.5 seconds,
                    // and the next pass sees the code expired.
                    var timeout = TimeSpan.FromSeconds(Math.Min(remaining.TotalSeconds, 2.0));
                    await Task.Delay(timeout, ct).ConfigureAwait(false);
                }
            }
            finally
            {
                // Stops the browser callback on every exit; after this cancellation its
                // OperationCanceledException is swallowed, while other exceptions from it still
                // propagate.
                await linkedAttempt.CancelAsync().ConfigureAwait(false);
                if (browser is not null)
                {
                    try { await browser.ConfigureAwait(false); } catch (OperationCanceledException) when (linkedAttempt.IsCancellationRequested) { }
                }
            }
        }
        finally { LocalMutation.Release(); }
    }

    /// <summary>
    /// The marker is opened before the vault is read; it is passed as a delegate so the pilot can
    /// keep checking during the sync that the pairing is still the current one.
    /// </summary>
    public async Task<GameSyncResult> SynchronizeAsync(string journalPath, CancellationToken ct, bool live = false)
    {
        var marker = OpenPairingMarker();
        try
        {
            var link = await vault.ReadAsync(origin, ct).ConfigureAwait(false);
            // Same rule as in LinkAsync: a current marker with no stored link is a store failure,
            // not a missing pairing.
            if (link is null && marker?.IsCurrent() == true) throw new GameCredentialStoreUnavailableException();
            if (link is null || marker is null || !marker.IsCurrent())
            {
                // Missing link or missing or replaced marker reports DeviceUnavailable with all
                // counts zero.
                return new GameSyncResult(GameSyncStatus.DeviceUnavailable, 0, 0, 0);
            }
            return await pilot.SynchronizeAsync(link.InstallationId, link.DeviceSecret, journalPath, ct, live, marker.IsCurrent).ConfigureAwait(false);
        }
        finally { marker?.Dispose(); }
    }

    public async Task<GamePanelConsents> ReadPanelConsentsAsync(Guid? installation, CancellationToken ct)
    {
        // One 5-second budget covers both the vault read and the status call.
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(ct);
        operation.CancelAfter(TimeSpan.FromSeconds(5));
        var link = await vault.ReadAsync(origin, operation.Token).ConfigureAwait(false);
        // A migrating link, a link still carrying a verification code or one for another
        // installation grants no consents; the marker is not consulted here.
        if (link is null || link.MigrationPending || link.VerificationCode is not null
            || (installation is not null && installation.Value != link.InstallationId))
        {
            return GamePanelConsents.None;
        }
        var status = await pilot.ReadStatusAsync(link.InstallationId, link.DeviceSecret, operation.Token).ConfigureAwait(false);
        return status.Status == GameDevicePairingStatus.Linked ? status.Consents : GamePanelConsents.None;
    }

    /// <summary>
    /// Returns null when no marker exists; on success the returned binding owns the marker handle.
    /// </summary>
    public async Task<RecordingBinding?> OpenRecordingBindingAsync(CancellationToken ct)
    {
        var marker = OpenPairingMarker();
        if (marker is null) return null;
        try
        {
            var link = await vault.ReadAsync(origin, ct).ConfigureAwait(false);
            if (link is not null && (link.MigrationPending || link.VerificationCode is not null))
            {
                // A pending migration or unapproved code is recovered under the mutation lock
                // before a binding is made.
                link = await RecoverApprovedLinkAsync(marker, link.MigrationPending, ct).ConfigureAwait(false);
            }
            if (link is null || !marker.IsCurrent()) return null;
            var binding = new RecordingBinding(link.InstallationId, marker, link.ApprovedAt);
            // Ownership moves to the binding, so the finally block must not dispose the marker.
            marker = null;
            return binding;
        }
        finally { marker?.Dispose(); }
    }

    /// <summary>
    /// Looks only at the marker file, not at the vault or the server.
    /// </summary>
    public bool HasLocalPairing()
    {
        using var marker = OpenPairingMarker();
        return marker?.IsCurrent() == true;
    }

    private async Task<GameStoredLink?> RecoverApprovedLinkAsync(
        PairingMarker marker,
        bool migrating,
        CancellationToken ct)
    {
        // A zero timeout means it never waits: if another mutation holds the semaphore it returns
        // null at once.
        if (!await LocalMutation.WaitAsync(0, ct).ConfigureAwait(false)) return null;
        try
        {
            using var mutation = EnterMutation(migrating);
            // The vault is read again under the lock because a concurrent mutation may have
            // changed or removed the link since the caller read it.
            var link = marker.IsCurrent()
                ? await vault.ReadAsync(origin, ct).ConfigureAwait(false) : null;
            if (link is null) return null;
            if (link.MigrationPending)
            {
                await vault.MigrateAsync(origin, link, ct).ConfigureAwait(false);
            }
            // Only a link still carrying a verification code needs the server to confirm Linked
            // before it is finalized.
            if (link.VerificationCode is null) return link;
            return (await pilot.ReadStatusAsync(
                        link.InstallationId,
                        link.DeviceSecret,
                        ct).ConfigureAwait(false)).Status == GameDevicePairingStatus.Linked
                ? await FinalizeLinkAsync(link, ct).ConfigureAwait(false)
                : null;
        }
        finally { LocalMutation.Release(); }
    }

    /// <summary>
    /// Saves a copy without the verification code, which marks the link approved; a link already
    /// without a code is returned unchanged.
    /// </summary>
    private async Task<GameStoredLink> FinalizeLinkAsync(GameStoredLink link, CancellationToken ct)
    {
        if (link.VerificationCode is null) return link;
        var approved = new GameStoredLink
        {
            InstallationId = link.InstallationId,
            DeviceSecret = link.DeviceSecret,
            ApprovedAt = OperatingSystem.IsWindows() ? DateTimeOffset.UtcNow : null,
            ExpiresAt = link.ExpiresAt
        };
        await vault.SaveAsync(origin, approved, ct).ConfigureAwait(false);
        return approved;
    }

    /// <summary>
    /// Returns the installation id when a revocation is acted on, null otherwise; lastNotified
    /// stops a second report for the same installation.
    /// </summary>
    public async Task<Guid?> ObserveRevocationAsync(Guid? lastNotified, Action<Guid> requestUpdate, CancellationToken ct)
    {
        var marker = OpenPairingMarker();
        try
        {
            if (marker is null) return null;
            using var operation = CancellationTokenSource.CreateLinkedTokenSource(ct);
            operation.CancelAfter(TimeSpan.FromSeconds(5));
            var link = await vault.ReadAsync(origin, operation.Token).ConfigureAwait(false);
            if (link is null || link.InstallationId == lastNotified
                || link.VerificationCode is not null || !marker.IsCurrent())
            {
                return null;
            }

            async Task<Guid?> RevokeLocallyAsync()
            {
                // Outside Windows the revocation is reported without touching the marker.
                if (!OperatingSystem.IsWindows()) return link.InstallationId;
                await LocalMutation.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    using var mutation = EnterMutation();
                    // Rechecks the marker and the stored installation under the lock, so a link
                    // replaced in the meantime keeps its marker.
                    if (!marker.IsCurrent()) return null;
                    var stored = await vault.ReadAsync(origin, ct).ConfigureAwait(false);
                    if (stored?.InstallationId != link.InstallationId)
                    {
                        return null;
                    }

                    RemoveLinkMarker(LinkMarker());
                    return link.InstallationId;
                }
                finally { LocalMutation.Release(); }
            }

            // The 5-second token limits only this status read; the live wait below is bound by ct
            // and the watcher.
            var current = await pilot.ReadStatusAsync(link.InstallationId, link.DeviceSecret, operation.Token).ConfigureAwait(false);
            if (current.Status == GameDevicePairingStatus.Unavailable)
            {
                return await RevokeLocallyAsync().ConfigureAwait(false);
            }
            if (current.Status != GameDevicePairingStatus.Linked) return null;
            await using var events = new GameDeviceLiveTransport(
                new Uri(origin),
                link.InstallationId,
                link.DeviceSecret,
                "/hubs/companion/status");
            using var watchUntil = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Watches the marker's file name in the state directory; a delete or rename ends the
            // wait only if the held marker is no longer current.
            using var watcher = new FileSystemWatcher(statePath, originKey + ".linked")
            {
                NotifyFilter = NotifyFilters.FileName
            };
            void StopIfMarkerChanged(object? _, FileSystemEventArgs change)
            {
                if (marker.IsCurrent()) return;
                try { watchUntil.Cancel(); } catch (ObjectDisposedException) { }
            }
            watcher.Deleted += StopIfMarkerChanged;
            watcher.Renamed += StopIfMarkerChanged;
            watcher.EnableRaisingEvents = true;
            // Checked after the watcher starts, so a removal between the earlier check and the
            // watcher's start is still caught.
            if (!marker.IsCurrent())
            {
                return null;
            }
            try
            {
                if (await events.WaitForRevocationAsync(requestUpdate, watchUntil.Token).ConfigureAwait(false)
                    && marker.IsCurrent())
                {
                    return await RevokeLocallyAsync().ConfigureAwait(false);
                }
                return null;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested && watchUntil.IsCancellationRequested)
            {
                return null;
            }
        }
        finally { marker?.Dispose(); }
    }

    internal async Task<GameLiveQueueDelivery?> OpenLiveDeliveryAsync(Guid installation, CancellationToken ct)
    {
        var marker = OpenPairingMarker();
        if (marker is null) return null;
        try
        {
            var link = await vault.ReadAsync(origin, ct).ConfigureAwait(false);
            if (link is null || link.InstallationId != installation || !marker.IsCurrent()) return null;
            // The delivery takes ownership of the marker, which is why the local reference is
            // cleared.
            var delivery = pilot.CreateLiveDelivery(installation, link.DeviceSecret, marker);
            marker = null;
            return delivery;
        }
        finally { marker?.Dispose(); }
    }

    internal async Task<GameTerminalCaptureResult?> CheckTerminalCaptureConsentAsync(Guid installation, CancellationToken ct) =>
        (await ReadTerminalCapturePolicyAsync(installation, ct).ConfigureAwait(false)).Item1;

    /// <summary>
    /// A store failure and a missing or different installation both map to DeviceUnavailable with
    /// no policy.
    /// </summary>
    internal async Task<(GameTerminalCaptureResult?, GameTerminalCapturePolicy?)> ReadTerminalCapturePolicyAsync(Guid installation, CancellationToken ct)
    {
        try
        {
            var link = await vault.ReadAsync(origin, ct).ConfigureAwait(false);
            if (link is null || link.InstallationId != installation)
            {
                return (GameTerminalCaptureResult.DeviceUnavailable, null);
            }
            return await pilot.ReadTerminalCapturePolicyAsync(installation, link.DeviceSecret, ct).ConfigureAwait(false);
        }
        catch (GameCredentialStoreUnavailableException)
        {
            return (GameTerminalCaptureResult.DeviceUnavailable, null);
        }
    }

    internal async Task<GameTerminalCaptureResult> PublishTerminalCaptureAsync(
        GameEventEnvelope anchor,
        DateTimeOffset capturedAt,
        ReadOnlyMemory<byte> png,
        Func<CancellationToken, ValueTask<bool>> canSend,
        CancellationToken ct,
        Func<bool> syncEnabled,
        Guid? captureId = null,
        bool anchorAlreadySent = false,
        bool pausableVisit = false)
    {
        try
        {
            var link = await vault.ReadAsync(origin, ct).ConfigureAwait(false);
            // The anchor's installation must match the stored link, so captures are never sent
            // with another installation's secret.
            if (link is null || link.InstallationId != anchor.InstallationId)
            {
                return GameTerminalCaptureResult.DeviceUnavailable;
            }
            return await pilot.PublishTerminalCaptureAsync(
                link.DeviceSecret,
                anchor,
                capturedAt,
                png,
                canSend,
                ct,
                syncEnabled,
                captureId,
                anchorAlreadySent,
                pausableVisit).ConfigureAwait(false);
        }
        catch (GameCredentialStoreUnavailableException)
        {
            return GameTerminalCaptureResult.DeviceUnavailable;
        }
    }

    internal async Task<GameTerminalCaptureResult?> StartTerminalCaptureAsync(GameEventEnvelope anchor, CancellationToken ct)
    {
        try
        {
            var link = await vault.ReadAsync(origin, ct).ConfigureAwait(false);
            if (link is null || link.InstallationId != anchor.InstallationId)
            {
                return GameTerminalCaptureResult.DeviceUnavailable;
            }
            return await pilot.StartTerminalCaptureAsync(link.DeviceSecret, anchor, ct).ConfigureAwait(false);
        }
        catch (GameCredentialStoreUnavailableException)
        {
            return GameTerminalCaptureResult.DeviceUnavailable;
        }
    }

    /// <summary>
    /// Does nothing when the link is missing, belongs to another installation, or the store is
    /// unavailable.
    /// </summary>
    internal async Task CompleteTerminalCaptureAsync(GameEventEnvelope anchor, CancellationToken ct)
    {
        try
        {
            var link = await vault.ReadAsync(origin, ct).ConfigureAwait(false);
            if (link is not null && link.InstallationId == anchor.InstallationId)
            {
                await pilot.CompleteTerminalCaptureAsync(link.DeviceSecret, anchor, ct).ConfigureAwait(false);
            }
        }
        catch (GameCredentialStoreUnavailableException) { }
    }

    /// <summary>
    /// Returns whether the vault was cleared; if a marker existed but the vault could not be
    /// cleared it throws and keeps the marker, so the local pairing stays visible.
    /// </summary>
    public async Task<bool> ForgetAsync(CancellationToken ct)
    {
        await LocalMutation.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            using var mutation = EnterMutation(await vault.HasPreviousAsync(origin, ct).ConfigureAwait(false));
            var marker = LinkMarker();
            var recorded = File.Exists(marker);
            var cleared = await vault.ClearAsync(origin, ct).ConfigureAwait(false);
            if (recorded && !cleared) throw new GameCredentialStoreUnavailableException();
            if (recorded) RemoveLinkMarker(marker);
            return cleared;
        }
        finally { LocalMutation.Release(); }
    }

    /// <summary>
    /// Disposing closes every collected lock file, which releases the locks held on them.
    /// </summary>
    private sealed class PairingLocks : IDisposable
    {
        public List<FileStream> Files { get; } = [];
        public void Dispose()
        {
            foreach (var file in Files) file.Dispose();
        }
    }

    /// <summary>
    /// Always locks a per-origin file under runtimePath, which on Windows is the state directory,
    /// and adds the legacy Linux lock directory during migration or whenever it exists.
    /// </summary>
    private IDisposable EnterMutation(bool migration = false)
    {
        if (runtimePath is null || !Path.IsPathFullyQualified(runtimePath) || !Directory.Exists(runtimePath))
        {
            throw new IOException("Brak prywatnego katalogu sesji XDG_RUNTIME_DIR.");
        }
        var locks = new PairingLocks();
        void LockIn(string directory)
        {
            var file = OpenPrivateFile(Path.Combine(PrivateDirectory(directory), originKey + ".lock"));
            locks.Files.Add(file);
            // An exclusive lock on the first byte; failure means another process holds pairing for
            // this origin.
            try { file.Lock(0, 1); }
            catch (IOException error)
            {
                throw new IOException("Inna instancja Dziennika obsługuje już parowanie pod tym adresem.", error);
            }
        }
        try
        {
            if (OperatingSystem.IsWindows())
            {
                LockIn(Path.Combine(runtimePath, "pairing-locks"));
                return locks;
            }
            if (!OperatingSystem.IsLinux()) throw new PlatformNotSupportedException();
            LockIn(LinuxRecorderPaths.PairingLockDirectory(runtimePath));
            var legacy = LinuxRecorderPaths.PreviousPairingLockDirectory(runtimePath);
            if (migration || Directory.Exists(legacy))
            {
                LockIn(legacy);
            }
            return locks;
        }
        catch
        {
            // Locks already taken are released before the error propagates, so a partial set is
            // never held.
            locks.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Creates and checks the private state directory; OpenPairingMarker reads the same path
    /// without creating anything.
    /// </summary>
    private string LinkMarker() => Path.Combine(PrivateDirectory(statePath), originKey + ".linked");

    public sealed class RecordingBinding : IDisposable
    {
        private readonly PairingMarker marker;

        internal RecordingBinding(Guid installationId, PairingMarker marker, DateTimeOffset? approvedAt)
        {
            InstallationId = installationId;
            var markerCreated = marker.CreatedAt;
            // Uses the later of approval and marker write time; for a marker at 10:00 and approval
            // at 10:05, LinkedSince is 10:05, and with no approval it is 10:00.
            LinkedSince = approvedAt is { } approved && approved > markerCreated ? approved : markerCreated;
            this.marker = marker;
        }

        public Guid InstallationId { get; }
        public DateTimeOffset LinkedSince { get; }
        public bool IsCurrent() => marker.IsCurrent();
        public void Dispose() => marker.Dispose();
    }

    /// <summary>
    /// Holds an open handle and the identity taken when it was opened; a deleted or recreated file
    /// at the path gives a different identity, so IsCurrent turns false.
    /// </summary>
    internal sealed class PairingMarker : IDisposable
    {
        private readonly string path;
        private readonly SafeFileHandle file;
        private readonly GameLogFileIdentity identity;

        public PairingMarker(string path, SafeFileHandle file, GameLogFileIdentity identity)
        {
            this.path = path;
            this.file = file;
            this.identity = identity;
        }

        /// <summary>
        /// Read from the open handle, so it refers to the file first opened even if the path
        /// changes.
        /// </summary>
        internal DateTimeOffset CreatedAt => new(File.GetLastWriteTimeUtc(file));
        internal bool IsCurrent()
        {
            return RecorderFiles.Identity(path) == identity;
        }
        public void Dispose() => file.Dispose();
    }

    private PairingMarker? OpenPairingMarker()
    {
        var path = Path.Combine(statePath, originKey + ".linked");
        try
        {
            // Non-regular files and links are refused, and IO or permission errors also yield null
            // instead of an exception.
            if (!RecorderFiles.IsRegularFile(path) || new FileInfo(path).LinkTarget is not null) return null;
            var file = File.OpenHandle(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete,
                FileOptions.None,
                0);
            if (RecorderFiles.Identity(file) is { } identity) return new PairingMarker(path, file, identity);
            file.Dispose();
        }
        catch (Exception rejected) when (rejected is IOException or UnauthorizedAccessException) { }
        return null;
    }

    private static void RemoveLinkMarker(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            // The rename frees the marker's name right away even if other handles still keep the
            // file open, so a new marker can be created at the same path.
            var retired = path + "." + Guid.NewGuid().ToString("N") + ".retired";
            File.Move(path, retired);
            File.Delete(retired);
        }
        else
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// OpenOrCreate keeps an existing file, so lock files and markers are reused rather than
    /// truncated.
    /// </summary>
    private static FileStream OpenPrivateFile(string path) =>
        RecorderFiles.OpenPrivate(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite, false);

    private static string PrivateDirectory(string path)
    {
        if (OperatingSystem.IsWindows()) return WindowsRecorderFiles.PrivateDirectory(path).FullName;
        // An existing directory keeps its old mode, which is why the mode is checked after
        // creation; links and any group or other bit are rejected.
        var directory = Directory.CreateDirectory(path, PrivateDirectoryMode);
        if (directory.LinkTarget is not null || (File.GetUnixFileMode(directory.FullName) & OtherPermissions) != 0)
        {
            throw new IOException("Katalog stanu połączenia nie jest prywatny.");
        }
        return directory.FullName;
    }

    /// <summary>
    /// Only the pilot client is released; marker handles belong to whoever holds a binding or
    /// delivery.
    /// </summary>
    public void Dispose() => pilot.Dispose();
}
