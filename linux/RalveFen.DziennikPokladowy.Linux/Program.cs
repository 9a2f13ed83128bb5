using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using RalveFen.Core.GameRecording;
using RalveFen.DziennikPokladowy.Capture;
using RalveFen.DziennikPokladowy.Local;

namespace RalveFen.DziennikPokladowy.Linux;

/// <summary>
/// The Linux recorder's console start. Without a command it pairs the device when needed and then
/// records the game into the journal and sends it to the site, as RecorderHost does on Windows,
/// until Ctrl+C or SIGTERM. A panel command prints the JSON RecorderPanelData makes.
/// </summary>
[SupportedOSPlatform("linux")]
internal static class Program
{
    private const string Usage = """
        Dziennik pokładowy RalveFena dla Linuksa

        Użycie: RalveFen.DziennikPokladowy.Linux [polecenie]

          (bez polecenia)        połącz urządzenie z kontem, jeśli trzeba, i zapisuj grę z kanału LIVE
          KANAŁ                  zapisuj grę uruchomioną z kanału KANAŁ, np. PTU
          ŚCIEŻKA/Game.log       zapisuj podany plik Game.log
          status                 stan dziennika i połączenia
          diagnostics            wpisy diagnostyczne i kolejka wysyłki
          storage read           ustawienia przechowywania
          storage save DNI MB    zapisz ustawienia przechowywania (1–365 dni, 10–1024 MB)
          storage clear          usuń wysłane wpisy z dziennika
          pause | resume         wstrzymaj albo wznów wysyłanie
          permissions            zezwolenia urządzenia na stronie
          forget                 odłącz to urządzenie

        Zapis kończy Ctrl+C. Adres strony można zmienić zmienną RALVEFEN_RECORDER_SITE.
        """;

    private static string DefaultJournal => Path.Combine(GameRecorderPlatform.StateDirectory(), "journal.db");

