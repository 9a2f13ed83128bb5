/*
 * Journal page records: events plus timestamp-and-event-ID cursors for next and newer pages, with
 * a revision.
 */
namespace RalveFen.Core.GameRecording;

public sealed record GameJournalCursor(
    DateTimeOffset At,
    string EventId);

public sealed record GameJournalPage(
    GameEventEnvelope[] Events,
    GameJournalCursor? Next,
    long Revision = 0,
    GameJournalCursor? Newer = null);
