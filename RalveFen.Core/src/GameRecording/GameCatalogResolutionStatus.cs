/*
 * Whether a catalog lookup was resolved, ambiguous or unknown; Unknown is the default.
 */
namespace RalveFen.Core.GameRecording;

public enum GameCatalogResolutionStatus
{
  Unknown,
  Ambiguous,
  Resolved,
}
