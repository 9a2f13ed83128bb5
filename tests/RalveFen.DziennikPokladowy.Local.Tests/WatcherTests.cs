using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using RalveFen.Core.GameRecording;
using static RalveFen.DziennikPokladowy.Local.Tests.Fixture;

namespace RalveFen.DziennikPokladowy.Local.Tests;

public sealed class WatcherTests
{
    /// <summary>
    /// Short intervals so the watch loop reacts well within the waits below.
    /// </summary>
    private static readonly LogWatchOptions Fast =
        new("/proc", TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(20));

    /// <summary>
    /// Notices go into an unbounded channel that is never completed, so TryWrite never drops one
    /// and the watcher's callback never waits.
    /// </summary>
    private static Task Watch(StandInGame game, GameLogJournal journal, Channel<GameLogWatchNotice> notices,
        CancellationToken stop) =>
        GameLogWatcher.WatchLifecycleAsync(game.Log, Context, journal, notice => notices.Writer.TryWrite(notice), Fast, stop);

    /// <summary>
    /// Reads gameActive from the panel's status JSON for this database, as the panel would show it.
    /// </summary>
    private static bool GameActive(string db) =>
        JsonDocument.Parse(RecorderPanelData.Status(db, _ => "")).RootElement.GetProperty("gameActive").GetBoolean();

    [Fact]
    public async Task WatchLifecycle_RecordsTheGameFromStartToExit()
    {
        using var scratch = new Scratch();
        using var game = new StandInGame(scratch.Root);
        var db = scratch.Path("journal.db");
        using var journal = GameLogJournal.Open(game.Log, db, Context);
        var notices = Channel.CreateUnbounded<GameLogWatchNotice>();
        using var stop = new CancellationTokenSource();
        var watch = Watch(game, journal, notices, stop.Token);

        var started = await Next(notices.Reader, notice => notice.Change == GameLogWatchChange.Started);
        Assert.Equal(new GameBuild("LIVE", "4.10.3", 13220821), started.Session.Context.Build);
        game.Write(Shard(DateTimeOffset.UtcNow));
        // Waits for a Read notice that actually added events; reads that found nothing new are
        // skipped.
        await Next(notices.Reader, notice => notice is { Change: GameLogWatchChange.Read, ReadResult.AddedEvents: > 0 });
        Assert.True(GameActive(db));

        game.Quit();
        var ended = await Next(notices.Reader, notice => notice.Change == GameLogWatchChange.Ended);
        Assert.Equal(GameSessionEndReason.ProcessExited, ended.EndReason);
        Assert.Null(journal.GetOpenSession());
        Assert.False(GameActive(db));
        // Cancel and then await, so the watch has stopped before the journal is disposed at the
        // end of the scope.
        stop.Cancel();
        await watch;
    }

    [Fact]
    public async Task WatchLifecycle_RestartedOverAnOpenSession_ResumesItAfterAGap()
    {
        using var scratch = new Scratch();
        using var game = new StandInGame(scratch.Root);
        using var journal = GameLogJournal.Open(game.Log, scratch.Path("journal.db"), Context);
        var notices = Channel.CreateUnbounded<GameLogWatchNotice>();
        GameObservedSession session;
        // This first watch is cancelled without the game quitting, so its session stays open in
        // the journal.
        using (var first = new CancellationTokenSource())
        {
            var watch = Watch(game, journal, notices, first.Token);
            session = (await Next(notices.Reader, notice => notice.Change == GameLogWatchChange.Started)).Session;
            first.Cancel();
            await watch;
        }
        Assert.Equal(session, journal.GetOpenSession());

        using var stop = new CancellationTokenSource();
        var again = Watch(game, journal, notices, stop.Token);
        // Read notices may arrive first; the first notice of any other kind must be Resumed with
        // the same session.
        var resumed = await Next(notices.Reader, notice => notice.Change != GameLogWatchChange.Read);
        Assert.Equal((GameLogWatchChange.Resumed, session), (resumed.Change, resumed.Session));
        // The site's reader takes every queued event, the gap with the last confirmed time it carries.
        var read = GameEventBatchReader.Read(
            Encoding.UTF8.GetBytes("{\"events\":[" + string.Join(',', journal.ReadQueue(10).Select(item => item.Json)) + "]}"), 1 << 20, 10);
        Assert.All(read, item => Assert.Equal(GameEventReadStatus.Parsed, item.Status));
        Assert.NotNull(read.Select(item => item.Event!.Payload).OfType<GameRecordingGapObserved>().Single().LastConfirmedAt);
        game.Quit();
        await Next(notices.Reader, notice => notice.Change == GameLogWatchChange.Ended);
        stop.Cancel();
        await again;
    }

    [Fact]
    public async Task WatchAsync_ImportsTheLogAsItGrows()
    {
        using var scratch = new Scratch();
        var log = scratch.Path("Game.log");
        File.WriteAllLines(log, [Shard(Past)]);
        var saved = Channel.CreateUnbounded<GameLogJournalResult>();
        using var stop = new CancellationTokenSource();
        var watch = GameLogWatcher.WatchAsync(log, scratch.Path("journal.db"), Context,
            result => saved.Writer.TryWrite(result), stop.Token);

        // The line written before the watch started is imported on its first pass.
        Assert.Equal(1, (await Next(saved.Reader, _ => true)).AddedEvents);
        File.AppendAllLines(log, [Purchase(Past.AddSeconds(1))]);
        var grown = await Next(saved.Reader, result => result.AddedEvents > 0);
        // Nothing delivers the queue here, so both imported events are still pending.
        Assert.Equal((1, 2L), (grown.AddedEvents, grown.PendingEvents));
        stop.Cancel();
        await watch;
    }
}
