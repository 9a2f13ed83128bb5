/*
 * Event record with no payload, only its timestamp passed to the GameEvent base.
 */
namespace RalveFen.DziennikPokladowy.Logs;

public sealed record GameMainMenuLogObserved(DateTimeOffset ObservedAt) : GameEvent(ObservedAt)
    {
}
