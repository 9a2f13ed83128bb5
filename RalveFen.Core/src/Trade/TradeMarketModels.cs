/*
 * Defines the JSON-serialized market index of commodities and terminals, and the trade query. The
 * query's selected ids prefer catalog ids over plain ones, and its validity is checked field by
 * field.
 */
using System.Text.Json.Serialization;

namespace RalveFen.Core.Trade;

public sealed record TradeMarketIndex(
	TradeIndexCommodity[] Commodities,
	TradeIndexTerminal[] Terminals);

public sealed record TradeIndexCommodity(
	string Key,
	string Name)
{
	/// <summary>
	/// Left out of serialized JSON when null.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? EquivalentKey { get; init; }
}

public sealed record TradeIndexTerminal(
	string Key,
	string Name,
	string Location,
	TradeDirection Direction,
	string[] CommodityKeys);

public sealed record TradeQuery(
	int Commodity,
	int Amount,
	int System = 0,
	int Box = 0)
{
	public const int DefaultShipId = 292;
	public const int DefaultAmount = 240;
	public const int MaximumAmount = 1000000;

	/// <summary>
	/// Box 0 passes validation as no box; any other value must be one of these sizes.
	/// </summary>
	public static IReadOnlyList<int> BoxSizes { get; } = [1, 2, 4, 8, 16, 24, 32];

	public TradeDirection Direction { get; init; }

	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public TradeOfferOrder Order { get; init; }

	public TradeMarketScope? Scope { get; init; }

	public int? CatalogCommodityId { get; init; }

	public int? CatalogSystemId { get; init; }

	/// <summary>
	/// With CatalogCommodityId 5 and Commodity 0, this gives 5.
	/// </summary>
	public int SelectedCommodityId => CatalogCommodityId ?? Commodity;

	public int SelectedSystemId => CatalogSystemId ?? System;

	/// <summary>
	/// Commodity 0 with no catalog id passes IsValidSelection but fails here.
	/// </summary>
	public bool IsValid => (Commodity > 0 || CatalogCommodityId is > 0) && IsValidSelection();

	/// <summary>
	/// A catalog commodity id requires Commodity 0, and a catalog system id requires a catalog
	/// commodity id and System 0.
	/// </summary>
	public bool IsValidSelection() =>
		Commodity >= 0 &&
		Amount is >= 0 and <= MaximumAmount &&
		System >= 0 &&
		(Box == 0 || BoxSizes.Contains(Box)) &&
		Direction is TradeDirection.PlayerBuys or TradeDirection.PlayerSells &&
		Order is TradeOfferOrder.Default or TradeOfferOrder.UnitPrice or TradeOfferOrder.AvailableQuantity or TradeOfferOrder.PriceUpdate &&
		(Scope is null || Scope.CanSelect()) &&
		(CatalogCommodityId is null || (CatalogCommodityId is > 0 && Commodity == 0)) &&
		(CatalogSystemId is null || (CatalogSystemId is > 0 && CatalogCommodityId is not null && System == 0));
}
