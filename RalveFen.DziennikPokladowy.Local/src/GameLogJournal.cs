/*
 * Owns the writable journal: an SQLite database in WAL mode, plus a sidecar lock file opened
 * without sharing for the journal's lifetime. Imports read complete log lines from a saved cursor
 * in batches, map them through GameLogCorrelation, and commit the events, mission and market state
 * and the advanced cursor together. Cursors are fingerprinted, so a rewritten or rotated log
 * restarts from byte 0. Stored events enter PendingEvents; ReadQueue pages them out and
 * ApplyReceipts removes or rejects them, while PanelDelivery times feed the status readers. Every
 * public and internal instance method enters the operations lock.
 */
using System.Buffers.Binary;
using System.Collections;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using RalveFen.Core.GameRecording;
using RalveFen.DziennikPokladowy.Logs;
using RalveFen.DziennikPokladowy.Telemetry;

namespace RalveFen.DziennikPokladowy.Local;

[System.Runtime.Versioning.SupportedOSPlatform("linux"), System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed partial class GameLogJournal : IDisposable, IGameSessionJournal
{
    /// <summary>
    /// Written into the database header on creation and required by every later open, so changing
    /// it makes existing journals unreadable.
    /// </summary>
    private const int ApplicationId = 0x53485231; // "SHR1"
    /// <summary>
    /// Bytes taken from the file start and from just before the cursor when fingerprinting.
    /// </summary>
    private const int AnchorBytes = 0x100;
    /// <summary>
    /// Log lines per import transaction; the source is verified again before each batch.
    /// </summary>
    private const int BatchLines = 128;
    /// <summary>
    /// Offset is just past the last imported line, and Fingerprint hashes bytes at the file start
    /// and just before that offset.
    /// </summary>
    private sealed record Cursor(long Offset, string Fingerprint);
    /// <summary>
    /// Key names the cursor, mission and market rows. Since is the session start, or MinValue for
    /// an import outside a session, which turns off rotation gaps and the old-log skip.
    /// </summary>
    private sealed record LogSource(
        string Path,
        string Key,
        GameLogReplayContext Context,
        DateTimeOffset Since);

    /// <summary>
    /// Null when opened for delivery or telemetry replay only; ImportCurrent then refuses to run.
    /// </summary>
    private readonly LogSource? source;
    /// <summary>
    /// The held lock file, released only in Dispose.
    /// </summary>
    private readonly FileStream writer;
    private readonly SqliteConnection db;
    /// <summary>
    /// The lock is reentrant, so ImportSource can call QueueCounts while it is already held.
    /// </summary>
    private readonly Lock operations = new();
    /// <summary>
    /// Time of the last successful AttemptedAt write, used by SignalDelivery's throttle.
    /// </summary>
    private DateTimeOffset lastDeliverySignal;

    private GameLogJournal(LogSource? source, FileStream writer, SqliteConnection db)
    {
        this.source = source;
        this.writer = writer;
        this.db = db;
    }

    /// <summary>
    /// A one-shot import that opens the journal, reads to the end of the log and releases
    /// everything.
    /// </summary>
    public static GameLogJournalResult Import(string logPath, string databasePath, GameLogReplayContext context)
    {
        if (!File.Exists(logPath)) throw new FileNotFoundException("Nie znaleziono pliku Game.log.", logPath);
        using var journal = Open(logPath, databasePath, context);
        return journal.ImportCurrent();
    }

    public static GameTelemetryJournalResult ImportTelemetryReplay(
        string replayPath, string databasePath, GameLogReplayContext context)
    {
        // The replay file goes through the same path and identity checks as a log, so the database
        // cannot be the replay itself.
        var source = NormalizeSourcePath(replayPath);
        var destination = Path.GetFullPath(databasePath);
        if (RefersToSource(source, destination) || new FileInfo(destination).LinkTarget != null)
            throw new IOException("Podaj osobny, bezpośredni plik bazy SQLite.");
        if (!context.IsValid || !TelemetryPresenceReplay.Supports(context.Build))
            throw new NotSupportedException("Import próbki telemetrii wymaga wersji LIVE 4.10.3, build 13220821.");
        using var log = File.OpenText(source);
        using var journal = OpenStorage(destination, context.InstallationId, source: null);
        using var transaction = journal.db.BeginTransaction();
        // Only wallet deltas are stored. There is no log source, so no cursor is kept, and a rerun
        // adds nothing only because event ids deduplicate.
        var events = TelemetryPresenceReplay.Read(log, context).Where(
            item => item.Payload is GameWalletDeltaObserved);
        var imported = SaveEvents(transaction, events);
        transaction.Commit();
        return new(imported, journal.QueueCounts().Pending);
    }

    internal static GameLogJournal Open(string logPath, string databasePath, GameLogReplayContext context)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(logPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        if (!context.IsValid) throw new ArgumentException("Nieprawidłowy kontekst rejestratora.", nameof(context));
        var source = NormalizeSourcePath(logPath);
        var destination = Path.GetFullPath(databasePath);
        // The destination must be neither the log itself under another path nor a symbolic link.
        if (RefersToSource(source, destination) || new FileInfo(destination).LinkTarget != null)
            throw new IOException("Podaj osobny, bezpośredni plik bazy SQLite.");
        return OpenStorage(
            destination,
            context.InstallationId,
            new LogSource(source, JsonSerializer.Serialize(new
            {
                path = source,
                sessionId = context.SessionId,
                build = context.Build,
            }), context, DateTimeOffset.MinValue));
    }

    internal static GameLogJournal OpenQueue(string databasePath, Guid installationId)
    {
        // Opens for delivery only; the database must already exist and the installation id must
        // not be empty.
        if (!File.Exists(databasePath) || installationId == Guid.Empty)
            throw new IOException("Synchronizacja wymaga istniejącego dziennika i identyfikatora instalacji.");
        return OpenStorage(Path.GetFullPath(databasePath), installationId, source: null);
    }

    private static GameLogJournal OpenStorage(string destination, Guid installationId, LogSource? source)
    {
        RecorderFiles.CreatePrivateDirectory(Path.GetDirectoryName(destination));
        var lockPath = destination + ".writer-lock";
        // Taken before the database is touched. If any later step fails, the lock is released in
        // the catch below.
        var writer = OpenPrivateFile(lockPath, FileShare.None);
        try
        {
            // The lock file is the single-writer boundary; the database itself stays shared
            // so that readers can still open it.
            using (OpenPrivateFile(destination, FileShare.ReadWrite))
            {
            }
            // OpenDatabase verifies or creates the schema and binds the installation.
            return new(source, writer, OpenDatabase(destination, installationId));
        }
        catch
        {
            writer.Dispose();
            throw;
        }
    }

    internal static string NormalizeSourcePath(string path) => RecorderFiles.NormalizedPath(path);

    private static bool RefersToSource(string source, string destination)
    {
        // Normalized paths are compared first, then file identities, so a second path to the same
        // file is caught too. A source without identity matches by path only.
        var normalized = NormalizeSourcePath(destination);
        if (source == normalized) return true;
        var sourceIdentity = RecorderFiles.Identity(source);
        return sourceIdentity is { } value && RecorderFiles.Identity(destination) == value;
    }

    internal GameLogJournalResult ImportCurrent(CancellationToken cancellationToken = default)
    {
        using var _ = operations.EnterScope();
        var active = source ?? throw new InvalidOperationException("Dziennik jest otwarty do wysyłki, bez źródła logu.");
        return ImportSource(active, cancellationToken);
    }

    private GameLogJournalResult ImportSource(
        LogSource active, CancellationToken cancellationToken, GameLogTail? tail = null)
    {
        using var log = RecorderFiles.OpenGameFile(active.Path);
        var cursor = ReadCursor(db, active.Key);
        var length = log.Length;
        // Example: a tail of 5000 bytes, a file now 5200 long and a cursor at 4000 reads up to
        // 5000 only. A cursor at 5100, or a file shorter than 5000, throws.
        if (tail is { } recordedTail)
        {
            // A final read stops at the recorded tail, and only in the same file that still reaches it.
            if (RecorderFiles.Identity(log.SafeFileHandle) is not { } fileIdentity
                || fileIdentity != recordedTail.File
                || recordedTail.MaximumLength > length
                || cursor is null || cursor.Offset > recordedTail.MaximumLength)
                throw new GameLogChangedException();
            length = recordedTail.MaximumLength;
        }
        // Offset 0 has nothing to verify. Example: a cursor at 8000 with the file now 3000 bytes
        // long counts as changed.
        var anchorChanged = cursor is { Offset: > 0 }
            && (cursor.Offset > length || Fingerprint(log, cursor.Offset) != cursor.Fingerprint);
        if (tail is not null && anchorChanged) throw new GameLogChangedException();
        // Only an import within a session records a gap; a plain import just restarts.
        var inferredRotation = anchorChanged && active.Since != DateTimeOffset.MinValue;
        var added = 0;
        if (!OperatingSystem.IsWindows() && cursor is null && active.Since != DateTimeOffset.MinValue
            && File.GetLastWriteTimeUtc(log.SafeFileHandle) < active.Since.UtcDateTime)
        {
            var skip = LastCompleteOffset(log, length);
            // A log last written before the session started holds nothing of it; begin after
            // its last complete line.
            cursor = new(skip, Fingerprint(log, skip));
            // The skip cursor is committed at once, so later calls resume after it instead of
            // reading the old content.
            Save(db, active.Key, cursor, []);
        }
        // A new source or a changed file starts at byte 0, whose fingerprint covers no bytes.
        if (cursor is null || anchorChanged)
            cursor = new(0, Fingerprint(log, 0));
        if (anchorChanged)
        {
            // A rewritten file invalidates the old cursor and market context entirely. Rebuild from byte 0,
            // and within a session record a gap for what may have been lost.
            using var replay = db.BeginTransaction();
            ClearMarketContext(replay, active.Key);
            var frames = Array.Empty<GameEventEnvelope>();
            if (inferredRotation)
            {
                // The gap is stamped now, but never before the session start.
                var observedAt = DateTimeOffset.UtcNow;
                var gap = GameSessionLifetime.RecordingGap(
                    active.Context, GameRecordingGapReason.GameLogContinuityLost,
                    observedAt >= active.Since ? observedAt : active.Since);
                frames = [gap];
            }
            // Commits the reset cursor, the cleared market context and any gap together.
            added += Save(replay, active.Key, cursor, frames);
        }
        // The first up to 256 bytes are fingerprinted once, to detect replacement during the
        // import.
        var anchorLength = Math.Min(AnchorBytes, length);
        var anchor = Fingerprint(log, anchorLength);
        var lineOffset = cursor.Offset;
        var hasMarketLayout = false;
        // Lines are read only up to length, which on a final read is the tail limit.
        foreach (var lines in CompleteGameLogLines.Read(log, lineOffset, length).Chunk(BatchLines))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Checking before each batch stops the import with GameLogChangedException if the file
            // was replaced; batches already committed stay.
            VerifySource(log, cursor, anchorLength, anchor);
            var batchEnd = lines[^1].End;
            var next = new Cursor(batchEnd, Fingerprint(log, batchEnd));
            // Lines without text still advance the cursor, and null candidates drop out through
            // OfType.
            var events = lines.Where(static line => line.Text != null)
                .Select(line => GameLogEvents.ReadCandidate(line.Text!, active.Since)).OfType<GameEvent>();
            if (tail is not null)
                events = events.Where(line => line.ObservedAt <= tail.Value.ObservedEndAt);
            // Events, mission and market state and the cursor commit together, so after a crash
            // the import resumes at the last committed batch.
            added += SaveLogBatch(db, active, next, events,
                out var marketLayout);
            hasMarketLayout |= marketLayout;
            cursor = next;
        }
        // Reports the events added, the unrejected pending count, the final offset and whether the
        // file had changed.
        return new(added, QueueCounts().Pending, cursor.Offset, anchorChanged)
        {
            HasMarketLayout = hasMarketLayout,
        };
    }

    internal (long Pending, long Rejected) QueueCounts()
    {
        using var _ = operations.EnterScope();
        var pending = (long)Scalar(db, "SELECT count(*) FROM PendingEvents;")!;
        var rejected = (long)Scalar(db, "SELECT count(*) FROM RejectedEvents;")!;
        // Rejected rows also have pending rows, so the unsent count subtracts them. Example: 10
        // pending rows of which 3 are rejected give (7, 3).
        return (pending - rejected, rejected);
    }

    internal PendingGameEvent[] ReadQueue(int maximum, PendingGameEvent? after = null)
    {
        using var _ = operations.EnterScope();
        using var command = db.CreateCommand();
        // Keyset paging: after is the last event of the previous page, compared as the pair
        // (ObservedAt, EventId), so equal times are neither skipped nor repeated. A null after
        // starts from the oldest.
        command.CommandText = "SELECT event.EventId, event.Envelope, event.ObservedAt FROM PendingEvents pending\n"
            + "JOIN JournalEvents event ON event.EventId = pending.EventId\n"
            + "WHERE NOT EXISTS (SELECT 1 FROM RejectedEvents rejected WHERE rejected.EventId = pending.EventId)\n"
            + "  AND ($afterAt IS NULL OR (event.ObservedAt, event.EventId) > ($afterAt, $afterId))\n"
            + "ORDER BY event.ObservedAt, event.EventId LIMIT $maximum;";
        command.Parameters.AddWithValue("$maximum", maximum);
        command.Parameters.AddWithValue("$afterAt", after?.ObservedAt ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$afterId", after?.EventId ?? (object)DBNull.Value);
        using var reader = command.ExecuteReader();
        var result = new List<PendingGameEvent>();
        while (reader.Read())
            result.Add(new(reader.GetString(0), reader.GetString(1), reader.GetString(2)));
        return [.. result];
    }

    internal int ApplyReceipts(IEnumerable<GameEventReceipt> receipts)
    {
        using var _ = operations.EnterScope();
        var removed = 0;
        using var transaction = db.BeginTransaction();
        foreach (var receipt in receipts)
        {
            var id = receipt.EventId ?? throw new ArgumentException("Potwierdzenie wymaga identyfikatora zdarzenia.", nameof(receipts));
            // Rejected events keep their pending row with a status. They are held back from
            // ReadQueue but stay protected from retention, and a later rejection overwrites the
            // status.
            if (receipt.Status is GameEventReceiptStatus.NotPermitted or GameEventReceiptStatus.Invalid)
            {
                using var mark = Command(transaction,
                    "INSERT INTO RejectedEvents (EventId, Status) VALUES ($event, $status)\n"
                    + "ON CONFLICT (EventId) DO UPDATE SET Status = excluded.Status;",
                    ("$event", id), ("$status", (int)receipt.Status));
                mark.ExecuteNonQuery();
                continue;
            }
            // An unknown status, like a missing id, throws before commit, discarding the whole
            // batch of receipts.
            if (receipt.Status is not (GameEventReceiptStatus.Stored or GameEventReceiptStatus.Duplicate
                or GameEventReceiptStatus.NeedsReview))
                throw new ArgumentException("Nieznany status potwierdzenia.", nameof(receipts));
            // Deleting the pending row also deletes its rejected row through the cascade, and the
            // event stays in JournalEvents until retention removes it. A receipt for an id no
            // longer pending counts 0.
            using var command = Command(transaction,
                "DELETE FROM PendingEvents WHERE EventId = $event;",
                ("$event", id));
            removed += command.ExecuteNonQuery();
        }
        // AcknowledgedAt moves only when something was actually removed.
        if (removed > 0)
        {
            using var checkpoint = Command(transaction,
                "UPDATE PanelDelivery SET AcknowledgedAt = $at WHERE Slot = 1;",
                ("$at", DateTimeOffset.UtcNow.ToString("O")));
            checkpoint.ExecuteNonQuery();
        }
        transaction.Commit();
        return removed;
    }

    internal void SignalDelivery()
    {
        using var _ = operations.EnterScope();
        // At most one write every two seconds; a clock stepping backward lets the next signal through.
        var now = DateTimeOffset.UtcNow;
        // Example: after a write at 12:00:00, a call at 12:00:01.5 is skipped and one at 12:00:02
        // writes.
        if (now >= lastDeliverySignal && now - lastDeliverySignal < TimeSpan.FromSeconds(2)) return;
        try
        {
            using var command = db.CreateCommand();
            command.CommandText = "UPDATE PanelDelivery SET AttemptedAt = $at WHERE Slot = 1;";
            command.Parameters.AddWithValue("$at", now.ToString("O"));
            command.ExecuteNonQuery();
            // Set only after a successful write, so a failed attempt is retried on the next call.
            lastDeliverySignal = now;
        }
        catch (SqliteException)
        {
            // The delivery signal is non-essential and must not interrupt the live recorder.
        }
    }

    private static void VerifySource(FileStream log, Cursor cursor, long initialAnchorSize, string initialAnchor)
    {
        // Compares the file start and the cursor's bytes with the values taken when the import or
        // the previous batch began.
        if (Fingerprint(log, initialAnchorSize) != initialAnchor || Fingerprint(log, cursor.Offset) != cursor.Fingerprint)
            throw new GameLogChangedException();
    }

    private static FileStream OpenPrivateFile(string path, FileShare share)
        => RecorderFiles.OpenPrivate(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, share, true);

    private static void VerifyWindowsDatabaseFiles(string path)
    {
        if (!OperatingSystem.IsWindows()) return;
        // Validate the exact files SQLite may reach through their owner/ACL before opening them.
        foreach (var suffix in new[] { null, "-wal", "-shm", "-journal" })
        {
            var file = new FileInfo(path + suffix);
            // Reparse points are refused for every path, even one that does not exist yet; the
            // access control is checked only on files that exist.
            WindowsRecorderFiles.RejectReparsePoints(file.FullName);
            if (file.Exists) WindowsRecorderFiles.RequirePrivate(file.GetAccessControl());
        }
    }

    private static SqliteConnection OpenDatabase(string path, Guid installation)
    {
        VerifyWindowsDatabaseFiles(path);
        // Foreign keys must be on for the reference from PendingEvents to JournalEvents and for
        // the cascade into RejectedEvents.
        var builder = new SqliteConnectionStringBuilder { DataSource = path, ForeignKeys = true, Pooling = false };
        var connection = new SqliteConnection(builder.ToString());
        try
        {
            connection.Open();
            if (!Version.TryParse((string?)Scalar(connection, "SELECT sqlite_version();"), out var sqlite)
                || sqlite < new Version(3, 51, 3))
                throw new InvalidOperationException("Dziennik wymaga biblioteki SQLite z poprawką WAL.");
            // A file with id 0 and no schema is new and receives the id below; any other mismatch
            // is refused.
            var application = Scalar(connection, "PRAGMA application_id;") is long value ? value : 0;
            if (application != ApplicationId
                && (application != 0 || (long)Scalar(connection, "SELECT count(*) FROM sqlite_schema;")! != 0))
                throw new IOException("Plik SQLite nie jest dziennikiem RalveFena.");
            var mode = (string?)Scalar(connection, "PRAGMA journal_mode = WAL;");
            if (!string.Equals(mode, "wal", StringComparison.OrdinalIgnoreCase))
                throw new IOException("Nie można włączyć WAL dla dziennika RalveFena.");
            // Every commit is synced, so a saved event survives a power loss.
            Scalar(connection, "PRAGMA synchronous = FULL;");
            using var transaction = connection.BeginTransaction();
            // Schema creation is idempotent, and the seed inserts only fill missing rows, so
            // reopening leaves data untouched. Market times are stored as UTC ticks, the others as
            // round-trip text.
            using var command = Command(transaction,
                "PRAGMA application_id = " + ApplicationId + ";\n"
                + "CREATE TABLE IF NOT EXISTS Installation (Id INTEGER PRIMARY KEY CHECK (Id = 1), Guid TEXT NOT NULL);\n"
                + "CREATE TABLE IF NOT EXISTS LogCursor (Source TEXT PRIMARY KEY, Offset INTEGER NOT NULL, Fingerprint TEXT NOT NULL);\n"
                + "CREATE TABLE IF NOT EXISTS LogMarketContext (\n"
                + "    Source TEXT PRIMARY KEY, ObservedAt INTEGER NOT NULL, Shard TEXT, ShardAt INTEGER, Location TEXT);\n"
                + "CREATE TABLE IF NOT EXISTS JournalEvents (EventId TEXT PRIMARY KEY, ObservedAt TEXT NOT NULL, Envelope TEXT NOT NULL);\n"
                + "CREATE INDEX IF NOT EXISTS JournalEvents_ObservedAt_EventId ON JournalEvents (ObservedAt, EventId);\n"
                + "CREATE TABLE IF NOT EXISTS OpenGameSession (Slot INTEGER PRIMARY KEY CHECK (Slot = 1), Contents TEXT NOT NULL);\n"
                + "CREATE TABLE IF NOT EXISTS LogMissionCharacter (\n"
                + "    Source TEXT PRIMARY KEY, Proof TEXT, ObservedAt TEXT NOT NULL);\n"
                + "CREATE TABLE IF NOT EXISTS LogMissionAcceptance (\n"
                + "    Source TEXT NOT NULL, Proof TEXT NOT NULL, AcceptedAt TEXT NOT NULL, Resolved INTEGER NOT NULL,\n"
                + "    PRIMARY KEY (Source, Proof));\n"
                + "CREATE TABLE IF NOT EXISTS LogMissionObjective (\n"
                + "    Source TEXT NOT NULL, ObjectiveProof TEXT NOT NULL, State TEXT NOT NULL, ObservedAt TEXT NOT NULL,\n"
                + "    PRIMARY KEY (Source, ObjectiveProof));\n"
                + "CREATE TABLE IF NOT EXISTS PendingEvents (EventId TEXT PRIMARY KEY REFERENCES JournalEvents(EventId));\n"
                + "CREATE TABLE IF NOT EXISTS RejectedEvents (EventId TEXT PRIMARY KEY REFERENCES PendingEvents(EventId) ON DELETE CASCADE,\n"
                + "    Status INTEGER NOT NULL);\n"
                + "CREATE TABLE IF NOT EXISTS PanelDelivery (Slot INTEGER PRIMARY KEY CHECK (Slot = 1),\n"
                + "    AttemptedAt TEXT, AcknowledgedAt TEXT, SavedAt TEXT);\n"
                + "INSERT INTO PanelDelivery (Slot) VALUES (1) ON CONFLICT DO NOTHING;\n"
                + "INSERT INTO Installation (Id, Guid) VALUES (1, $installation) ON CONFLICT (Id) DO NOTHING;",
                ("$installation", installation.ToString("D")));
            command.ExecuteNonQuery();
            using (var identity = Command(transaction, "SELECT Guid FROM Installation WHERE Id = 1;"))
            {
                var stored = identity.ExecuteScalar() as string;
                // The first installation id stored wins. Opening with another throws, and the
                // uncommitted transaction, including any schema just created, rolls back.
                if (stored == null || !string.Equals(stored, installation.ToString("D"), StringComparison.Ordinal))
                    throw new IOException("Dziennik jest przypisany do innej instalacji rejestratora.");
                transaction.Commit();
                return connection;
            }
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    private static Cursor? ReadCursor(SqliteConnection connection, string source, SqliteTransaction? transaction = null)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT Offset, Fingerprint FROM LogCursor WHERE Source = $source;";
        command.Parameters.AddWithValue("$source", source);
        using var reader = command.ExecuteReader();
        return reader.Read() ? new(reader.GetInt64(0), reader.GetString(1)) : null;
    }

    /// <summary>
    /// The inner Save commits the transaction.
    /// </summary>
    private static int Save(
        SqliteConnection connection, string source, Cursor cursor, IEnumerable<GameEventEnvelope> events)
    {
        using var transaction = connection.BeginTransaction();
        return Save(transaction, source, cursor, events);
    }

    private static int SaveLogBatch(
        SqliteConnection connection, LogSource source, Cursor cursor,
        IEnumerable<GameEvent> events, out bool marketLayout)
    {
        using var transaction = connection.BeginTransaction();
        var market = ReadMarketContext(transaction, source.Key);
        // The mission checkpoint writes through this same transaction, so mission state rolls back
        // with the batch on failure.
        var correlation = new GameLogCorrelation(
            source.Context, new MissionCheckpoint(transaction, source.Key), market);
        var sawLayout = false;
        // Mapping runs lazily as SaveEvents enumerates, so sawLayout is final only after
        // SaveEvents returns, and mission writes interleave with event inserts.
        IEnumerable<GameEventEnvelope> Recordings()
        {
            foreach (var value in events)
            {
                var event_ = correlation.Map(value);
                if (event_ is null) continue;
                sawLayout |= event_.Payload is GameMarketLayoutObserved;
                yield return event_;
            }
        }
        var accepted = SaveEvents(transaction, Recordings());
        marketLayout = sawLayout;
        // The market context is written only when mapping changed it.
        if (correlation.Market != market) WriteMarketContext(transaction, source.Key, correlation.Market);
        SaveCursor(transaction, source.Key, cursor);
        transaction.Commit();
        return accepted;
    }

    private static int Save(
        SqliteTransaction transaction, string source, Cursor cursor, IEnumerable<GameEventEnvelope> events)
    {
        // Events and the cursor are committed together.
        var accepted = SaveEvents(transaction, events);
        SaveCursor(transaction, source, cursor);
        transaction.Commit();
        return accepted;
    }

    private static void SaveCursor(SqliteTransaction transaction, string source, Cursor cursor)
    {
        using var command = Command(transaction,
            "INSERT INTO LogCursor (Source, Offset, Fingerprint) VALUES ($source, $offset, $fingerprint)\n"
            + "ON CONFLICT (Source) DO UPDATE SET Offset = excluded.Offset, Fingerprint = excluded.Fingerprint;",
            ("$source", source), ("$offset", cursor.Offset), ("$fingerprint", cursor.Fingerprint));
        command.ExecuteNonQuery();
    }

    private static int SaveEvents(
        SqliteTransaction transaction, IEnumerable<GameEventEnvelope> events)
    {
        var accepted = 0;
        // An event whose id is already stored is skipped and not queued again, so importing the
        // same lines twice adds nothing.
        foreach (var event_ in events)
        {
            using var insertEvent = Command(transaction,
                "INSERT INTO JournalEvents (EventId, ObservedAt, Envelope) VALUES ($id, $at, $envelope)\n"
                + "ON CONFLICT (EventId) DO NOTHING;",
                ("$id", event_.EventId),
                ("$at", event_.ObservedAt.ToString("O")),
                ("$envelope", System.Text.Json.JsonSerializer.Serialize(event_, JsonSerializerOptions.Web)));
            if (insertEvent.ExecuteNonQuery() == 0) continue;
            using var insertPending = Command(transaction,
                "INSERT INTO PendingEvents (EventId) VALUES ($id);",
                ("$id", event_.EventId));
            insertPending.ExecuteNonQuery();
            accepted++;
        }
        // SavedAt moves only when a new event was stored.
        if (accepted > 0)
        {
            using var checkpoint = Command(transaction,
                "UPDATE PanelDelivery SET SavedAt = $at WHERE Slot = 1;",
                ("$at", DateTimeOffset.UtcNow.ToString("O")));
            checkpoint.ExecuteNonQuery();
        }
        return accepted;
    }

    private static object? Scalar(SqliteConnection connection, string sql, SqliteTransaction? transaction = null)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        return command.ExecuteScalar();
    }

    private static SqliteCommand Command(
        SqliteTransaction transaction, string sql, params (string Name, object Value)[] parameters)
    {
        // The caller owns and disposes the returned command.
        var command = transaction.Connection!.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        return command;
    }

    private static string Fingerprint(FileStream log, long offset)
    {
        // Rotation is identified by the beginning of the file as well as the current offset.
        var anchorSize = (int)Math.Min(AnchorBytes, offset);
        Span<byte> anchor = stackalloc byte[anchorSize * 2];
        ReadAnchor(log, anchor[..anchorSize], 0);
        ReadAnchor(log, anchor[anchorSize..], offset - anchorSize);
        return Convert.ToHexStringLower(SHA256.HashData(anchor));
    }

    private static void ReadAnchor(FileStream log, Span<byte> target, long offset)
    {
        while (!target.IsEmpty)
        {
            // Reads at an absolute offset and may return fewer bytes than asked, hence the loop.
            var read = RandomAccess.Read(log.SafeFileHandle, target, offset);
            // A zero-byte read means the file is now shorter than the requested range.
            if (read == 0) throw new EndOfStreamException("Game.log skrócił się podczas odczytu.");
            target = target[read..];
            offset += read;
        }
    }

    public void Dispose()
    {
        using var _ = operations.EnterScope();
        // The database is closed before the lock is released, and the lock is released even if
        // closing throws.
        try { db.Dispose(); } finally { writer.Dispose(); }
    }

    private static GameLogMarketContext ReadMarketContext(SqliteTransaction transaction, string source)
    {
        using var command = Command(transaction,
            "SELECT ObservedAt, Shard, ShardAt, Location FROM LogMarketContext WHERE Source = $source;",
            ("$source", source));
        using var row = command.ExecuteReader();
        // No stored row gives an all-null context.
        if (!row.Read()) return new(null, null, null, null);
        return new(
            new DateTimeOffset(row.GetInt64(0), TimeSpan.Zero),
            row.IsDBNull(1) ? null : row.GetString(1),
            row.IsDBNull(2) ? null : (DateTimeOffset?)new DateTimeOffset(row.GetInt64(2), TimeSpan.Zero),
            row.IsDBNull(3) ? null : row.GetString(3));
    }

    private static void WriteMarketContext(SqliteTransaction transaction, string source, GameLogMarketContext market)
    {
        using var command = Command(transaction,
            "INSERT INTO LogMarketContext (Source, ObservedAt, Shard, ShardAt, Location)\n"
            + "VALUES ($source, $at, $shard, $shardAt, $location)\n"
            + "ON CONFLICT (Source) DO UPDATE SET ObservedAt = excluded.ObservedAt, Shard = excluded.Shard,\n"
            + "    ShardAt = excluded.ShardAt, Location = excluded.Location;",
            ("$source", source),
            ("$at", market.ObservedAt!.Value.UtcTicks),
            ("$shard", market.Shard ?? (object)DBNull.Value),
            ("$shardAt", market.ShardAt?.UtcTicks ?? (object)DBNull.Value),
            ("$location", market.Location ?? (object)DBNull.Value));
        command.ExecuteNonQuery();
    }

    private static void ClearMarketContext(SqliteTransaction transaction, string source)
    {
        using var command = Command(transaction,
            "DELETE FROM LogMarketContext WHERE Source = $source;",
            ("$source", source));
        command.ExecuteNonQuery();
    }
}
