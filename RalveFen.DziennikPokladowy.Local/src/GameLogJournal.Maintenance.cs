/*
 * Keeps the journal database within its age and size limits and reports how much could be removed.
 * The public methods open the file by path on their own connections, while the private
 * ReadRetention reads the stored limits inside whichever transaction is running and falls back to
 * defaults. MaintainRetention does one of three things per call: store new limits, wipe every
 * removable event, or prune in batches and then try to compact the file. Every deletion and the
 * removable count share the RemovableEvents filter, so queued, rejected and open-session events
 * survive. QueueStatusColumns is shared with the status readers.
 */
using Microsoft.Data.Sqlite;
using RalveFen.DziennikPokladowy.Logs;

namespace RalveFen.DziennikPokladowy.Local;

public sealed partial class GameLogJournal
{
    /// <summary>
    /// Events examined per pruning transaction. It is also the threshold that tells the loop, once
    /// the size is within limits, that no aged rows are left.
    /// </summary>
    private const int RetentionBatch = 64;
    /// <summary>
    /// With 64 events per batch, one automatic pass deletes no more than 1024 events.
    /// </summary>
    private const int MaximumAutomaticBatches = 16;
    // Unsent and rejected events are never removable, and neither is anything belonging to
    // the open session.
    private const string RemovableEvents =
        "NOT EXISTS (SELECT 1 FROM PendingEvents AS pending WHERE pending.EventId = event.EventId)\n"
        + "AND NOT EXISTS (SELECT 1 FROM RejectedEvents AS rejected WHERE rejected.EventId = event.EventId)\n"
        + "AND NOT EXISTS (\n"
        + "    SELECT 1 FROM OpenGameSession WHERE Slot = 1 AND CASE\n"
        + "        WHEN NOT json_valid(Contents) OR NOT json_valid(event.Envelope) THEN 1\n"
        + "        WHEN json_extract(Contents, '$.context.sessionId') IS NULL\n"
        + "            OR julianday(json_extract(Contents, '$.startedAt')) IS NULL\n"
        + "            OR julianday(event.ObservedAt) IS NULL THEN 1\n"
        + "        ELSE json_extract(event.Envelope, '$.sessionId') IS json_extract(Contents, '$.context.sessionId')\n"
        + "            OR julianday(event.ObservedAt) >= julianday(json_extract(Contents, '$.startedAt'))\n"
        + "    END)";
    /// <summary>
    /// Three scalar columns. The first is unsent events not marked rejected; every rejected row
    /// also has a pending row, so the difference is used. The second is the rejected count, and the
    /// third is the observation time of the oldest unsent, unrejected event.
    /// </summary>
    private const string QueueStatusColumns =
        "(SELECT count(*) FROM PendingEvents) - (SELECT count(*) FROM RejectedEvents),\n"
        + "(SELECT count(*) FROM RejectedEvents),\n"
        + "(SELECT min(event.ObservedAt) FROM PendingEvents pending\n"
        + "    JOIN JournalEvents event ON event.EventId = pending.EventId\n"
        + "    WHERE NOT EXISTS (SELECT 1 FROM RejectedEvents rejected WHERE rejected.EventId = pending.EventId))";

    /// <summary>Reads the retention settings and how many stored events are currently removable.</summary>
    public static (JournalRetention Settings, long Removable) ReadRetention(string path)
    {
        using var connection = OpenReadOnlyDatabase(path);
        using var transaction = connection.BeginTransaction(deferred: true);
        var settings = ReadRetention(transaction);
        // An event belongs to the open session, and is kept, when the session JSON or the envelope
        // is not valid JSON, when the session lacks a session id or a readable start, or when the
        // event's own time is unreadable. It is also kept when its session id matches or it was
        // observed at or after the start. Without an open session row, only the pending and
        // rejected checks apply.
        using var command = Command(transaction,
            "SELECT count(*) FROM JournalEvents AS event WHERE " + RemovableEvents + ";");
        return (settings, (long)command.ExecuteScalar()!);
    }

