/*
 * Folds game events into the current shard and inventory location, then stamps them onto a shop
 * place context seen no earlier than the latest event.
 */
namespace RalveFen.DziennikPokladowy.Logs;

using RalveFen.Core.GameRecording;

internal sealed record GameLogMarketContext(
    DateTimeOffset? ObservedAt = null,
    string? Shard = null,
    DateTimeOffset? ShardAt = null,
    string? Location = null)
{
    /// <summary>
    /// Shard events are tested before the staleness rule. A shard event older than ObservedAt but
    /// not older than ShardAt still applies: ObservedAt keeps the later time, and Location resets
    /// because it belonged to the old shard.
    /// </summary>
    internal GameLogMarketContext Observe(GameEvent item) => item switch
    {
        ShardIdUpdated shard when ShardAt is null || item.ObservedAt >= ShardAt &&
                                  (item.ObservedAt != ShardAt || shard.ShardId != Shard) => this with
        {
            ObservedAt = ObservedAt is null || item.ObservedAt >= ObservedAt
                ? item.ObservedAt
                : ObservedAt,
            Shard = shard.ShardId,
            ShardAt = item.ObservedAt,
            Location = null
        },
        _ when ObservedAt is not null && item.ObservedAt < ObservedAt => this,
        LocationInventoryRequested location => this with
        {
            ObservedAt = item.ObservedAt,
            Location = location.LocationKey
        },
        QuantumArrived => this with { ObservedAt = item.ObservedAt, Location = null },
        _ => this
    };

    /// <summary>
    /// A shop seen before the last observed event keeps its own values; otherwise an unknown
    /// location or shard overwrites them with null.
    /// </summary>
    internal GamePlaceContext AtShop(GamePlaceContext shop, DateTimeOffset at) =>
        ObservedAt is null || at >= ObservedAt
            ? shop with
            {
                Location = Location is null
                    ? null
                    : new GameEntityReference("game-inventory", Location),
                Scope = Shard is null ? null : new GameMarketScope(Shard: Shard)
            }
            : shop;
}
