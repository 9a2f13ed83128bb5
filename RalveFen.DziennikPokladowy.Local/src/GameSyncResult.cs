/*
 * Immutable sync outcome holding a status and acknowledged, pending and blocked counts.
 */
namespace RalveFen.DziennikPokladowy.Local;

public sealed record GameSyncResult(GameSyncStatus Status, int Acknowledged, long Pending, long Blocked);
