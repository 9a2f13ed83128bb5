/*
 * Gives the log correlator a mission checkpoint that reads and writes per-source mission rows
 * inside the transaction of the batch being saved, so mission state commits or rolls back together
 * with that batch's events and cursor. Times are stored as UTC round-trip text of fixed width,
 * which lets the SQL compare them as strings.
 */
using Microsoft.Data.Sqlite;
using RalveFen.Core.GameRecording;
using RalveFen.DziennikPokladowy.Logs;

namespace RalveFen.DziennikPokladowy.Local;

/// <summary>
/// Durable mission acceptances, objective states and the player identity for one log source,
/// written within the transaction of the batch being saved.
/// </summary>
public sealed partial class GameLogJournal
{
    /// <summary>
    /// Source is the log key, so rows of different logs or sessions never mix. Clear is called with
    /// the same key when a session ends.
    /// </summary>
    private sealed class MissionCheckpoint(SqliteTransaction Transaction, string Source) : IGameLogMissionCheckpoint
    {
        public void ObserveCharacter(string? proof, DateTimeOffset at)
        {
            // A later observation wins; two observations at the same time that disagree
            // leave the player unknown.
            using var command = Command(Transaction,
                "INSERT INTO LogMissionCharacter (Source, Proof, ObservedAt) VALUES ($source, $proof, $at)\n"
                + "ON CONFLICT (Source) DO UPDATE SET\n"
                + "    Proof = CASE WHEN excluded.ObservedAt > ObservedAt THEN excluded.Proof\n"
                + "                 WHEN excluded.Proof IS Proof THEN Proof ELSE NULL END,\n"
                + "    ObservedAt = excluded.ObservedAt\nWHERE excluded.ObservedAt >= ObservedAt;",
                ("$source", Source), ("$proof", proof ?? (object)DBNull.Value), ("$at", Stamp(at)));
            // An observation older than the stored one is ignored by the WHERE clause. Example:
            // stored proof A at T; A again at T keeps A, B at T gives NULL, and B at T+1 gives B.
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// No row at all means no login has been seen yet, so the caller's fallback is returned. A
        /// row observed after at, or one whose proof was cleared by a conflict, yields null
        /// instead.
        /// </summary>
        public string? CharacterAt(DateTimeOffset at, string? beforeFirstLogin = null)
        {
            using var command = Command(Transaction,
                "SELECT CASE WHEN ObservedAt <= $at THEN Proof END FROM LogMissionCharacter WHERE Source = $source;",
                ("$source", Source), ("$at", Stamp(at)));
            return command.ExecuteScalar() switch
            {
                null => beforeFirstLogin,
                string value => value,
                _ => null,
            };
        }

        /// <summary>
        /// The first acceptance per proof wins. A repeat keeps the original time and resolved flag,
        /// so Accept cannot reopen a resolved mission.
        /// </summary>
        public void Accept(string proof, DateTimeOffset at)
        {
            using var command = Command(Transaction,
                "INSERT INTO LogMissionAcceptance (Source, Proof, AcceptedAt, Resolved) VALUES ($source, $proof, $at, 0)\n"
                + "ON CONFLICT (Source, Proof) DO NOTHING;",
                ("$source", Source), ("$proof", proof), ("$at", Stamp(at)));
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// True only for the call that flips an unresolved acceptance made at or before at;
        /// repeats, later acceptances and unknown proofs return false.
        /// </summary>
        public bool Resolve(string proof, System.DateTimeOffset at)
        {
            using var command = Command(Transaction,
                "UPDATE LogMissionAcceptance SET Resolved = 1\n"
                + "WHERE Source = $source AND Proof = $proof AND Resolved = 0 AND AcceptedAt <= $at;",
                ("$source", Source), ("$proof", proof), ("$at", Stamp(at)));
            return command.ExecuteNonQuery() == 1;
        }

        public bool ObserveObjective(string mission, string objective, string state, DateTimeOffset at)
        {
            // Objectives of a resolved or unknown mission stay unchanged.
            using var current = Command(Transaction,
                "SELECT State FROM LogMissionObjective WHERE Source = $source AND ObjectiveProof = $objective;",
                ("$source", Source), ("$objective", objective));
            // Read before the upsert so the result can tell a real state change from a repeat.
            var previous = current.ExecuteScalar() as string;
            using var command = Command(Transaction,
                "INSERT INTO LogMissionObjective (Source, ObjectiveProof, State, ObservedAt)\n"
                + "SELECT $source, $objective, $state, $at\n"
                + "WHERE EXISTS (\n    SELECT 1 FROM LogMissionAcceptance\n"
                + "    WHERE Source = $source AND Proof = $mission AND Resolved = 0 AND AcceptedAt <= $at)\n"
                + "ON CONFLICT (Source, ObjectiveProof) DO UPDATE SET State = excluded.State, ObservedAt = excluded.ObservedAt\n"
                + "WHERE excluded.ObservedAt >= ObservedAt;",
                ("$source", Source), ("$mission", mission), ("$objective", objective), ("$state", state),
                ("$at", Stamp(at)));
            // One changed row is reported for both an insert and an update. Zero means the mission
            // was not open at that time or the stored observation is newer. Example: state X
            // stored and X observed again later still writes the row, but returns false.
            return command.ExecuteNonQuery() == 1 && previous != state;
        }

        /// <summary>
        /// Removes every mission row of one log key; End calls it inside the transaction that
        /// closes the session.
        /// </summary>
        internal static void Clear(SqliteTransaction transaction, string source)
        {
            using var command = Command(transaction,
                "DELETE FROM LogMissionAcceptance WHERE Source = $source;\n"
                + "DELETE FROM LogMissionCharacter WHERE Source = $source;\n"
                + "DELETE FROM LogMissionObjective WHERE Source = $source;", ("$source", source));
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Converting to UTC first gives every stamp the same zero offset and width, which the text
        /// comparisons above rely on.
        /// </summary>
        private static string Stamp(DateTimeOffset value) => value.ToUniversalTime().ToString("O");
    }
}
