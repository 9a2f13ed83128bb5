/*
 * Sealed event record that pairs a reason string with the timestamp passed to GameEvent.
 */
namespace RalveFen.DziennikPokladowy.Logs;

public sealed record ElevatorTransferRejected(DateTimeOffset ObservedAt, string Reason) : GameEvent(ObservedAt)
{
}
