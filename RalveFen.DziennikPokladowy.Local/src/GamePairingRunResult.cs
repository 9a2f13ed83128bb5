/*
 * Immutable result tying an installation's Guid to its sync outcome.
 */
namespace RalveFen.DziennikPokladowy.Local;

public sealed record GamePairingRunResult(Guid InstallationId, GameSyncResult Sync);
