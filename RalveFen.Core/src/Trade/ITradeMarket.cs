/*
 * Defines trade market search, opening and index contracts, plus enums for direction, offer order,
 * player data, terminal reading comparison and extra-cost units.
 */
namespace RalveFen.Core.Trade;

public enum TradeDirection
{
    PlayerSells,
    PlayerBuys
}

public enum TradeOfferOrder
{
    Default,
    UnitPrice,
    AvailableQuantity,
    PriceUpdate
}

public enum TradeChoicePlayerData
{
    None,
    Applied,
    Scoped
}

public enum TerminalReadingComparison
{
    Unverified,
    ConfirmedByTransaction,
    SupersededByTransaction
}

public enum TradeExtraCostUnit
{
    PerTrade,
    PerScu,
    ProfitShare,
    PerPerson
}

public interface ITradeMarket
{
    Task<TradeResult> SearchAsync(TradeQuery query, CancellationToken ct = default);

    /// <summary>
    /// ct comes first and selection is optional, so supplying a selection needs a named argument or
    /// an explicit ct; ReadIndexAsync's scope works the same way.
    /// </summary>
    Task<TradeMarketStart> OpenAsync(
        CancellationToken ct = default,
        TradeQuery selection = null);

    Task<TradeMarketIndex> ReadIndexAsync(
        CancellationToken ct = default,
        TradeMarketScope scope = null);
}
