using System.Diagnostics;
using System.Text.Json;
using static RalveFen.DziennikPokladowy.Local.Tests.Fixture;

namespace RalveFen.DziennikPokladowy.Local.Tests;

public sealed class PanelTests
{
    // The payload shapes the Windows panel (JournalModel) reads.
    private sealed record Storage(int Days, int Megabytes, long Removable, long? Removed);
    private sealed record Diagnostics(RecorderDiagnosticEntry[] Entries, bool Available);
    private sealed record Snapshot(
        DziennikPokladowyStatus Journal, bool SyncPaused, bool GameActive, bool StorageFull, string TerminalStatus, bool Retrying);

    /// <summary>
    /// Web options read the panel's camelCase names.
    /// </summary>
    private static T Read<T>(string json) => JsonSerializer.Deserialize<T>(json, JsonSerializerOptions.Web)!;

    private static string Journal(Scratch scratch, bool acknowledge)
    {
        var db = scratch.Path("journal.db");
        Import(scratch.Path("Game.log"), db, acknowledge, Shard(Past), Shard(Past.AddSeconds(1)));
        return db;
    }

    [Fact]
    public void Storage_ReadsSavesAndClears()
    {
        using var scratch = new Scratch();
        var db = Journal(scratch, acknowledge: true);
        // The defaults are 30 days and 100 MB, and both acknowledged events can be removed.
        Assert.Equal(new Storage(30, 100, 2, null), Read<Storage>(RecorderPanelData.Storage(db, ["read"])));
        // Saving changes the limits without trimming, so nothing is removed and both stay
        // removable.
        Assert.Equal(new Storage(7, 500, 2, 0), Read<Storage>(RecorderPanelData.Storage(db, ["save", "7", "500"])));
        Assert.Equal(new Storage(7, 500, 0, 2), Read<Storage>(RecorderPanelData.Storage(db, ["clear"])));
    }

    /// <summary>
    /// Missing megabytes, a non-number, zero days and an unknown action all throw. The path does
    /// not exist, so validation comes before any file access.
    /// </summary>
    [Theory]
    [InlineData("save", "7")]
    [InlineData("save", "siedem", "500")]
    [InlineData("save", "0", "500")]
    [InlineData("drop")]
    public void Storage_RefusesAMalformedRequest(params string[] action) =>
        Assert.ThrowsAny<ArgumentException>(() =>
            RecorderPanelData.Storage(Path.Combine(Path.GetTempPath(), "ralvefen-missing", "journal.db"), action));

    [Fact]
    public void Diagnostics_ShowsTheQueueTheFullDiskAndRecordedEntries()
    {
        using var scratch = new Scratch();
        var db = Journal(scratch, acknowledge: false);
        new RecorderDiagnostics(db).Record(RecorderDiagnosticCode.GameStarted);
        // The recording process publishes the full disk; the panel reads it from another process.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true,
        };
        foreach (var argument in new[] { typeof(PanelTests).Assembly.Location, "hold-full", db })
            start.ArgumentList.Add(argument);
        using var recorder = Process.Start(start)!;
        // Waiting for "full" ensures the state is published before the panel reads it.
        Assert.Equal("full", recorder.StandardOutput.ReadLine());
        var shown = Read<Diagnostics>(RecorderPanelData.Diagnostics(db));
        // Closing stdin lets the helper process end.
        recorder.StandardInput.Close();
        recorder.WaitForExit();

