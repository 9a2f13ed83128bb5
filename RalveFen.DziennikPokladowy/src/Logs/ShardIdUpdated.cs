/*
 * Event record carrying a shard identifier string alongside its GameEvent base timestamp.
 */
namespace RalveFen.DziennikPokladowy.Logs;

public sealed record ShardIdUpdated(DateTimeOffset ObservedAt, string ShardId) : GameEvent(ObservedAt)
    {
    
}
