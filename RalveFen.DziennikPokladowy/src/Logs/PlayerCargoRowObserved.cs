/*
 * Event record with shop, commodity key and a CargoBoxes array, which record equality compares by
 * reference.
 */
namespace RalveFen.DziennikPokladowy.Logs;

public sealed record PlayerCargoRowObserved(
    DateTimeOffset ObservedAt,
    string ShopName,
    string CommodityKey,
    CargoBoxes[] Boxes) : GameEvent(ObservedAt)
    {
    
}
