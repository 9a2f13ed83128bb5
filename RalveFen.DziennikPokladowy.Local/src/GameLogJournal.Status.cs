/*
 * Serves read-only views of a journal file for tools that must not hold the writer: status, panel
 * reachability, the diagnostic delivery queue, the installation id, whether a writer holds the
 * lock, and whether work is pending. Each call opens its own read-only connection through
 * OpenExistingDatabase, which checks the file and its application id. StatusQuery gathers most of
 * the status figures in one row, and ReadStatusTime parses the stored time text, giving null for
 * unreadable values.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using RalveFen.Core.GameRecording;
using RalveFen.DziennikPokladowy.Logs;
using RalveFen.DziennikPokladowy.Telemetry;

namespace RalveFen.DziennikPokladowy.Local;

public sealed partial class GameLogJournal
{
    /// <summary>
    /// Columns by index: 0 to 2 are the queue figures, 3 the last game-log event time, 4 the last
    /// telemetry time, and 5 and 6 the availability flag and time of the latest input-availability
    /// sample. Then 7 is the session start, 8 the last confirmation, 9 to 11 the build channel,
    /// patch and client build, and 12 the raw session JSON. Columns 13 and 14 repeat the
    /// availability figures for the open session only, and 15 is its latest other telemetry.
    /// Without an open session, 7 to 15 are null.
    /// </summary>
    private const string StatusQuery =
        "WITH OpenSession AS (\n"
        + "    SELECT Contents, json_extract(Contents, '$.startedAt') AS StartedAt,\n"
        + "        json_extract(Contents, '$.context.sessionId') AS SessionId\n"
        + "    FROM OpenGameSession WHERE Slot = 1\n"
        + "), LastTelemetryPresence AS (\n"
        + "    SELECT ObservedAt, json_extract(Envelope, '$.payload.available') AS Available FROM JournalEvents\n"
        + "    WHERE json_extract(Envelope, '$.source') = $telemetry\n"
        + "        AND json_extract(Envelope, '$.payload.kind') = 'input-availability'\n"
        + "    ORDER BY ObservedAt DESC, EventId DESC LIMIT 1\n"
        + "), CurrentTelemetry AS NOT MATERIALIZED (\n"
        + "    SELECT EventId, ObservedAt, Envelope FROM JournalEvents\n"
        + "    WHERE ObservedAt >= (SELECT substr(StartedAt, 1, 19) FROM OpenSession)\n"
        + "        AND json_extract(Envelope, '$.sessionId') = (SELECT SessionId FROM OpenSession)\n"
        + "        AND json_extract(Envelope, '$.source') = $telemetry\n"
        + "), CurrentTelemetryPresence AS (\n"
        + "    SELECT ObservedAt, json_extract(Envelope, '$.payload.available') AS Available FROM CurrentTelemetry\n"
        + "    WHERE json_extract(Envelope, '$.payload.kind') = 'input-availability'\n"
        + "    ORDER BY ObservedAt DESC, EventId DESC LIMIT 1\n"
        + ")\n"
        + "SELECT " + QueueStatusColumns + ",\n"
        + "    (SELECT ObservedAt FROM JournalEvents WHERE json_extract(Envelope, '$.source') = $log\n"
        + "        ORDER BY ObservedAt DESC, EventId DESC LIMIT 1),\n"
        + "    (SELECT ObservedAt FROM JournalEvents WHERE json_extract(Envelope, '$.source') = $telemetry\n"
        + "        ORDER BY ObservedAt DESC, EventId DESC LIMIT 1),\n"
        + "    (SELECT Available FROM LastTelemetryPresence),\n"
        + "    (SELECT ObservedAt FROM LastTelemetryPresence),\n"
        + "    (SELECT StartedAt FROM OpenSession),\n"
        + "    (SELECT json_extract(Contents, '$.lastConfirmedAt') FROM OpenSession),\n"
        + "    (SELECT json_extract(Contents, '$.context.build.channel') FROM OpenSession),\n"
        + "    (SELECT json_extract(Contents, '$.context.build.patch') FROM OpenSession),\n"
        + "    (SELECT json_extract(Contents, '$.context.build.clientBuild') FROM OpenSession),\n"
        + "    (SELECT Contents FROM OpenSession),\n"
        + "    (SELECT Available FROM CurrentTelemetryPresence),\n"
        + "    (SELECT ObservedAt FROM CurrentTelemetryPresence),\n"
        + "    (SELECT ObservedAt FROM CurrentTelemetry\n"
        + "        WHERE json_extract(Envelope, '$.payload.kind') <> 'input-availability'\n"
        + "        ORDER BY ObservedAt DESC, EventId DESC LIMIT 1);";

    /// <summary>Reads only committed local database state; desktop UI must not retain a writer.</summary>
    public static DziennikPokladowyStatus ReadStatus(string databasePath)
        => ReadStatus(databasePath, out _);

    /// <summary>
    /// WriterReachable is false without an open session, or when the stored process lacks a
    /// positive id and start ticks.
    /// </summary>
    public static (DziennikPokladowyStatus Status, bool WriterReachable) ReadPanelStatus(string databasePath)
    {
        var status = ReadStatus(databasePath, out var session);
        if (session is not null && System.Text.Json.JsonSerializer.Deserialize<OpenSessionState>(
                session, System.Text.Json.JsonSerializerOptions.Web) is { Process: { ProcessId: > 0, StartTicks: > 0 } process })
        {
            // Both the session lifetime's identity for this stamp and the process lookup must
            // agree with the stored process.
            var stamp = new GameProcessStamp(process.ProcessId, process.StartTicks);
            var lifetime = new GameSessionLifetime("/proc");
            // The writer counts as reachable only while the recorded game process is still the same one.
            return (status, lifetime.Identity(stamp) == process && GameProcessLookup.Open("/proc").Matches(stamp));
        }
        return (status, false);
    }

    public static DziennikPokladowyDiagnosticQueue ReadDiagnosticQueue(string databasePath)
    {
        using var connection = OpenReadOnlyDatabase(Path.GetFullPath(databasePath));
        // Both queries run in one deferred read transaction, so the counts and the listed rows
        // come from the same snapshot.
        using var transaction = connection.BeginTransaction(deferred: true);
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT " + QueueStatusColumns + ";";
        long pending;
        long rejected;
        DateTimeOffset? oldest;
        using (var reader = command.ExecuteReader())
        {
            if (!reader.Read()) throw new IOException("Nie udało się odczytać kolejki dziennika.");
            pending = reader.GetInt64(0);
            rejected = reader.GetInt64(1);
            oldest = ReadStatusTime(reader, 2);
        }

        // Select the newest pending rows first, then look up only those; ORDER BY still
        // returns the newest visible rows.
        command.CommandText = @"WITH Recent AS MATERIALIZED (
    SELECT event.EventId, event.ObservedAt FROM PendingEvents AS pending
    JOIN JournalEvents event ON event.EventId = pending.EventId
    ORDER BY event.ObservedAt DESC, event.EventId DESC LIMIT 40
)
SELECT recent.ObservedAt, CASE WHEN json_valid(event.Envelope)
    THEN json_extract(event.Envelope, '$.payload.kind') END, rejected.Status
FROM Recent recent JOIN JournalEvents event ON event.EventId = recent.EventId
LEFT JOIN RejectedEvents rejected ON rejected.EventId = recent.EventId
ORDER BY recent.ObservedAt DESC, recent.EventId DESC;";
        // The 40 newest pending rows include rejected ones, which are listed as warnings with
        // their rejection status.
        using var rows = command.ExecuteReader();
        var entries = new List<RecorderDiagnosticEntry>();
        while (rows.Read())
        {
            // Envelopes that are not valid JSON give a null kind, which QueueCategory receives as
            // is.
            var category = RecorderDiagnostics.QueueCategory(rows.IsDBNull(1) ? null : rows.GetString(1));
            // The status integer stored by ApplyReceipts is cast back to the receipt enum.
            var rejection = rows.IsDBNull(2) ? (GameEventReceiptStatus?)null : (GameEventReceiptStatus)rows.GetInt32(2);
            var message = rejection switch
            {
                GameEventReceiptStatus.NotPermitted => "Wstrzymane · Brak zezwolenia",
                GameEventReceiptStatus.Invalid => "Wstrzymane · RalveFen odrzucił zdarzenie",
                _ => rejection is null ? "Oczekuje na wysłanie" : "Wstrzymane",
            };
            entries.Add(new(ReadStatusTime(rows, 0), rejection is null ? "information" : "warning",
                category, message, "queue"));
        }
        return new(pending, rejected, oldest, [.. entries]);
    }

    public static Guid ReadInstallationId(string databasePath)
    {
        using var connection = OpenReadOnlyDatabase(Path.GetFullPath(databasePath));
        // An unparsable or empty id throws rather than returning Guid.Empty.
        return Guid.TryParse(Scalar(connection, "SELECT Guid FROM Installation WHERE Id = 1;") as string, out var id) && id != Guid.Empty
            ? id : throw new IOException("Brak identyfikatora instalacji w dzienniku RalveFena.");
    }

    /// <summary>Answers whether the exclusive sidecar writer lock is currently held by an app instance.</summary>
    public static bool HasActiveWriter(string databasePath)
    {
        var lockPath = Path.GetFullPath(databasePath) + ".writer-lock";
        // A missing lock file, a file that is not regular, or a symbolic link counts as no writer.
        if (!RecorderFiles.IsRegularFile(lockPath) || new FileInfo(lockPath).LinkTarget != null) return false;
        try
        {
            using var _ = File.OpenHandle(lockPath, FileMode.Open, FileAccess.ReadWrite,
                FileShare.None, FileOptions.None);
            // Opening without sharing succeeded, so nobody held the lock; the handle is closed at
            // once.
            return false;
        }
        catch (IOException exception) when (RecorderFiles.IsSharingViolation(exception))
        {
            // A sharing violation means another handle holds the lock, as a live journal's writer
            // does. Other IO errors propagate.
            return true;
        }
        catch (FileNotFoundException)
        {
            // The file vanished between the check and the open.
            return false;
        }
    }

    public static bool HasPendingWork(string databasePath)
    {
        using var connection = OpenReadOnlyDatabase(Path.GetFullPath(databasePath));
        using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT EXISTS (SELECT 1 FROM OpenGameSession)\n"
            + "    OR EXISTS (SELECT 1 FROM PendingEvents AS pending WHERE NOT EXISTS (\n"
            + "        SELECT 1 FROM RejectedEvents AS rejected WHERE rejected.EventId = pending.EventId));";
        // True when a session is open or an unrejected event awaits delivery; rejected events
        // alone do not count.
        return command.ExecuteScalar() is long value && value == 1;
    }

    private static DziennikPokladowyStatus ReadStatus(string databasePath, out string? openSession)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        var path = Path.GetFullPath(databasePath);
        using var connection = OpenReadOnlyDatabase(path);
        var (lastAttempt, lastAcknowledgement, lastSave) = ReadActivityTimes(connection);
        using var command = connection.CreateCommand();
        // The session telemetry in StatusQuery compares ObservedAt with the start cut to whole
        // seconds, so a sample stamped within the start's own second still counts, even if
        // slightly earlier.
        command.CommandText = StatusQuery;
        command.Parameters.AddWithValue("$log", (int)GameEventSource.GameLog);
        command.Parameters.AddWithValue("$telemetry", (int)GameEventSource.LocalTelemetry);
        using var row = command.ExecuteReader();
        if (!row.Read()) throw new IOException("Nie udało się odczytać stanu dziennika.");
        // The raw session JSON from column 12 is handed out too, so ReadPanelStatus can check the
        // recorded process without a second query.
        openSession = row.IsDBNull(12) ? null : row.GetString(12);

        var storedSize = new FileInfo(path).Length;
        // The main file and the WAL sidecar are sized separately.
        var walSize = WalSize(path + "-wal");
        return new DziennikPokladowyStatus(
            storedSize, walSize, row.GetInt64(0), row.GetInt64(1), ReadStatusTime(row, 2),
            ReadStatusTime(row, 3), ReadStatusTime(row, 4),
            row.IsDBNull(5) ? null : row.GetBoolean(5),
            ReadStatusTime(row, 6), ReadStatusTime(row, 7),
            ReadStatusTime(row, 8))
        {
            OpenSessionBuild = row.IsDBNull(9) ? null : new(
                row.GetString(9), row.IsDBNull(10) ? null : row.GetString(10),
                row.IsDBNull(11) ? null : row.GetInt32(11)),
            CurrentSessionTelemetry = openSession is null ? null : new(
                row.IsDBNull(13) ? null : row.GetBoolean(13),
                ReadStatusTime(row, 14), ReadStatusTime(row, 15)),
            LastEntryAt = lastSave,
            LastDeliveryAttemptAt = lastAttempt,
            LastDeliveryAcknowledgedAt = lastAcknowledgement,
        };
    }

    private static (DateTimeOffset? Attempted, DateTimeOffset? Acknowledged, DateTimeOffset? Saved) ReadActivityTimes(SqliteConnection connection)
    {
        // Checking the schema before selecting keeps opening an old dziennik strictly read-only.
        if (Scalar(connection, "SELECT 1 FROM sqlite_schema WHERE name = 'PanelDelivery';") is null)
            return (null, null, null);
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT AttemptedAt, AcknowledgedAt, SavedAt FROM PanelDelivery WHERE Slot = 1;";
        using var row = command.ExecuteReader();
        // A missing PanelDelivery row gives all three times as null.
        return row.Read() ? (ReadStatusTime(row, 0), ReadStatusTime(row, 1), ReadStatusTime(row, 2)) : (null, null, null);
    }

    /// <summary>
    /// Accepts the round-trip format and a variant with up to seven optional fraction digits and an
    /// optional offset; any other text yields null rather than an error.
    /// </summary>
    private static DateTimeOffset? ReadStatusTime(SqliteDataReader row, int column)
        => row.IsDBNull(column) || !DateTimeOffset.TryParseExact(
            row.GetString(column), ["O", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK"],
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var value)
            ? null : value;

    private static SqliteConnection OpenReadOnlyDatabase(string path)
        => OpenExistingDatabase(path, SqliteOpenMode.ReadOnly);

    private static SqliteConnection OpenExistingDatabase(string path, SqliteOpenMode mode)
    {
        // Missing files and symbolic links are refused before SQLite could create or follow them.
        if (!File.Exists(path) || new FileInfo(path).LinkTarget != null)
            throw new IOException("Podaj istniejący plik dziennika SQLite.");
        VerifyWindowsDatabaseFiles(path);
        // The busy timeout is two seconds. Pooling is off, so disposing the connection releases
        // the file.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path, Mode = mode, DefaultTimeout = 2, Pooling = false,
        };
        var connection = new SqliteConnection(builder.ToString());
        try
        {
            connection.Open();
            // Any other application id is refused, including the 0 of an empty or foreign SQLite
            // file.
            if (Scalar(connection, "PRAGMA application_id;") is not long applicationId
                || applicationId != ApplicationId)
                throw new IOException("Plik SQLite nie jest dziennikiem RalveFena.");
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    private static long WalSize(string path)
    {
        try
        {
            // A checkpoint may remove the WAL concurrently; treat a missing sidecar as empty.
            return new FileInfo(path).Length;
        }
        catch (FileNotFoundException) { return 0; }
    }
}
