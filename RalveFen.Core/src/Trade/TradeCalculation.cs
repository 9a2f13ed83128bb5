/*
 * Estimates trade profit from a validated input record. It produces one line for the requested
 * amount and one for the amount that stock and demand allow. Costs come either from an itemized
 * list or from a single extra cost with a unit. Itemized profit shares are taken from the margin
 * left after the other costs. A missing price or cost makes the derived totals null instead of
 * partial.
 */
namespace RalveFen.Core.Trade;

public sealed record TradeCostAmount(string Name, decimal? Amount, int? People = null);

public sealed record TradeCalculationInput(
    decimal Amount, decimal? BuyPrice, decimal? SellPrice, decimal? Stock, decimal? Demand,
    decimal? ExtraCost, TradeExtraCostUnit ExtraCostUnit)
{
	public const decimal MaximumExtraCost = 100_000_000_000_000m;
	public IReadOnlyList<TradeCostItem>? Costs { get; init; }

    /// <summary>
    /// When Costs is set, it replaces the single ExtraCost and its unit, which are then neither
    /// validated nor used.
    /// </summary>
    public bool IsValid =>
        Amount > 0 && Amount <= TradeQuery.MaximumAmount && ValidPrice(BuyPrice) && ValidPrice(SellPrice) &&
        ValidQuantity(Stock) && ValidQuantity(Demand) &&
        (Costs is not null
            ? Costs.All(ValidCost)
            : ExtraCost is null or (>= 0 and <= MaximumExtraCost) &&
                ExtraCostUnit is TradeExtraCostUnit.PerTrade or TradeExtraCostUnit.PerScu);

    public TradeCalculation? Calculate()
    {
        if (!IsValid)
            return null;

        // A missing stock or demand counts as unlimited. For example, Amount 100, Stock 40 and
        // Demand null give 40.
        var feasibleAmount = Math.Min(Amount, Math.Min(Stock ?? Amount, Demand ?? Amount));
        var requested = Estimate(Amount);
        var feasible = feasibleAmount == Amount ? requested : Estimate(feasibleAmount);
		// Conditional means some amount can be traded while stock or demand is unknown, as in the
		// 40 example above.
		return new TradeCalculation(requested, feasible, feasibleAmount > 0 && (Stock is null || Demand is null));
	}

	private TradeCalculationLine Estimate(decimal amount)
	{
		// A zero amount leaves every money field null.
		if (amount == 0)
			return new TradeCalculationLine(0m, null, null, null, null, null);

		decimal? purchase = BuyPrice is { } p ? p * amount : null;
		decimal? sale = SellPrice is { } s ? s * amount : null;
		decimal? margin = sale - purchase;

		if (Costs is not null)
		{
			var nonShareTotal = SumKnown(Costs
				.Where(item => item.Unit != TradeExtraCostUnit.ProfitShare)
				.Select(item => ItemAmount(item, amount, null)));
			// Non-share costs are subtracted first, and the base is floored at zero. For example,
			// a margin of 1000 with 200 fixed gives 800, so a 10 percent share costs 80.
			decimal? shareBase = margin is { } m && nonShareTotal is { } fixedTotal ? Math.Max(0m, m - fixedTotal) : null;
			var lines = Costs.Select(item => new TradeCostAmount(
				item.Name,
				ItemAmount(item, amount, shareBase),
				item.Unit == TradeExtraCostUnit.PerPerson ? item.People : null)).ToArray();
			var known = SumKnown(lines.Select(item => item.Amount));
			return new TradeCalculationLine(amount, purchase, sale, margin, known, margin - known) { Costs = lines };
		}

		var extra = ExtraCostUnit == TradeExtraCostUnit.PerScu ? ExtraCost * amount : ExtraCost;
		return new TradeCalculationLine(amount, purchase, sale, margin, extra, margin - extra);
	}

    /// <summary>
    /// A zero share gives 0 even when the base is unknown. Unrecognized units pass the value
    /// through.
    /// </summary>
    internal static decimal? ItemAmount(TradeCostItem item, decimal amount, decimal? shareBase = null) => item.Unit switch
    {
        TradeExtraCostUnit.PerTrade => item.Value,
        TradeExtraCostUnit.PerScu => item.Value * amount,
        TradeExtraCostUnit.PerPerson => item.Value * item.People,
        TradeExtraCostUnit.ProfitShare => item.Value is 0m ? 0m : item.Value * shareBase / 100m,
        _ => item.Value
    };

    /// <summary>
    /// An empty sequence sums to 0, but one unknown value makes the whole total unknown.
    /// </summary>
    internal static decimal? SumKnown(IEnumerable<decimal?> values)
    {
        decimal total = 0;
        foreach (var value in values)
        {
            if (value is null)
                return null;
            total += value.Value;
        }
        return total;
    }

    /// <summary>
    /// Unrecognized units are rejected, so ItemAmount's fallback is never reached for valid input.
    /// </summary>
    internal static bool ValidCost(TradeCostItem item) => item.Unit switch
    {
        TradeExtraCostUnit.PerTrade or TradeExtraCostUnit.PerScu => item.Value is null or (>= 0 and <= MaximumExtraCost),
        TradeExtraCostUnit.PerPerson => item.Value is null or (>= 0 and <= MaximumExtraCost) && item.People is null or > 0,
        TradeExtraCostUnit.ProfitShare => item.Value is null or (>= 0 and <= 100),
        _ => false
    };

    private static bool ValidPrice(decimal? price) => price is null or (> 0 and <= TradeOffer.MaximumUnitPrice);
    /// <summary>
    /// Quantities may be zero, unlike prices.
    /// </summary>
    private static bool ValidQuantity(decimal? amount) => amount is null or (>= 0 and <= 1_000_000);
}

public sealed record TradeCalculation(TradeCalculationLine Requested, TradeCalculationLine Feasible, bool IsConditional);
