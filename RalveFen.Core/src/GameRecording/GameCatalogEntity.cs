/*
 * Kinds of game catalog entity: places, terminals, commodities and ships.
 */
namespace RalveFen.Core.GameRecording;

public enum GameCatalogEntity
{
  Place,
  Terminal,
  Commodity,
  Ship,
}
