using System.Runtime.Versioning;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using RalveFen.Core.GameRecording;

namespace RalveFen.DziennikPokladowy.Local;

// stateless helpers for the visual control panel.
[SupportedOSPlatform("linux"), SupportedOSPlatform("windows")]
public static class RecorderPanelData
{
    // apply and read the exact journal settings used after the next restart; arguments stay positional.
    public static string Storage(string database, string[] action)
    {
        // the list pattern must match the whole array, so "save 7" or "save 7 500 x" fall to the
        // ArgumentException, as does day or megabyte text that is not an integer; only "clear"
        // passes true, and "read" leaves removed null.
        long? removed = action switch
        {
            ["read"] => null,
            ["clear"] => GameLogJournal.MaintainRetention(database, null, true),
            ["save", var days, var megabytes]
                when int.TryParse(days, out var retentionDays) && int.TryParse(megabytes, out var retentionMegabytes)
                => GameLogJournal.MaintainRetention(database,
                    new JournalRetention(retentionDays, retentionMegabytes), false),
            _ => throw new ArgumentException("Nieprawidłowe ustawienia przechowywania.")
        };
        // settings are read back after any change, so the panel shows what was stored rather than
        // an echo of the request.
        var (settings, removable) = GameLogJournal.ReadRetention(database);
        return JsonSerializer.Serialize(new
        {
            days = settings.Days,
            megabytes = settings.Megabytes,
            removable,
            removed
        }, JsonSerializerOptions.Web);
    }
    // diagnostics stay a typed local JSON payload; absent or older files and rows remain readable.
    public static string Diagnostics(string database)
    {
        var (read, readable) = new RecorderDiagnostics(database).Read();
        var entries = read.ToList();
        // an independent durable marker remains visible even if its earlier entry has been pruned.
        if (JournalStorageHealth.IsFull(database))
            entries.Insert(0, new RecorderDiagnosticEntry(null, "error", "Dysk jest pełny",
                "Zapis czeka na zwolnienie miejsca.", "error"));
        // an unreadable journal adds one queue error entry at the end instead of failing the whole
        // payload; other exception types still propagate.
        try
        {
            // a missing journal skips the queue section without any error entry.
            if (JournalPresent(database))
            {
                var (pending, blocked, oldest, recent) = GameLogJournal.ReadDiagnosticQueue(database);
                var pause = new GameSynchronizationPause(database);
                // pause wins over the pending count when choosing the title.
                var state = pause.IsPaused ? "Wysyłanie zapauzowane"
                    : pending > 0 ? "Oczekujące na wysłanie" : "Kolejka wysyłki";
                var queue = new List<RecorderDiagnosticEntry>
                {
                    new(oldest, "information", state,
                        pending > 0 ? $"Zdarzenia do wysłania: {pending:N0}."
                                    : "Brak oczekujących zdarzeń.", "queue")
                };
                if (blocked > 0)
                    queue.Add(new RecorderDiagnosticEntry(null, "warning", "Wpisy zablokowane",
                        $"Zdarzenia: {blocked:N0}.", "queue"));
                queue.AddRange(recent);
                // inserting at index 0 puts the queue entry, then the blocked warning, then recent
                // entries ahead of the disk-full entry added above.
                entries.InsertRange(0, queue);
            }
        }
        catch (Exception error) when (error is IOException or
                                      UnauthorizedAccessException or
                                      SqliteException)
        {
            entries.Add(new RecorderDiagnosticEntry(null, "error",
                "Nie można odczytać kolejki wysyłki", "Dziennik lokalny jest chwilowo niedostępny.", "queue"));
        }
        // readable passes through unchanged from Read.
        return JsonSerializer.Serialize(new
        {
            entries,
            available = readable
        }, JsonSerializerOptions.Web);
    }
    // one committed journal status with the side markers the panel lamp needs; the game counts as
    // active only while the open session's process is still the same one. A journal not written
    // yet reads as empty and out of game, and is not created here.
    public static string Status(string database, Func<string, string> readTerminalStatus)
    {
        var present = JournalPresent(database);
        var (journal, gameActive) = present ? GameLogJournal.ReadPanelStatus(database)
            : (new DziennikPokladowyStatus(0, 0, 0, 0, null, null, null, null, null, null, null), false);
        return JsonSerializer.Serialize(new
        {
            journal,
            syncPaused = new GameSynchronizationPause(database).IsPaused,
            gameActive,
            storageFull = present && JournalStorageHealth.IsFull(database),
            terminalStatus = readTerminalStatus(database),
            retrying = present && new RecorderDiagnostics(database).IsRetrying(journal.LastDeliveryAcknowledgedAt)
        }, JsonSerializerOptions.Web);
    }
    // fixed device and scope bits keep panel decoding independent from runtime enum order.
    public static async Task<string> ConsentsAsync(string database, Uri address,
        CancellationToken ct)
    {
        // without a journal file no installation id is read and null is passed on.
        var installation = JournalPresent(database) ? GameLogJournal.ReadInstallationId(database)
            : (Guid?)null;
        using var device = new GameRememberedDevice(address);
        var consents = await device.ReadPanelConsentsAsync(installation, ct);
        // status goes out as the enum member name.
        return JsonSerializer.Serialize(new
        {
            status = consents.Status.ToString(),
            privateHistory = consents.Scopes.HasFlag(GameDeviceScopes.PrivateHistory),
            activeShip = consents.Scopes.HasFlag(GameDeviceScopes.ActiveShip),
            marketReports = consents.Scopes.HasFlag(GameDeviceScopes.MarketReports),
            terminalCapture = consents.Scopes.HasFlag(GameDeviceScopes.TerminalCapture)
        }, JsonSerializerOptions.Web);
    }

    // fail before changing text so the panel reports an unreadable or unwritable journal state.
    public static void SetPaused(string path, bool paused)
    {
        // the returned id is discarded; the call is made only so an unreadable journal throws
        // here.
        if (JournalPresent(path))
            GameLogJournal.ReadInstallationId(path);
        var pause = new GameSynchronizationPause(path);
        var wasPaused = pause.IsPaused;
        pause.SetPaused(paused);
        // a diagnostic is recorded only on a real transition, so repeating the same request adds
        // no entry.
        if (paused != wasPaused)
            new RecorderDiagnostics(path)
                .Record(paused ? RecorderDiagnosticCode.SyncPaused
                               : RecorderDiagnosticCode.SyncResumed);
    }

    // local-only cancel leaves stored claim material untouched when the service is unreachable.
    public static async Task ForgetAsync(string database, Uri address, CancellationToken ct)
    {
        using var device = new GameRememberedDevice(address);
        // read before the forget call; a device that was not paired then records no Unlinked
        // entry.
        var wasPaired = device.HasLocalPairing();
        await device.ForgetAsync(ct);
        if (wasPaired)
            new RecorderDiagnostics(database).Record(RecorderDiagnosticCode.Unlinked);
    }

    // empty liveness is still readable, while any malformed file remains an error.
    private static bool JournalPresent(string path)
    {
        try
        {
            // other failures, such as access denied, propagate instead of reading as absent.
            _ = File.GetAttributes(path);
            return true;
        }
        catch (Exception error) when (error is FileNotFoundException or
                                      DirectoryNotFoundException)
        {
            return false;
        }
    }
}
