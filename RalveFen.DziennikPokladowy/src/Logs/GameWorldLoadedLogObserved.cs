/*
 * Event record with no payload, only its timestamp passed to the GameEvent base.
 */
namespace RalveFen.DziennikPokladowy.Logs;

public sealed record GameWorldLoadedLogObserved(DateTimeOffset ObservedAt) : GameEvent(ObservedAt)
    {
}
