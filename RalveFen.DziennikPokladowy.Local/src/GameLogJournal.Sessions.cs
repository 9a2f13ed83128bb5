/*
 * Reads the open session back from its single JSON row. The record also carries the last
 * confirmation time, which Session leaves out, so comparing with a caller's session ignores it.
 */
using Microsoft.Data.Sqlite;
using RalveFen.Core.GameRecording;
using RalveFen.DziennikPokladowy.Logs;
using RalveFen.DziennikPokladowy.Telemetry;

namespace RalveFen.DziennikPokladowy.Local;

public sealed partial class GameLogJournal
{
    private sealed record OpenSessionState(
        GameLogReplayContext Context,
        GameProcessIdentity Process,
        DateTimeOffset StartedAt,
        DateTimeOffset? LastConfirmedAt = null)
    {
        internal GameObservedSession Session => new(Context, Process, StartedAt);
    }

    public GameObservedSession? GetOpenSession()
    {
        using var _ = operations.EnterScope();
        return ReadOpenSession();
    }

    private GameObservedSession? ReadOpenSession() => ReadSessionState()?.Session;
    /// <summary>
    /// Reads outside any transaction; no row yields null.
    /// </summary>
    private OpenSessionState? ReadSessionState()
    {
        var json = Scalar(db, "SELECT Contents FROM OpenGameSession WHERE Slot = 1;") as string;
        return json is null ? null : System.Text.Json.JsonSerializer.Deserialize<OpenSessionState>(
            json, System.Text.Json.JsonSerializerOptions.Web);
    }
}
