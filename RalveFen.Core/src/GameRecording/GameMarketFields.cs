/*
 * Immutable results of a market projection: each field holds the measurement chosen for one offer
 * plus a staleness flag, and GameMarketFreshness supplies the separate age limits for prices,
 * quantities and box sizes.
 */
using System;

namespace RalveFen.Core.GameRecording;

public sealed record GameMarketFields(
    GameMarketField<GamePrice> Price,
    GameMarketField<GameCargoQuantity> StoreInventory,
    GameMarketField<GameCargoQuantity> StoreCapacity,
    GameMarketField<GameCargoQuantity> BuybackDemand,
    GameMarketField<decimal[]> BoxSizesInScu)
{
    /// <summary>
    /// Optional per-kind picks, set alongside the general Price pick.
    /// </summary>
    public GameMarketField<GamePrice>? TerminalPrice { get; init; }
    public GameMarketField<GamePrice>? ExecutedPrice { get; init; }
    public GameMarketField<GamePrice>? ReferencePrice { get; init; }
}

public sealed record GameMarketFreshness(
    TimeSpan Price,
    TimeSpan Quantity,
    TimeSpan BoxSizes);
