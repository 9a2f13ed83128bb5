using System;
using System.Collections.Generic;
using System.Linq;

namespace RalveFen.Core.Trade;

public sealed record TradeOffer(
	int TerminalId,
	int CommodityId,
	int SystemId,
	string Terminal,
	string System,
	string Location,
	decimal Price,
	decimal? Demand,
	int[] Boxes,
	DateTimeOffset? ReportedAt
)
{
	public const decimal MaximumUnitPrice = 100_000_000m;
	public string? Place { get; init; }
	public string? TerminalType { get; init; }
	public string? Faction { get; init; }
	public bool? HasLoadingDock { get; init; }
	public bool? HasDockingPort { get; init; }
	public bool? HasFreightElevator { get; init; }
	public bool? IsAutoLoad { get; init; }
	public bool? IsNoQuestionsAsked { get; init; }
	public string? GameVersion { get; init; }
	public string? PriceSource { get; init; }
	public DateTimeOffset? PriceReportedAt { get; init; }
	[global::System.Text.Json.Serialization.JsonIgnore(
		Condition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
	)]
	public DateTimeOffset? LatestPlayerReportAt { get; init; }
	[global::System.Text.Json.Serialization.JsonIgnore(
		Condition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
	)]
	public TradeObservedPrice? RecentExecution { get; init; }
	public RalveFen.Core.GameRecording.GamePriceKind? PriceKind { get; init; }
	public RalveFen.Core.GameRecording.GameEvidenceKind? PriceEvidenceKind { get; init; }
	[global::System.Text.Json.Serialization.JsonIgnore(
		Condition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
	)]
	public string? RecorderPreviewName { get; init; }
	public string? DemandSource { get; init; }
	public DateTimeOffset? DemandReportedAt { get; init; }
	public decimal? EstimatedFreeSpace { get; init; }
	public decimal? Stock { get; init; }
	public string? StockSource { get; init; }
	public DateTimeOffset? StockReportedAt { get; init; }
	public TradeOfferQuote[] Quotes { get; init; } = Array.Empty<TradeOfferQuote>();
	public TradeScopedMarketQuote[] RalveFenObservations { get; init; } = Array.Empty<TradeScopedMarketQuote>();
	[global::System.Text.Json.Serialization.JsonIgnore(
		Condition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
	)]
	public TradeTerminalReading? TerminalReading { get; init; }
	public TradeRecorderEvidence[] RecorderEvidence { get; init; } =
		Array.Empty<TradeRecorderEvidence>();
	public int? CatalogTerminalId { get; init; }
	public int? CatalogCommodityId { get; init; }
	public int? CatalogSystemId { get; init; }
	public TradeMarketScope? AppliedScope { get; init; }
	public string? BoxSource { get; init; }
	public DateTimeOffset? BoxReportedAt { get; init; }
	public bool CanReportPrice { get; init; }
	/// <summary>
	/// A stale recent execution does not count as a player update.
	/// </summary>
	[global::System.Text.Json.Serialization.JsonIgnore]
	public bool HasPlayerUpdate =>
		PriceSource == "RalveFen"
		|| StockSource == "RalveFen"
		|| DemandSource == "RalveFen"
		|| BoxSource == "RalveFen"
		|| RecentExecution is { Stale: false }
		|| RecorderEvidence.Length > 0
		|| TerminalReading is not null;
	[global::System.Text.Json.Serialization.JsonIgnore]
	public DateTimeOffset? SelectedPriceAt => PriceReportedAt ?? ReportedAt;
	[global::System.Text.Json.Serialization.JsonIgnore]
	public TradeTerminalReading? CalculationTerminalReading
	{
		get
		{
			var terminal = TerminalReading;
			// A terminal reading overrides the listed price only when it is not historical, its
			// unit price is above zero and at most 100,000,000, and it was captured strictly after
			// the selected price time. With no selected time, any qualifying reading wins.
			return terminal is { Historical: false }
				&& terminal.PricePerScu is > 0
					and <= MaximumUnitPrice
				&& (SelectedPriceAt is not { } selected
					|| terminal.CapturedAt > selected)
					? terminal
					: null;
		}
	}
	public decimal CalculationPrice =>
		CalculationTerminalReading?.PricePerScu ?? Price;
	/// <summary>
	/// Follows the same source that CalculationPrice used.
	/// </summary>
	public DateTimeOffset? CalculationPriceAt =>
		CalculationTerminalReading is { } terminal
			? terminal.CapturedAt
			: SelectedPriceAt;
	[global::System.Text.Json.Serialization.JsonIgnore]
	public TradeRecorderEvidence? AppliedExecution
	{
		get
		{
			// Only executed unit prices have an applied execution. The first evidence whose time
			// and value equal the selected price is returned. Its scope is checked only when
			// AppliedScope is set.
			if (PriceKind != RalveFen.Core.GameRecording.GamePriceKind.ExecutedUnitPrice)
				return null;
			foreach (var evidence in RecorderEvidence)
			{
				if (evidence.Price.At == PriceReportedAt
					&& evidence.Price.Value == Price
					&& (AppliedScope is null || evidence.Scope == AppliedScope))
				{
					return evidence;
				}
			}
			return null;
		}
	}
	public string Label => string.IsNullOrWhiteSpace(Place)
		? Terminal
		: Place;
	/// <summary>
	/// Catalog ids decide only when both offers have one. Otherwise a plain commodity id of zero or
	/// below never matches.
	/// </summary>
	public bool HasSameCommodity(TradeOffer other) =>
		CatalogCommodityId is { } commodity && other.CatalogCommodityId is { } otherCommodity
			? commodity == otherCommodity
			: CommodityId > 0 && CommodityId == other.CommodityId;
	/// <summary>
	/// Returns null when demand is unknown, otherwise the amount capped by demand. For example, 500
	/// requested with demand 320 gives 320.
	/// </summary>
	public decimal? Sellable(int amount) => Demand is not { } demand
		? null
		: Math.Min(amount, demand);
	public decimal? Proceeds(int amount) => Sellable(amount) is { } sold
		? CalculationPrice * sold
		: null;
	public decimal? Purchasable(int amount) => Stock is not { } stock
		? null
		: Math.Min(amount, stock);
	public decimal? Cost(int amount) => Purchasable(amount) is { } bought
		? CalculationPrice * bought
		: null;

	public static TradeOffer[] Rank(
		IEnumerable<TradeOffer> offers,
		TradeQuery query,
		bool preferLoadingDock = false
	)
	{
		bool Matches(TradeOffer offer)
		{
			// When the query carries a catalog commodity id, the plain commodity id is ignored.
			var commodityMatches = query.CatalogCommodityId is { } expectedCommodity
				? offer.CatalogCommodityId == expectedCommodity
				: offer.CommodityId == query.Commodity;
			// A system or box of 0 in the query matches every offer.
			var systemMatches = query.System == 0 || offer.SystemId == query.System;
			var catalogSystemMatches = query.CatalogSystemId is not { } expectedSystem
				|| offer.CatalogSystemId == expectedSystem;
			var boxMatches = query.Box == 0 || offer.Boxes.Contains(query.Box);
			return commodityMatches && systemMatches && catalogSystemMatches && boxMatches;
		}

		var buying = query.Direction == TradeDirection.PlayerBuys;
		decimal? CapacityOf(TradeOffer offer) =>
			!buying ? offer.Demand : offer.Stock;
		// Selling prices are negated so that ascending order puts the highest payout first. For
		// buying, the cheapest comes first.
		decimal PriceOf(TradeOffer offer) =>
			!buying ? -offer.CalculationPrice : offer.CalculationPrice;
		// Lower ranks first. 0 means capacity covers the full amount, 1 partial, 2 unknown, 3 zero
		// or negative. So an offer with unknown capacity still ranks ahead of an empty one.
		int Coverage(TradeOffer offer) => CapacityOf(offer) is { } capacity
			? capacity >= query.Amount
				? 0
				: capacity > 0
					? 1
					: 3
			: 2;
		var filtered = offers.Where(Matches);
		IOrderedEnumerable<TradeOffer> ordered = query.Order switch
		{
			TradeOfferOrder.AvailableQuantity => filtered
				.OrderByDescending(CapacityOf)
				.ThenBy(PriceOf),
			TradeOfferOrder.PriceUpdate => filtered
				.OrderByDescending(offer => offer.CalculationPriceAt),
			TradeOfferOrder.Default when query.Amount > 0 => filtered
				.OrderByDescending(offer => preferLoadingDock && offer.HasLoadingDock is true)
				.ThenBy(offer => Coverage(offer))
				.ThenBy(PriceOf),
			TradeOfferOrder.Default when preferLoadingDock => filtered
				.OrderByDescending(offer => offer.HasLoadingDock is true)
				.ThenBy(PriceOf),
			_ => filtered.OrderBy(PriceOf)
		};
		// These tie-breaks apply after every ordering: newer price time first, then terminal-read
		// or RalveFen prices, then name and ids.
		return ordered
			.ThenByDescending(offer => offer.CalculationPriceAt)
			.ThenByDescending(offer => offer.CalculationTerminalReading is not null
				|| offer.PriceSource == "RalveFen")
			.ThenBy(offer => offer.Terminal, StringComparer.OrdinalIgnoreCase)
			.ThenBy(offer => offer.SystemId)
			.ThenBy(offer => offer.TerminalId)
			.ThenBy(offer => offer.CatalogTerminalId)
			.ToArray();
	}
}
