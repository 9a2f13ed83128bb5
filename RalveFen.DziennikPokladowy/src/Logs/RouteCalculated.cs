/*
 * Immutable event pairing a route's start with its destination key, plus the observation time.
 */
namespace RalveFen.DziennikPokladowy.Logs;

public sealed record RouteCalculated(
	DateTimeOffset ObservedAt,
	string Start,
	string DestinationKey) : GameEvent(ObservedAt);
