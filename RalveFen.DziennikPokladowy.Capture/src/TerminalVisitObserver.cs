/*
 * Waits for game log notices that report a market layout, then reads the latest automatic terminal
 * visit from the log and database and hands it to the capture delegate, reporting progress through
 * publishStatus. Observe is the producer and RunAsync the single consumer, joined by a one-slot
 * channel.
 */
using System.Runtime.Versioning;
using System.Threading.Channels;
using Microsoft.Data.Sqlite;
using RalveFen.DziennikPokladowy.Local;

namespace RalveFen.DziennikPokladowy.Capture;

[SupportedOSPlatform("linux")]
[SupportedOSPlatform("windows10.0.19045.0")]
public sealed class TerminalVisitObserver(
    string log,
    string database,
    Func<GameLiveTerminalEvidence, Func<GameAutomaticTerminalVisitState>,
        CancellationToken, Task<int>> capture,
    Action<string> publishStatus)
{
    /// <summary>
    /// With one slot and DropOldest, a burst of layout notices collapses into one pending wake-up,
    /// and TryWrite in Observe does not block.
    /// </summary>
    readonly Channel<bool> layouts = Channel.CreateBounded<bool>(
        new BoundedChannelOptions(1)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = true
        });
    /// <summary>
    /// Event id of the last visit handed to capture; the same visit seen again is skipped.
    /// </summary>
    string? lastAnchor;
    public void Observe(GameLogWatchNotice notice)
    {
        if (notice.ReadResult?.HasMarketLayout == true)
            layouts.Writer.TryWrite(true);
    }

    public async Task RunAsync(CancellationToken ct)
    {
        publishStatus("Czeka na wczytanie oferty");
        try
        {
            await foreach (var _ in layouts.Reader.ReadAllAsync(ct))
            {
                try
                {
                    var visit = GameLogJournal.ReadAutomaticTerminalVisit(
                        log,
                        database);
                    // The visit may not be readable yet, so it is retried up to four more times
                    // 400 ms apart, about 1.6 s at most, before this signal is dropped.
                    for (var attempt = 0; visit is null && attempt < 4;
                        attempt++)
                    {
                        await Task.Delay(
                            TimeSpan.FromMilliseconds(400),
                            ct);
                        visit = GameLogJournal.ReadAutomaticTerminalVisit(
                            log,
                            database);
                    }
                    if (visit is null || visit.Event.EventId == lastAnchor)
                        continue;
                    lastAnchor = visit.Event.EventId;
                    publishStatus("Wczytano ofertę terminala");
                    // The capture delegate gets a callback so it can re-read the visit's state
                    // from the log and database while it works.
                    var queued = await capture(
                        visit,
                        () => GameLogJournal.GetAutomaticTerminalVisitState(
                            log,
                            database,
                            visit),
                        ct);
                    publishStatus(queued > 0
                        ? $"Przesłano kadry terminala · {queued}"
                        : "Obserwacja terminala zakończona");
                }
                catch (Exception exception) when (exception is IOException
                    or UnauthorizedAccessException or SqliteException or
                    System.Text.Json.JsonException)
                {
                    // Read errors are reported, and the loop goes on to wait for the next layout
                    // signal.
                    publishStatus("Brak bieżących danych z gry");
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        finally
        {
            // Runs after cancellation and after any error that escapes, so the final status is
            // published in both cases.
            publishStatus("Obserwacja terminala zakończona");
        }
    }
}
