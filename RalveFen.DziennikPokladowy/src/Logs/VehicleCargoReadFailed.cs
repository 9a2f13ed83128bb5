/*
 * Event record that bundles five separately named result strings with the timestamp passed to the
 * GameEvent base.
 */
namespace RalveFen.DziennikPokladowy.Logs;

public sealed record VehicleCargoReadFailed(
    DateTimeOffset ObservedAt,
    string InventoryResult,
    string LooseItemResult,
    string CapacityResult,
    string ResourceContainerResult,
    string ResourceContainerInventoryResult) : GameEvent(ObservedAt)
    {
    
}