    public static long MaintainRetention(
        string path, JournalRetention? change = null, bool clear = false)
    {
        // Invalid limits are rejected before the file is touched. A missing file then returns 0
        // without storing anything, even when a change was requested.
        if (change is not null && !change.IsValid)
            throw new ArgumentOutOfRangeException(nameof(change));
        if (!File.Exists(path)) return 0;
        using var db = OpenExistingDatabase(Path.GetFullPath(path), SqliteOpenMode.ReadWrite);
        if (change is not null)
        {
            using var transaction = db.BeginTransaction();
            // The settings table is created on first use, so journals without it keep reading the
            // defaults until a change is saved.
            using var save = Command(transaction,
                "CREATE TABLE IF NOT EXISTS JournalRetention (Slot INTEGER PRIMARY KEY CHECK (Slot = 1),\n"
                + "    Days INTEGER NOT NULL, Megabytes INTEGER NOT NULL);\n"
                + "INSERT INTO JournalRetention (Slot, Days, Megabytes) VALUES (1, $days, $mb)\n"
                + "ON CONFLICT (Slot) DO UPDATE SET Days = excluded.Days, Megabytes = excluded.Megabytes;",
                ("$days", change.Days), ("$mb", change.Megabytes));
            save.ExecuteNonQuery();
            transaction.Commit();
            // Saving a change does not prune; the new limits apply on the next automatic call.
            return 0;
        }
        if (clear)
        {
            // An explicit wipe removes every removable event regardless of age or size.
            using var transaction = db.BeginTransaction();
            // Age and size are ignored here, but pending, rejected and open-session events still
            // stay.
            using var command = Command(transaction,
                "DELETE FROM JournalEvents AS event WHERE " + RemovableEvents + ";");
            var deleted = command.ExecuteNonQuery();
            transaction.Commit();
            return deleted;
        }

        long removed = 0;
        var now = DateTimeOffset.UtcNow;
        var pageSize = (long)Scalar(db, "PRAGMA page_size;")!;
        for (var batch = 0; batch < MaximumAutomaticBatches; batch++)
        {
            using var transaction = db.BeginTransaction();
            // Settings are reread in every batch transaction, so a change committed meanwhile
            // takes effect.
            var settings = ReadRetention(transaction);
            var retained = settings.Megabytes * 1024L * 1024;
            // Live size counts used pages only, because freed pages stay in the file until
            // compaction. Example: page size 4096, 30000 pages and 1000 free pages give
            // 118,784,000 live bytes; with a 100 MiB limit (104,857,600 bytes) the excess is
            // 13,926,400.
            var liveBytes = ((long)Scalar(db, "PRAGMA page_count;", transaction)!
                - (long)Scalar(db, "PRAGMA freelist_count;", transaction)!) * pageSize;
            var excess = Math.Max(0, liveBytes - retained);
            // Delete the oldest removable events that are past the age limit, or while the
            // stored data still exceeds the size limit.
            using var delete = Command(transaction,
                "WITH Oldest AS MATERIALIZED (\n"
                + "    SELECT EventId, ObservedAt, length(CAST(Envelope AS BLOB)) AS BodyBytes\n"
                + "    FROM JournalEvents AS event WHERE " + RemovableEvents + "\n"
                + "        AND ($excess > 0 OR julianday(event.ObservedAt) < julianday($cutoff))\n"
                + "    ORDER BY ObservedAt, EventId LIMIT $batch\n"
                + "), Candidates AS (\n"
                + "    SELECT EventId, ObservedAt, sum(BodyBytes) OVER (\n"
                + "        ORDER BY ObservedAt, EventId ROWS BETWEEN UNBOUNDED PRECEDING AND 1 PRECEDING) AS PriorBytes\n"
                + "    FROM Oldest\n"
                + ")\n"
                + "DELETE FROM JournalEvents WHERE EventId IN (\n"
                + "    SELECT EventId FROM Candidates WHERE julianday(ObservedAt) < julianday($cutoff)\n"
                + "        OR coalesce(PriorBytes, 0) < $excess);",
                ("$excess", excess),
                ("$cutoff", now.AddDays(-settings.Days).ToString("O")),
                ("$batch", RetentionBatch));
            // Among the 64 oldest matches, PriorBytes sums only the earlier rows' envelope sizes.
            // A row is therefore deleted while the bytes before it are still under the excess, so
            // the row that crosses the excess goes too. Rows past the age cutoff go regardless.
            // Envelope bytes only approximate page use, so the size is measured again in the next
            // batch.
            var deleted = delete.ExecuteNonQuery();
            transaction.Commit();
            removed += deleted;
            // Stop when nothing was deleted, or when the size is within limit and the batch was
            // short. While excess stays positive, the loop continues until rows run out or the
            // batch cap is reached.
            if (deleted == 0 || (excess == 0 && deleted < RetentionBatch)) break;
        }
        // Compaction is attempted even when this call removed nothing.
        TryCompactJournal(db, pageSize);
        return removed;
    }

    private static void TryCompactJournal(SqliteConnection db, long pageSize)
    {
        // Compact only when at least 1 MiB is free inside the file and the disk can hold a copy.
        var path = db.DataSource!;
        var storedSize = new FileInfo(path).Length;
        // Example: with 4096-byte pages, at least 256 free pages are needed, and the disk must
        // hold twice the current file size.
        if ((long)Scalar(db, "PRAGMA freelist_count;")! * pageSize < 1L << 20
            || new DriveInfo(Path.GetDirectoryName(path)!).AvailableFreeSpace < storedSize * 2L) return;
        // Failing to take the lock, or a busy or failing VACUUM, is swallowed; compaction is
        // optional and never fails the call.
        try
        {
            // Only while no writer holds the lock and no session is open.
            using var processLock = OpenPrivateFile(path + ".writer-lock", FileShare.None);
            if (Scalar(db, "SELECT 1 FROM OpenGameSession WHERE Slot = 1;") != null) return;
            Scalar(db, "VACUUM;");
            // VACUUM rewrites the database through the WAL, and the TRUNCATE checkpoint then
            // copies it back and empties the WAL file.
            Scalar(db, "PRAGMA wal_checkpoint(TRUNCATE);");
        }
        catch (Exception exception) when (exception is SqliteException or IOException
            or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// The defaults are 30 days and 100 MiB, used both when the table is absent and when its single
    /// row is missing.
    /// </summary>
    private static JournalRetention ReadRetention(SqliteTransaction transaction)
    {
        // A database that never stored settings uses the defaults.
        if (Scalar(transaction.Connection!, "SELECT 1 FROM sqlite_schema WHERE name = 'JournalRetention';",
                transaction) is null)
            return new(30, 100);
        using var command = Command(transaction,
            "SELECT Days, Megabytes FROM JournalRetention WHERE Slot = 1;");
        using var row = command.ExecuteReader();
        if (!row.Read()) return new(30, 100);
        // Invalid stored settings fail closed.
        var result = new JournalRetention(row.GetInt32(0), row.GetInt32(1));
        // Throwing instead of falling back stops pruning with out-of-range limits, and it also
        // makes the public ReadRetention throw.
        if (!result.IsValid)
            throw new IOException("Nieprawidłowe ustawienia przechowywania dziennika.");
        return result;
    }
}
