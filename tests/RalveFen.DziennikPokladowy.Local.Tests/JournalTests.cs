using System.Text.Json;
using Microsoft.Data.Sqlite;
using RalveFen.Core.GameRecording;
using static RalveFen.DziennikPokladowy.Local.Tests.Fixture;

namespace RalveFen.DziennikPokladowy.Local.Tests;

public sealed class JournalTests
{
    [Fact]
    public void Import_StoresTheLogOnceAndTakesACutLogAsANewSource()
    {
        using var scratch = new Scratch();
        var (log, db) = (scratch.Path("Game.log"), scratch.Path("journal.db"));
        // The unstamped line is not an event, so only two are added.
        var first = Import(log, db, false, Shard(Past), "continued text", Purchase(Past.AddSeconds(1)));
        Assert.Equal((2, 2L, false), (first.AddedEvents, first.PendingEvents, first.SourceReset));
        // Importing an unchanged log again adds nothing.
        var again = GameLogJournal.Import(log, db, Context);
        Assert.Equal((0, 2L), (again.AddedEvents, again.PendingEvents));
        // Rewriting the log shorter counts as a cut. It is read as a new source, and its event is
        // added beside the two pending ones.
        var cut = Import(log, db, false, Shard(Past.AddSeconds(2)));
        Assert.Equal((1, 3L, true), (cut.AddedEvents, cut.PendingEvents, cut.SourceReset));
    }

    [Fact]
    public void ImportTelemetryReplay_KeepsOnlyTheWalletDeltas()
    {
        using var scratch = new Scratch();
        var (replay, db) = (scratch.Path("telemetry.jsonl"), scratch.Path("journal.db"));
        File.WriteAllLines(replay,
        [
            """{"schemaVersion":1,"observedAt":"2025-03-01T10:00:00Z","frame":{"actor":{"state":{"crewRole":"ACTOR_CREW_ROLE_PILOT","uecBalance":"1000"}}}}""",
            """{"schemaVersion":1,"observedAt":"2025-03-01T10:00:10Z","frame":{"actor":{"state":{"crewRole":"ACTOR_CREW_ROLE_PILOT","uecBalance":"1500"}}}}""",
        ]);
        var context = Context with { Build = new GameBuild("LIVE", "4.10.3", 13220821) };
        var first = GameLogJournal.ImportTelemetryReplay(replay, db, context);
        // Balances 1000 then 1500 give one delta of 500.
        Assert.Equal((1, 1L), (first.AddedEvents, first.PendingEvents));
        // Replaying the same file again adds nothing.
        Assert.Equal(0, GameLogJournal.ImportTelemetryReplay(replay, db, context).AddedEvents);
        using var journal = GameLogJournal.OpenQueue(db, context.InstallationId);
        var stored = JsonSerializer.Deserialize<GameEventEnvelope>(journal.ReadQueue(1)[0].Json, JsonSerializerOptions.Web)!;
        Assert.Equal(500m, Assert.IsType<GameWalletDeltaObserved>(stored.Payload).DeltaAuec);
    }

    [Theory]
    [InlineData(GameEventReceiptStatus.Stored, 0)]
    [InlineData(GameEventReceiptStatus.Duplicate, 0)]
    [InlineData(GameEventReceiptStatus.NeedsReview, 0)]
    [InlineData(GameEventReceiptStatus.NotPermitted, 2)]
    [InlineData(GameEventReceiptStatus.Invalid, 2)]
    public void Receipts_ClearDeliveredEventsAndBlockRefusedOnes(GameEventReceiptStatus status, long blocked)
    {
        using var scratch = new Scratch();
        var db = scratch.Path("journal.db");
        Import(scratch.Path("Game.log"), db, false, Shard(Past), Shard(Past.AddSeconds(1)));
        // Accepted receipts clear both events. Refused ones remove them from the queue but keep
        // them as blocked.
        Assert.Equal(2 - blocked, Receipt(db, status));
        var queue = GameLogJournal.ReadDiagnosticQueue(db);
        Assert.Equal((0L, blocked), (queue.Pending, queue.Blocked));
        Assert.All(queue.Recent, entry => Assert.StartsWith("Wstrzymane · ", entry.Detail));
    }

    [Fact]
    public void MaintainRetention_TrimsSentEventsToTheSetDaysAndSize()
    {
        using var scratch = new Scratch();
        var (log, db) = (scratch.Path("Game.log"), scratch.Path("journal.db"));
        var recent = DateTimeOffset.UtcNow.AddHours(-1);
        // Both events are acknowledged. Past is far older than seven days, while recent is an hour
        // old.
        Import(log, db, true, Shard(Past), Shard(recent));
        File.AppendAllLines(log, [Shard(Past.AddSeconds(1))]);
        // The appended event is imported but not acknowledged, so it stays pending.
        GameLogJournal.Import(log, db, Context);
        GameLogJournal.MaintainRetention(db, new JournalRetention(7, 10));
        // Only the sent event older than seven days goes; the unsent one stays however old.
        Assert.Equal(1, GameLogJournal.MaintainRetention(db));
        Assert.Equal((1L, 1L), (GameLogJournal.ReadRetention(db).Removable, GameLogJournal.ReadStatus(db).PendingEvents));

        // About 12 MB of sent events is trimmed, oldest first, until the live pages fit in 10 MB.
        Import(log, db, true, [.. Enumerable.Range(1, 11000).Select(i => Purchase(recent.AddMilliseconds(i)))]);
        // Each call trims a part, so it is repeated until nothing more goes.
        while (GameLogJournal.MaintainRetention(db) > 0) { }
        // A read-only connection without pooling leaves no handle on the file after the test.
        using var connection = new SqliteConnection($"Data Source={db};Mode=ReadOnly;Pooling=False");
        connection.Open();
        long Pragma(string name)
        {
            using var command = connection.CreateCommand();
            command.CommandText = $"PRAGMA {name};";
            return (long)command.ExecuteScalar()!;
        }
        // Live bytes are (pages − free pages) × page size. They must fall between 8 MiB and 10
        // MiB, so enough is trimmed but not far more.
        Assert.InRange((Pragma("page_count") - Pragma("freelist_count")) * Pragma("page_size"), 8L << 20, 10L << 20);
    }
}