    private static async Task<int> Main(string[] args)
    {
        using CancellationTokenSource stop = new();
        // Setting Cancel stops the runtime from ending the process at once. The cancelled token
        // then unwinds the pending awaits to the catch that returns 0.
        void Stop(PosixSignalContext signal)
        {
            signal.Cancel = true;
            stop.Cancel();
        }
        // Disposing these registrations when Main ends restores the default signal handling.
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
        try
        {
            var site = GameDevicePilotClient.ResolveSite();
            switch (args)
            {
                case ["status"]:
                    Console.WriteLine(await StatusAsync(site, stop.Token));
                    return 0;
                case ["diagnostics"]:
                    Console.WriteLine(RecorderPanelData.Diagnostics(await JournalAsync(site, stop.Token)));
                    return 0;
                // The remaining arguments go to Storage as its action. Its ArgumentException gives
                // exit code 2 with a hint, not the 1 that the outer catch would give.
                case ["storage", .. var action]:
                    var journal = await JournalAsync(site, stop.Token);
                    try { Console.WriteLine(RecorderPanelData.Storage(journal, action)); }
                    catch (ArgumentException)
                    {
                        Console.Error.WriteLine("Nieprawidłowe ustawienia przechowywania. Podaj „storage read”, „storage clear” albo „storage save DNI MB” (1–365 dni, 10–1024 MB).");
                        return 2;
                    }
                    return 0;
                case ["pause" or "resume"]:
                    RecorderPanelData.SetPaused(await JournalAsync(site, stop.Token), args[0] == "pause");
                    Console.WriteLine(await StatusAsync(site, stop.Token));
                    return 0;
                case ["permissions"]:
                    Console.WriteLine(await RecorderPanelData.ConsentsAsync(await JournalAsync(site, stop.Token), site, stop.Token));
                    return 0;
                case ["forget"]:
                    // This journal variable was declared in the storage case and shares the
                    // switch's scope.
                    journal = await JournalAsync(site, stop.Token);
                    await RecorderPanelData.ForgetAsync(journal, site, stop.Token);
                    // The consents are read from the same journal path that was used before
                    // forgetting.
                    Console.WriteLine(await RecorderPanelData.ConsentsAsync(journal, site, stop.Token));
                    return 0;
                case ["-h" or "--help" or "pomoc"]:
                    Console.WriteLine(Usage);
                    return 0;
                case []:
                    return await RecordAsync(site, "LIVE", stop);
                // A single argument that is not an option is a channel name or a log path. Any
                // other dash argument prints the usage.
                case [var source] when !source.StartsWith('-'):
                    return await RecordAsync(site, source, stop);
                default:
                    Console.Error.WriteLine(Usage);
                    return 2;
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
            return 0;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or SqliteException
            or HttpRequestException or JsonException or ArgumentException)
        {
            // The listed failures exit with 1. Any other exception is not caught here.
            Console.Error.WriteLine(error.Message);
            return 1;
        }
    }

    /// <summary>
    /// As RecorderHost.ReadBindingAsync: an approved link uses its installation's journal;
    /// otherwise the pairing state is read locally and the default journal is used.
    /// </summary>
    private static async Task<(bool Paired, string Journal)> ReadBindingAsync(Uri site, CancellationToken ct)
    {
        using GameRememberedDevice device = new(site);
        using GameRememberedDevice.RecordingBinding? binding = await LinkedRecorder.TryOpenBindingAsync(device, ct);
        return binding is null
            ? (device.HasLocalPairing(), DefaultJournal)
            : (true, LinkedRecorder.DeviceJournal(DefaultJournal, binding.InstallationId));
    }

    private static async Task<string> JournalAsync(Uri site, CancellationToken ct) => (await ReadBindingAsync(site, ct)).Journal;

    /// <summary>
    /// The panel's status of the journal in use, with whether this device is paired.
    /// </summary>
    private static async Task<string> StatusAsync(Uri site, CancellationToken ct)
    {
        var (paired, journal) = await ReadBindingAsync(site, ct);
        // The panel status must parse as a JSON object, or this line throws. Paired and database
        // are then set on top of it.
        var status = JsonNode.Parse(RecorderPanelData.Status(journal, ReadTerminalStatus))!.AsObject();
        status["paired"] = paired;
        status["database"] = journal;
        return status.ToJsonString();
    }

    private static async Task<int> RecordAsync(Uri site, string source, CancellationTokenSource stop)
    {
        CancellationToken ct = stop.Token;
        Func<string?> discover;
        if (LinuxGameLogDiscovery.IsChannel(source))
        {
            discover = () => GameRecorderPlatform.FindGameLog(source);
            Console.WriteLine($"Dziennik czeka na grę uruchomioną z kanału {source}.");
        }
        else
        {
            // The path is resolved once, so a later change of the working directory does not move
            // it.
            string log = Path.GetFullPath(source);
            discover = () => log;
            Console.WriteLine($"Dziennik zapisuje {log}.");
        }
        // This device is disposed before recording begins. A failed pairing exits with 1 before
        // anything is recorded.
        using (GameRememberedDevice device = new(site))
        {
            using GameRememberedDevice.RecordingBinding? binding = await LinkedRecorder.TryOpenBindingAsync(device, ct);
            if (binding is null && !await PairAsync(device, site, ct)) return 1;
        }
        // This returns only after both tasks end. A revocation cancels stop, and the record loop
        // then ends too.
        await Task.WhenAll(
            RecordLoopAsync(site, discover, ct),
            LinkedRecorder.WatchDeviceStatusAsync(
                site,
                _ => Console.Error.WriteLine("RalveFen prosi o sprawdzenie aktualizacji Dziennika pokładowego."),
                async token =>
                {
                    // Off Windows the device keeps its local link after a revocation, so it is
                    // forgotten here; that ends the recording.
                    using GameRememberedDevice revoked = new(site);
                    await revoked.ForgetAsync(token);
                    Console.WriteLine("Urządzenie odłączono na stronie RalveFena. Zapis zakończony.");
                    await stop.CancelAsync();
                },
                ct,
                identifier => new RecorderDiagnostics(
                    LinkedRecorder.DeviceJournal(DefaultJournal, identifier)).Record(
                    RecorderDiagnosticCode.Unlinked)));
        return 0;
    }

    /// <summary>
    /// Pairs by the code shown here, which the user approves on the site.
    /// </summary>
    private static async Task<bool> PairAsync(GameRememberedDevice device, Uri site, CancellationToken ct)
    {
        Console.WriteLine("Dziennik nie jest jeszcze połączony z kontem RalveFena.");
        GameRememberedLink link = await device.LinkAsync(prompt =>
        {
            Console.WriteLine($"Kod połączenia: {prompt.VerificationCode}");
            // The code goes in the URL fragment, which the browser does not send to the site.
            Console.WriteLine($"Otwórz {new Uri(site, "/polacz-dziennik#" + prompt.VerificationCode)} i potwierdź ten kod (ważny do {prompt.ExpiresAt.ToLocalTime():HH:mm}).");
        }, ct);
        bool linked = link.Status == GameDevicePairingStatus.Linked;
        // A failed pairing is logged in the default journal, and a linked one in its
        // installation's journal.
        string journal = linked ? LinkedRecorder.DeviceJournal(DefaultJournal, link.InstallationId) : DefaultJournal;
        new RecorderDiagnostics(journal).Record(linked ? RecorderDiagnosticCode.Linked : RecorderDiagnosticCode.PairingFailed);
        Console.WriteLine(linked ? "Połączono z RalveFenem." : "Nie udało się dokończyć połączenia ze RalveFenem.");
        return linked;
    }

    /// <summary>
    /// As RecorderHost.RecordAsync: the listed transient failures are retried after 5 s.
    /// </summary>
    private static async Task RecordLoopAsync(Uri site, Func<string?> discover, CancellationToken ct)
    {
        // RunAsync is started again whenever it returns before cancellation. An unlisted exception
        // ends the loop and faults WhenAll.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Linux never asks to interrupt for an update or to switch release.
                await LinkedRecorder.RunAsync(
                    site,
                    DefaultJournal,
                    discover,
                    CreateVisit,
                    interruptForUpdate: () => false,
                    switchRelease: () => false,
                    ct);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                or SqliteException or HttpRequestException)
            {
                Console.Error.WriteLine(exception.Message);
                // The delay throws once stop is cancelled, so shutdown does not wait out the 5 s.
                await Task.Delay(TimeSpan.FromSeconds(5), ct);
            }
        }
    }

