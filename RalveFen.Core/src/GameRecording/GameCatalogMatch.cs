/*
 * How a catalog entry was matched: directly or through an approved alias.
 */
namespace RalveFen.Core.GameRecording;

public enum GameCatalogMatch
{
  Direct,
  ApprovedAlias,
}
