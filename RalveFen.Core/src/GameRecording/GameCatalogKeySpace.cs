/*
 * Fixed string names for the game catalog key spaces, one for each kind of game entry, such as
 * inventory or ship class.
 */
namespace RalveFen.Core.GameRecording;

public static class GameCatalogKeySpace
{
  public const string Inventory = "game-inventory";
  public const string Shop = "game-shop";
  public const string Resource = "game-resource";
  public const string CommodityLayout = "game-commodity-layout";
  public const string Destination = "game-destination";
  public const string ShipClass = "game-ship-class";
}
