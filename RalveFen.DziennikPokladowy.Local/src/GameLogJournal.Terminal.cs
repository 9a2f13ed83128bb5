/*
 * Decides, without writing, whether the player is still at a market terminal. The newest
 * visit-relevant event of the open session within a bounded window must be a market-layout anchor,
 * the recorded game process must still run, and the journal's cursor must sit at the end of the
 * current log. All entry points call ReadTerminalVisit. GetAutomaticTerminalVisitState passes an
 * anchor to recheck a visit already found and reads the out state, while the others only want the
 * evidence. A failed check returns null with state Ended, unless only the cursor lags, which gives
 * WaitingForJournal.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using RalveFen.Core.GameRecording;
using RalveFen.DziennikPokladowy.Logs;

namespace RalveFen.DziennikPokladowy.Local;

public sealed partial class GameLogJournal
{
    /// <summary>
    /// An automatic visit lasts at most as long as the site accepts frames for one visit.
    /// </summary>
    private static readonly TimeSpan AutomaticTerminalVisitLifetime =
        TimeSpan.FromSeconds(GameTerminalEvidenceProtocol.MaximumVisitAgeSeconds);
    /// <summary>
    /// JSON array of the log activities (as stored numbers) that show the player has moved away
    /// from the terminal or lost the game: zone changes, quantum travel, incapacitation, respawn,
    /// reconnecting, quitting and crashing.
    /// </summary>
    private static readonly string TerminalBoundaryActivities = System.Text.Json.JsonSerializer.Serialize(
        new[]
        {
            GameLogActivityKind.JurisdictionNotice, GameLogActivityKind.EnteredArmisticeZone,
            GameLogActivityKind.LeftArmisticeZone, GameLogActivityKind.EnteredMonitoredSpace,
            GameLogActivityKind.LeftMonitoredSpace, GameLogActivityKind.EnteredPrivateProperty,
            GameLogActivityKind.LeftPrivateProperty, GameLogActivityKind.EnteredRestrictedArea,
            GameLogActivityKind.LeftRestrictedArea, GameLogActivityKind.PartyQuantumCalibrationStarted,
            GameLogActivityKind.QuantumTargetSelected, GameLogActivityKind.IncapacitationNotice,
            GameLogActivityKind.PlayerSpawned, GameLogActivityKind.PersistentUniverseConnectionRequested,
            GameLogActivityKind.ClientQuitRequested, GameLogActivityKind.ClientCrashHandlerStarted,
            GameLogActivityKind.AfkKickNotice,
        }.Select(static activity => (int)activity));

    /// <summary>
    /// Uses the real process root and the current clock.
    /// </summary>
    public static GameLiveTerminalEvidence? ReadLiveTerminalEvidence(
        string logPath, string databasePath)
        => ReadLiveTerminalEvidence(logPath, databasePath, "/proc", DateTimeOffset.UtcNow);

    internal static GameLiveTerminalEvidence? ReadLiveTerminalEvidence(
        string logPath, string databasePath, string procRoot, DateTimeOffset now)
        => ReadTerminalVisit(
            logPath, databasePath, procRoot, now, activeAnchor: null, out _);

    /// <summary>
    /// Makes the same call as ReadLiveTerminalEvidence, with the real process root and clock.
    /// </summary>
    public static GameLiveTerminalEvidence? ReadAutomaticTerminalVisit(string logPath, string databasePath)
        => ReadTerminalVisit(
            logPath, databasePath, "/proc", DateTimeOffset.UtcNow, activeAnchor: null,
            out _);

    /// <summary>
    /// Evaluates whether the visit pinned by <paramref name="anchor"/> is still current.
    /// <see cref="GameAutomaticTerminalVisitState.WaitingForJournal"/> means the anchor exists
    /// but the journal's cursor has not caught up with the current log.
    /// </summary>
    public static GameAutomaticTerminalVisitState GetAutomaticTerminalVisitState(
        string logPath, string databasePath, GameLiveTerminalEvidence anchor)
    {
        ReadTerminalVisit(logPath, databasePath, "/proc", DateTimeOffset.UtcNow, anchor,
            out var state);
        return state;
    }

    internal static GameLiveTerminalEvidence? ReadTerminalVisit(
        string logPath, string databasePath, string procRoot, DateTimeOffset now,
        GameLiveTerminalEvidence? activeAnchor, out GameAutomaticTerminalVisitState visitState)
    {
        // Every early return leaves Ended.
        visitState = GameAutomaticTerminalVisitState.Ended;
        ArgumentException.ThrowIfNullOrWhiteSpace(logPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        // Stored times are UTC text; compare them in UTC.
        now = now.ToUniversalTime();
        using var connection = OpenReadOnlyDatabase(Path.GetFullPath(databasePath));
        // The session, cursor and events are all read in one deferred transaction, so they come
        // from one snapshot.
        using var transaction = connection.BeginTransaction(deferred: true);
        using var sessionCommand = Command(transaction,
            "SELECT Contents FROM OpenGameSession WHERE Slot = 1;");
        // A missing or unreadable session, an invalid context, a process without positive id and
        // start ticks, or a start in the future means no visit.
        if (sessionCommand.ExecuteScalar() is not string open
            || System.Text.Json.JsonSerializer.Deserialize<OpenSessionState>(
                open, System.Text.Json.JsonSerializerOptions.Web) is not { } state
            || state.Context is not { IsValid: true } context
            || state.Process is not { ProcessId: > 0, StartTicks: > 0 } process
            || state.StartedAt > now)
            return null;
        // The path is normalized as on import, so the key matches the one the session's import
        // saved its cursor under when the same log path is passed.
        var logSource = CreateSource(NormalizeSourcePath(logPath), context, state.StartedAt);
        var stamp = new GameProcessStamp(process.ProcessId, process.StartTicks);
        var lifetime = new GameSessionLifetime(procRoot);
        var processLookup = GameProcessLookup.Open(procRoot);
        var logDirectory = Path.GetDirectoryName(logSource.Path);
        // The process must still be the recorded one and, per the lookup, tied to the log's
        // directory. A cursor that has read nothing rules out a visit.
        if (lifetime.Identity(stamp) != state.Process
            || !processLookup.Matches(stamp, logDirectory)
            || ReadCursor(connection, logSource.Key, transaction) is not { } cursor
            || cursor.Offset <= 0)
            return null;
        // A pinned anchor must belong to this process, session and installation, be no older than
        // the visit lifetime, and not lie in the future.
        if (activeAnchor is not null
            && (activeAnchor.Process != state.Process
                || activeAnchor.Event.ObservedAt < now - AutomaticTerminalVisitLifetime
                || activeAnchor.Event.ObservedAt > now
                || activeAnchor.Event.SessionId != state.Context.SessionId
                || activeAnchor.Event.InstallationId != state.Context.InstallationId))
            return null;
        // The search reaches one client visit lifetime back from the anchor, or from now
        // without one, but never before the session started.
        var earliest = (activeAnchor?.Event.ObservedAt ?? now)
            - GameTerminalEvidenceProtocol.ClientVisitLifetime;
        // The start is converted to UTC so its round-trip text compares correctly with the stored
        // stamps.
        if (earliest < state.StartedAt) earliest = state.StartedAt.ToUniversalTime();
        // Returns only the newest event that can open or close a visit. These are layouts, shard,
        // connection, menu and world changes, gaps, pilot or crew and flight telemetry, boundary
        // log activities, quantum arrivals, and inventory requests away from the latest layout's
        // location. Ties fall back to rowid, the insertion order. Anything newer than a layout
        // therefore ends the visit, but an inventory request at the layout's own location does
        // not.
        using var command = Command(transaction,
            "WITH LastLayout AS (\n"
            + "    SELECT json_extract(Envelope, '$.place.location.key') AS Location\n"
            + "    FROM JournalEvents\n"
            + "    WHERE ObservedAt BETWEEN $earliest AND $now AND json_extract(Envelope, '$.sessionId') = $session\n"
            + "        AND json_extract(Envelope, '$.payload.kind') = 'market-layout'\n"
            + "    ORDER BY ObservedAt DESC, rowid DESC LIMIT 1\n"
            + ")\n"
            + "SELECT Envelope FROM JournalEvents\n"
            + "WHERE ObservedAt BETWEEN $earliest AND $now\n"
            + "    AND json_extract(Envelope, '$.sessionId') = $session\n"
            + "    AND (json_extract(Envelope, '$.payload.kind') IN ('market-layout', 'shard-observed', 'recording-gap',\n"
            + "        'server-disconnected', 'main-menu', 'world-loaded')\n"
            + "        OR (json_extract(Envelope, '$.source') = $telemetry AND\n"
            + "            (json_extract(Envelope, '$.payload.kind') IN ('character-activity', 'flight')\n"
            + "            OR (json_extract(Envelope, '$.payload.kind') = 'pilot'\n"
            + "                AND json_extract(Envelope, '$.payload.role') IN ($pilot, $crew))))\n"
            + "        OR (json_extract(Envelope, '$.source') = $gameLog\n"
            + "            AND json_extract(Envelope, '$.payload.kind') = 'log-activity'\n"
            + "            AND json_extract(Envelope, '$.payload.activity') IN (SELECT value FROM json_each($boundaries)))\n"
            + "        OR (json_extract(Envelope, '$.payload.kind') = 'cargo-operation'\n"
            + "            AND json_extract(Envelope, '$.payload.operation') = $inventory\n"
            + "            AND NOT EXISTS (SELECT 1 FROM LastLayout WHERE Location = json_extract(JournalEvents.Envelope, '$.place.location.key')))\n"
            + "        OR (json_extract(Envelope, '$.payload.kind') = 'journey'\n"
            + "            AND json_extract(Envelope, '$.payload.change') = $arrival))\n"
            + "ORDER BY ObservedAt DESC, rowid DESC\n"
            + "LIMIT 1;",
            ("$earliest", earliest.ToString("O", CultureInfo.InvariantCulture)),
            ("$now", now.ToString("O", CultureInfo.InvariantCulture)),
            ("$session", state.Context.SessionId),
            ("$telemetry", (int)GameEventSource.LocalTelemetry),
            ("$gameLog", (int)GameEventSource.GameLog),
            ("$pilot", (int)GameCrewRole.Pilot),
            ("$crew", (int)GameCrewRole.Crew),
            ("$boundaries", TerminalBoundaryActivities),
            ("$inventory", (int)GameCargoOperation.InventoryRequested),
            ("$arrival", (int)GameJourneyChange.QuantumArrived));
        using var reader = command.ExecuteReader();
        // Only a layout that passes the protocol's anchor test and has the session's installation
        // and build counts. The process is checked again because it may have exited during the
        // query.
        if (!reader.Read()
            || Decode(reader.GetString(0)) is not { } boundary
            || !GameTerminalEvidenceProtocol.IsAnchor(boundary)
            || boundary.Payload is not GameMarketLayoutObserved
            || boundary.InstallationId != state.Context.InstallationId
            || boundary.Build != state.Context.Build
            || !processLookup.Matches(stamp, logDirectory)) return null;
        // A pinned anchor must still be the newest event, with the same id and the same digest.
        if (activeAnchor is not null
            && (activeAnchor.Event.EventId != boundary.EventId
                || GameTerminalEvidenceProtocol.AnchorDigest(activeAnchor.Event)
                    != GameTerminalEvidenceProtocol.AnchorDigest(boundary)))
            return null;
        // The evidence is withheld until the whole current log is imported, because a boundary
        // line not yet imported would otherwise go unseen.
        if (!HasCurrentCursor(logSource.Path, cursor))
        {
            visitState = GameAutomaticTerminalVisitState.WaitingForJournal;
            return null;
        }
        visitState = GameAutomaticTerminalVisitState.Current;
        return new(state.Process, boundary);
    }

    private static GameEventEnvelope? Decode(string json) => System.Text.Json.JsonSerializer
        .Deserialize<GameEventEnvelope>(json, System.Text.Json.JsonSerializerOptions.Web);

    private static bool HasCurrentCursor(string path, Cursor cursor)
    {
        try
        {
            using var log = RecorderFiles.OpenGameFile(path);
            var identity = RecorderFiles.Identity(log.SafeFileHandle);
            var length = log.Length;
            // The cursor must lie within 64 KiB of the end so that LastCompleteOffset's window
            // reaches it. It must also fingerprint the same bytes and equal the end of the last
            // complete line, so every complete line is imported. The length and the identity at
            // the path are checked last, so a file that grew or was replaced meanwhile fails.
            // Example: length 10000 with the cursor at the last newline at 9950 passes; a cursor
            // at 9000 with newer lines fails.
            return identity is not null
                && cursor.Offset <= length
                && length - cursor.Offset < 64 * 1024
                && Fingerprint(log, cursor.Offset) == cursor.Fingerprint
                && LastCompleteOffset(log, length) == cursor.Offset
                && log.Length == length
                && RecorderFiles.Identity(path) == identity;
        }
        catch (Exception exception) when (exception is FileNotFoundException
            or EndOfStreamException or DirectoryNotFoundException) { return false; }
    }
}
