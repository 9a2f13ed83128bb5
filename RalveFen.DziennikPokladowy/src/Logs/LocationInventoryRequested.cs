/*
 * Immutable event noting an inventory request for the location given by LocationKey.
 */
namespace RalveFen.DziennikPokladowy.Logs;

public sealed record LocationInventoryRequested(
	DateTimeOffset ObservedAt,
	string LocationKey) : GameEvent(ObservedAt);
