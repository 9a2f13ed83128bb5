/*
 * Combines the calculations of several trade items into a cart total.
 * TradeCartCalculationInput.Calculate first runs each item's own calculation. It then has Estimate
 * build two cart lines: one from the requested lines and one from the feasible lines. Shared costs
 * are applied once, to the summed amount, rather than to each item.
 */
namespace RalveFen.Core.Trade;

public sealed record TradeCalculationLine
{
    /// <summary>
    /// Costs is set to an empty list here, and Deconstruct leaves it out.
    /// </summary>
    public TradeCalculationLine(decimal Amount, decimal? Purchase, decimal? Revenue, decimal? Spread, decimal? ExtraCost, decimal? Net)
        => (this.Amount, this.Purchase, this.Revenue, this.Spread, this.ExtraCost, this.Net, Costs)
            = (Amount, Purchase, Revenue, Spread, ExtraCost, Net, Array.Empty<TradeCostAmount>());

    public decimal Amount { get; init; }
    public decimal? Purchase { get; init; }
    public decimal? Revenue { get; init; }
    public decimal? Spread { get; init; }
    public decimal? ExtraCost { get; init; }
    public decimal? Net { get; init; }
    public IReadOnlyList<TradeCostAmount> Costs { get; init; }

    public void Deconstruct(out decimal Amount, out decimal? Purchase, out decimal? Revenue, out decimal? Spread, out decimal? ExtraCost, out decimal? Net)
        => (Amount, Purchase, Revenue, Spread, ExtraCost, Net)
            = (this.Amount, this.Purchase, this.Revenue, this.Spread, this.ExtraCost, this.Net);
}

public sealed record TradeCartCalculationInput(
    IReadOnlyList<TradeCalculationInput> Items,
    IReadOnlyList<TradeCostItem> SharedCosts)
{
    public TradeCartCalculation? Calculate()
    {
        // An empty cart or any invalid shared cost yields null rather than a zero total.
        if (Items.Count is 0 || !SharedCosts.All(TradeCalculationInput.ValidCost)) return null;
        var results = new TradeCalculation[Items.Count];

        for (var i = 0; i < results.Length; i++)
        {
            var result = Items[i].Calculate();
            // A single item that cannot be calculated voids the whole cart.
            if (result is null) return null;

            results[i] = result;
        }

        return new TradeCartCalculation(
            results,
            Estimate(results.Select(item => item.Requested)),
            Estimate(results.Select(item => item.Feasible)),
            results.Any(item => item.IsConditional));
    }

    private TradeCartCalculationLine Estimate(IEnumerable<TradeCalculationLine> items)
    {
        // Lines with an amount of zero or less are ignored; if none remain, the result is a
        // zero-amount line with no values.
        var enabled = items.Where(item => item.Amount > 0).ToArray();
        if (enabled.Length == 0)
            return new TradeCartCalculationLine(0m, null, null, null, null, null, null,
                Array.Empty<TradeCostAmount>());

        var amount = enabled.Sum(item => item.Amount);
        var purchase = TradeCalculationInput.SumKnown(enabled.Select(item => item.Purchase));
        var revenue = TradeCalculationInput.SumKnown(enabled.Select(item => item.Revenue));
        // Lifted decimal subtraction makes spread null when either sum is null.
        var spread = revenue - purchase;
        var extraCost = TradeCalculationInput.SumKnown(enabled.Select(item => item.ExtraCost));
        // Costs other than profit share are computed first on the total amount, because the
        // profit-share base is what remains after them.
        var nonShareCosts = TradeCalculationInput.SumKnown(
            SharedCosts.Where(item => item.Unit is not TradeExtraCostUnit.ProfitShare)
                .Select(item => TradeCalculationInput.ItemAmount(item, amount)));
        var shareBase = spread - extraCost - nonShareCosts;
        // For example, a spread of 100, extra cost of 30 and other costs of 90 give -20, which is
        // clamped to 0, so the profit share has nothing to take.
        if (shareBase is { } value) shareBase = Math.Max(0m, value);
        var sharedCosts = SharedCosts.Select(item => new TradeCostAmount(
            item.Name,
            TradeCalculationInput.ItemAmount(item, amount, shareBase),
            item.Unit is TradeExtraCostUnit.PerPerson ? item.People : null)).ToArray();
        var costs = TradeCalculationInput.SumKnown(sharedCosts.Select(item => item.Amount));
        // Net is the spread minus extra cost minus every shared cost, including the profit share.
        return new TradeCartCalculationLine(amount, purchase, revenue, spread, extraCost, costs, spread - extraCost - costs, sharedCosts);
    }
}

public sealed record TradeCartCalculation(
    IReadOnlyList<TradeCalculation> Items,
    TradeCartCalculationLine Requested,
    TradeCartCalculationLine Feasible,
    bool IsConditional);
