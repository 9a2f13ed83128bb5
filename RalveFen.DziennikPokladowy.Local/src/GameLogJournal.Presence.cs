/*
 * Drives the lifetime of the single open game session stored in OpenGameSession and the writes
 * tied to it. Start records the session with its start event, Resume and Checkpoint move its
 * confirmation time, Read and ReadFinal import the game log under a source keyed by the session,
 * AppendLiveTelemetry adds telemetry samples, and End removes the session together with its
 * mission and market state. Each public method takes the operations lock and compares the stored
 * session with the caller's before writing. Each write runs in one transaction.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using RalveFen.Core.GameRecording;
using RalveFen.DziennikPokladowy.Logs;

namespace RalveFen.DziennikPokladowy.Local;

public sealed partial class GameLogJournal
{
    public void Start(
        GameObservedSession session,
        GameEventEnvelope started,
        DateTimeOffset? confirmedAt = null)
    {
        using var _ = operations.EnterScope();
        var current = ReadOpenSession();
        // Starting the same session again is allowed. The start event is deduplicated by id, and
        // the row insert does nothing, which keeps the stored checkpoint.
        if (current is not null && current != session)
            throw new IOException("Zakończ poprzednią sesję przed otwarciem nowej.");
        if (!MatchesSession(session, started)
            || started.Source != GameEventSource.LocalProcess
            || started.ObservedAt != session.StartedAt
            || started.Payload is not GameSessionObserved
            {
                Change: GameSessionChange.Started, EndReason: null,
            })
            throw new ArgumentException("Początek musi należeć do zapisywanej sesji.", nameof(started));
        using var transaction = db.BeginTransaction();
        SaveEvents(transaction, [started]);
        // A confirmation time earlier than the start is stored as null rather than kept.
        using var command = Command(transaction,
            "INSERT INTO OpenGameSession (Slot, Contents) VALUES (1, $contents)\n"
            + "ON CONFLICT (Slot) DO NOTHING;",
            ("$contents", SessionJson(
                session, confirmedAt is { } value && value >= session.StartedAt ? value : null)));
        command.ExecuteNonQuery();
        transaction.Commit();
    }

    public void Resume(GameObservedSession session, DateTimeOffset confirmedAt)
    {
        using var _ = operations.EnterScope();
        if (ReadSessionState() is not { } state || state.Session != session)
            throw new IOException("Wznowienie wymaga zapisanej, zgodnej sesji.");
        // Clamped so the gap is never stamped before the session start.
        var observedAt = confirmedAt >= session.StartedAt ? confirmedAt : session.StartedAt;
        // The stored checkpoint bounds the gap only when it lies between the session start
        // and this confirmation.
        var crashHint = state.LastConfirmedAt is { } old
            && old >= session.StartedAt
            && old <= confirmedAt
                ? old : (DateTimeOffset?)null;
        var gap = GameSessionLifetime.RecordingGap(
            session.Context, GameRecordingGapReason.ObservationConflict, observedAt, crashHint);
        using var transaction = db.BeginTransaction();
        SaveEvents(transaction, [gap]);
        // The stored checkpoint never moves backward. Example: with a start at 10:00 and 10:20
        // stored, confirmedAt 10:30 gives hint 10:20 and checkpoint 10:30, while 10:15 gives no
        // hint and keeps 10:20.
        var checkpoint = confirmedAt >= session.StartedAt
            && (state.LastConfirmedAt is not { } oldCheckpoint
                || confirmedAt >= oldCheckpoint)
                ? confirmedAt : state.LastConfirmedAt;
        SetSessionCheckpoint(transaction, session, checkpoint);
        transaction.Commit();
    }

    public void Checkpoint(GameObservedSession session, DateTimeOffset confirmedAt)
    {
        using var _ = operations.EnterScope();
        if (ReadSessionState() is not { } state || state.Session != session)
            throw new IOException("Potwierdzenie wymaga zapisanej, zgodnej sesji.");
        // Checkpoints only move forward within the session.
        if (confirmedAt < session.StartedAt || confirmedAt <= state.LastConfirmedAt) return;
        // When no checkpoint is stored, the lifted comparison with null is false, so the first
        // confirmation is written.
        using var transaction = db.BeginTransaction();
        SetSessionCheckpoint(transaction, session, confirmedAt);
        transaction.Commit();
    }

    private static void SetSessionCheckpoint(
        SqliteTransaction transaction, GameObservedSession session, DateTimeOffset? confirmedAt)
    {
        using var command = Command(transaction,
            "UPDATE OpenGameSession SET Contents = $contents WHERE Slot = 1;",
            ("$contents", SessionJson(session, confirmedAt)));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The Web options produce camelCase names, which the SQL elsewhere relies on through paths
    /// such as $.context.sessionId, $.startedAt and $.lastConfirmedAt.
    /// </summary>
    private static string SessionJson(
        GameObservedSession session, DateTimeOffset? lastConfirmedAt)
        => JsonSerializer.Serialize(new OpenSessionState(
            session.Context, session.Process, session.StartedAt,
            lastConfirmedAt?.ToUniversalTime()), JsonSerializerOptions.Web);

    public GameLogJournalResult Read(GameObservedSession session, CancellationToken ct)
        => Read(session, ct, null);

    public GameLogJournalResult ReadFinal(
        GameObservedSession session, GameLogTail tail, CancellationToken ct)
        => Read(session, ct, tail);

    private GameLogJournalResult Read(
        GameObservedSession session, CancellationToken ct, GameLogTail? tail)
    {
        using var _ = operations.EnterScope();
        // Besides the session matching, the journal needs a log source from the same installation.
        if (ReadOpenSession() != session || source == null || session.Context.InstallationId != source.Context.InstallationId)
            throw new IOException("Odczyt logu wymaga tej samej otwartej sesji.");
        // The key combines the journal's log path with the session's context, so each session
        // keeps its own cursor. Since is the session start, which lets ImportSource skip a log
        // older than the session and record a gap on rotation.
        return ImportSource(CreateSource(source.Path, session.Context, session.StartedAt), ct, tail);
    }

    public void End(
        GameObservedSession session,
        GameEventEnvelope ended,
        GameSessionEndReason reason)
    {
        using var _ = operations.EnterScope();
        if (ReadOpenSession() != session
            || !MatchesSession(session, ended)
            || ended.Source != GameEventSource.LocalProcess
            || ended.ObservedAt < session.StartedAt
            || ended.Payload is not GameSessionObserved
            {
                Change: GameSessionChange.Ended,
                EndReason: var observedReason,
            } || observedReason != reason)
            throw new IOException("Zakończenie wymaga tej samej otwartej sesji.");
        using var transaction = db.BeginTransaction();
        SaveEvents(transaction, [ended]);
        // source is known to be non-null here because MatchesSession has already checked it.
        var logKey = CreateSource(source!.Path, session.Context, session.StartedAt).Key;
        // Mission and market state are cleared under the session's key in the same transaction
        // that deletes the session row.
        MissionCheckpoint.Clear(transaction, logKey);
        ClearMarketContext(transaction, logKey);
        using var command = Command(transaction, "DELETE FROM OpenGameSession WHERE Slot = 1;");
        command.ExecuteNonQuery();
        transaction.Commit();
    }

    internal bool AppendLiveTelemetry(GameObservedSession session, GameEventEnvelope sample)
    {
        using var _ = operations.EnterScope();
        // Only these telemetry payloads, carrying no place, are accepted here.
        var validSource = sample is
        {
            Source: GameEventSource.LocalTelemetry,
            Place: null,
        } && sample.Payload is GamePilotObserved or GameWalletDeltaObserved
            or GameInputAvailabilityObserved or GameCharacterActivityObserved
            or GameFlightObserved or GameLandingGearObserved;
        if (ReadOpenSession() != session || !MatchesSession(session, sample)
            || sample.ObservedAt < session.StartedAt || !validSource) return false;
        using var transaction = db.BeginTransaction();
        var inserted = SaveEvents(transaction, [sample]);
        transaction.Commit();
        // The result is also false when the sample's id is already stored.
        return inserted > 0;
    }

    /// <summary>
    /// The envelope must carry the session's installation, session id and build, and the session's
    /// installation must be the journal's.
    /// </summary>
    private bool MatchesSession(GameObservedSession session, GameEventEnvelope sample) =>
        source != null
        && session.Context.IsValid
        && session.Context.InstallationId == source.Context.InstallationId
        && sample.InstallationId == session.Context.InstallationId
        && sample.SessionId == session.Context.SessionId
        && sample.Build == session.Context.Build;

    /// <summary>
    /// The key is the JSON of path, session id and build. Since is not part of it, so one log
    /// within one session maps to one cursor whatever start time is passed.
    /// </summary>
    private static LogSource CreateSource(
        string path, GameLogReplayContext context, DateTimeOffset since) => new(
        path,
        JsonSerializer.Serialize(new { path, sessionId = context.SessionId, build = context.Build }),
        context,
        since);

    // Finds the end of the last complete line within the final 64 KiB of the file.
    private static long LastCompleteOffset(FileStream log, long length)
    {
        // Example: a 100000-byte file reads its last 65536 bytes starting at 34464, and a newline
        // at index 65000 gives 99465. A window without a newline gives 0, as does an empty file.
        var bytes = (int)Math.Min(64 * 1024, length);
        var tail = new byte[bytes];
        log.Position = length - bytes;
        log.ReadExactly(tail);
        var newline = Array.LastIndexOf(tail, (byte)'\n');
        return newline < 0 ? 0 : length - bytes + newline + 1;
    }
}