    /// <summary>
    /// Terminal capture needs a native X11 or a Hyprland session. Elsewhere a visit captures
    /// nothing, as the sampler does when the session is not supported.
    /// </summary>
    private static RecorderVisit CreateVisit(string log, string database, GameRememberedDevice device, Func<bool> enabled)
    {
        if (!AutomaticGameWindowSampler.HasSupportedSession)
            return new RecorderVisit(_ => { }, _ => Task.CompletedTask);
        // Each visit has its own last status, so a new visit writes its first status again.
        string? lastStatus = null;
        TerminalVisitObserver observer = WindowManager.CreateLinuxObserver(log, database, device, enabled, text =>
        {
            // Only a changed status is written, as on Windows.
            if (lastStatus == text) return;
            lastStatus = text;
            PublishTerminalStatus(database, text);
        });
        return new RecorderVisit(observer.Observe, observer.RunAsync);
    }

    // The terminal status side file beside the journal is plain file I/O, shared with the
    // Windows panel, so the Linux start reads and writes the same file.
#pragma warning disable CA1416
    private static string ReadTerminalStatus(string database) => WindowsPanelState.ReadTerminalStatus(database);

    private static void PublishTerminalStatus(string database, string text) => WindowsPanelState.PublishTerminalStatus(database, text);
#pragma warning restore CA1416
}
