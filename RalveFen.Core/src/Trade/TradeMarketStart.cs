/*
 * Bundles commodity and system choices with an example result; the extra collections default to
 * empty arrays or an empty dictionary rather than null.
 */
namespace RalveFen.Core.Trade;

public sealed record TradeMarketStart(TradeChoice[] Commodities, TradeChoice[] Systems, TradeResult Example)
{
    public Dictionary<int, int[]> ShipBoxes { get; init; } = [];

    public int[] LoadingDockShipIds { get; init; } = [];

    public int? SelectedCatalogSystemId { get; init; }

    public TradeMarketScope[] AvailableScopes { get; init; } = [];
}
