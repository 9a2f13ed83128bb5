
/*
 * Mission acceptance event carrying an internal, init-only local mission id.
 */
namespace RalveFen.DziennikPokladowy.Logs;

public sealed record MissionAcceptedLogObserved(
    DateTimeOffset ObservedAt
) : GameEvent( ObservedAt )
{
    internal Guid LocalMissionId { get; init; }
}
