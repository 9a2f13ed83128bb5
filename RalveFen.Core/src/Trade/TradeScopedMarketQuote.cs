/*
 * Immutable record of one scoped market quote; Boxes has its own optional timestamp and stale
 * flag, and ExecutedPrice is null when omitted.
 */
namespace RalveFen.Core.Trade;

public sealed record TradeScopedMarketQuote(
    TradeMarketScope Scope,
    DateTimeOffset ObservedAt,
    TradeObservedPrice Price,
    TradeObservedQuantity Stock,
    TradeObservedQuantity Capacity,
    TradeObservedQuantity Demand,
    decimal[] Boxes,
    DateTimeOffset? BoxesAt,
    bool BoxesStale,
    TradeObservedPrice ReferencePrice,
    TradeObservedPrice ExecutedPrice = null);
