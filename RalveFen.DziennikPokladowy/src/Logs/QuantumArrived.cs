/*
 * Immutable event carrying nothing but the time a quantum arrival was observed.
 */
namespace RalveFen.DziennikPokladowy.Logs;

public sealed record QuantumArrived(
	DateTimeOffset ObservedAt) : GameEvent(ObservedAt);
