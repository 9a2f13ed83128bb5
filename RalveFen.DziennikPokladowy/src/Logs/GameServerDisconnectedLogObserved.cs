/*
 * Event record pairing its observation time with a 16-bit unsigned error code.
 */
namespace RalveFen.DziennikPokladowy.Logs;

public sealed record GameServerDisconnectedLogObserved(
    DateTimeOffset ObservedAt,
    ushort ErrorCode) : GameEvent(ObservedAt)
    {
    
}
