namespace RalveFen.Core.Trade;

/// <summary>A single row of the per-commodity table in the trade money panel.</summary>
public sealed record TradeCartCalculationLine(
	decimal Amount,
	decimal? Purchase,
	decimal? Revenue,
	decimal? Spread,
	decimal? ItemCost,
	decimal? SharedCost,
	decimal? Net,
	IReadOnlyList<TradeCostAmount> Costs)
{
	/// <summary>
	/// The item + shared costs; <see langword="null"/> unless both halves are known.
	/// </summary>
	public decimal? ExtraCost => ItemCost is { } item && SharedCost is { } shared ? item + shared : null;

	/// <summary>
	/// True when this commodity is actually part of the trade, i.e. its amount is above zero.
	/// </summary>
	public bool HasTrade => Amount > 0m;
}