        Assert.True(shown.Available);
        Assert.Equal(
            ["Oczekujące na wysłanie", "Połączenie z grą", "Połączenie z grą", "Dysk jest pełny", "Rozpoczęto sesję gry"],
            shown.Entries.Select(entry => entry.Title));
    }

    [Fact]
    public void SetPaused_RecordsOneEntryPerChange()
    {
        using var scratch = new Scratch();
        var db = Journal(scratch, acknowledge: false);
        // Five calls make only three changes, and repeats add no entry.
        foreach (var paused in new[] { true, true, false, false, true })
            RecorderPanelData.SetPaused(db, paused);
        Assert.Equal(["Zapauzowano wysyłanie", "Wznowiono wysyłanie", "Zapauzowano wysyłanie"],
            new RecorderDiagnostics(db).Read().Entries.Select(entry => entry.Title));
    }

    [Fact]
    public void Status_ReportsTheJournalWithItsMarkers()
    {
        using var scratch = new Scratch();
        var db = Journal(scratch, acknowledge: false);
        RecorderPanelData.SetPaused(db, true);
        new RecorderDiagnostics(db).Record(RecorderDiagnosticCode.ConnectionInterrupted);
        // The terminal status lookup is called with the journal path. A recorded interruption
        // makes Retrying true.
        var status = Read<Snapshot>(RecorderPanelData.Status(db, path => path == db ? "Terminal gotowy" : ""));
        Assert.Equal((2L, true, false, false, "Terminal gotowy", true),
            (status.Journal.PendingEvents, status.SyncPaused, status.GameActive, status.StorageFull,
                status.TerminalStatus, status.Retrying));
    }

    [Fact]
    public void Status_OfAJournalNotWrittenYet_IsEmptyAndOutOfGameWithoutCreatingIt()
    {
        using var scratch = new Scratch();
        var db = scratch.Path("journal.db");
        // Pausing is remembered even before the journal exists.
        RecorderPanelData.SetPaused(db, true);
        var status = Read<Snapshot>(RecorderPanelData.Status(db, path => path == db ? "Terminal gotowy" : ""));
        Assert.Equal((0L, 0L, true, false, false, "Terminal gotowy", false),
            (status.Journal.JournalBytes, status.Journal.PendingEvents, status.SyncPaused, status.GameActive,
                status.StorageFull, status.TerminalStatus, status.Retrying));
        // Reading status must not create the journal file.
        Assert.False(File.Exists(db));
    }

    [Fact]
    public void RecorderDiagnostics_KeepTheNewestEntriesWithinRetention()
    {
        using var scratch = new Scratch();
        var db = scratch.Path("journal.db");
        new RecorderDiagnostics(db, new FixedClock(Past)).Record(RecorderDiagnosticCode.GameEnded);
        // Fifteen days later, the GameEnded entry is past retention.
        var later = new RecorderDiagnostics(db, new FixedClock(Past.AddDays(15)));
        // Of 130 entries, only the newest 128 are kept, so entries[0] holds count 130.
        for (var count = 1; count <= 130; count++) later.Record(RecorderDiagnosticCode.QueueConfirmed, count);
        var (entries, readable) = later.Read();
        Assert.True(readable);
        Assert.Equal(128, entries.Length);
        Assert.Equal(("queue", "Potwierdzenia dla partii: 130."), (entries[0].Tab, entries[0].Detail));
        Assert.DoesNotContain(entries, entry => entry.Title == "Zakończono sesję gry");
    }

    [Fact]
    public void RecorderDiagnostics_ReportAnUnreadableFileAndStartAgain()
    {
        using var scratch = new Scratch();
        var db = scratch.Path("journal.db");
        File.WriteAllText(db + ".diagnostics.json", "[{");
        // The file mode keeps it readable, so the failure comes from its content alone.
        File.SetUnixFileMode(db + ".diagnostics.json", UnixFileMode.UserRead | UnixFileMode.UserWrite);
        var diagnostics = new RecorderDiagnostics(db);
        Assert.Equal((0, false), (diagnostics.Read().Entries.Length, diagnostics.Read().Readable));
        // After an unreadable file, recording starts a fresh list with only the new entry.
        diagnostics.Record(RecorderDiagnosticCode.Linked);
        Assert.Equal(["Połączono ze RalveFenem"], diagnostics.Read().Entries.Select(entry => entry.Title));
    }
}
