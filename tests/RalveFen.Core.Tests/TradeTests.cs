using RalveFen.Core.Trade;

namespace RalveFen.Core.Tests;

public class TradeTests
{
    [Fact]
    public void Calculate_prices_requested_and_feasible_amounts()
    {
        // For 100 units at 10/15 with 2 per SCU: purchase 1,000, revenue 1,500, spread 500, extra
        // 200, net 300. Stock caps the feasible amount at 60, giving 600/900/300/120/180. With
        // demand unknown, the result is conditional.
        var result = new TradeCalculationInput(100, 10, 15, 60, null, 2, TradeExtraCostUnit.PerScu).Calculate()!;

        Assert.Equal(new TradeCalculationLine(100, 1000, 1500, 500, 200, 300), result.Requested);
        Assert.Equal(new TradeCalculationLine(60, 600, 900, 300, 120, 180), result.Feasible);
        Assert.True(result.IsConditional);
    }

    /// <summary>
    /// The feasible amount is the minimum of amount, stock and demand. The result is conditional
    /// only when stock or demand is unknown; a known 0 is not conditional.
    /// </summary>
    [Theory]
    [InlineData(100, 60, null, 60, true)]
    [InlineData(100, null, 40, 40, true)]
    [InlineData(100, 80, 50, 50, false)]
    [InlineData(100, 200, 300, 100, false)]
    [InlineData(100, null, null, 100, true)]
    [InlineData(100, 0, 50, 0, false)]
    public void Feasible_amount_is_capped_by_stock_and_demand(int amount, int? stock, int? demand, int feasible, bool conditional)
    {
        var result = new TradeCalculationInput(amount, 10, 15, stock, demand, null, TradeExtraCostUnit.PerTrade).Calculate()!;

        Assert.Equal(feasible, result.Feasible.Amount);
        Assert.Equal(conditional, result.IsConditional);
        // Zero stock or demand leaves every feasible total unknown.
        Assert.Equal(feasible == 0 ? null : feasible * 5m, result.Feasible.Spread);
    }

    /// <summary>
    /// Refused: zero amount, zero buy price, or an amount above 1,000,000.
    /// </summary>
    [Theory]
    [InlineData(0, 10, 15)]
    [InlineData(100, 0, 15)]
    [InlineData(1_000_001, 10, 15)]
    public void Calculate_refuses_invalid_input(int amount, int buy, int sell) =>
        Assert.Null(new TradeCalculationInput(amount, buy, sell, null, null, null, TradeExtraCostUnit.PerTrade).Calculate());

    [Fact]
    public void Profit_share_is_taken_from_margin_after_other_costs()
    {
        // Crew costs 50 per person × 2 = 100. The share base is the margin of 1,000 minus the
        // other costs of 300, so 10% is 70. Extra costs total 370 and the net is 630.
        var input = new TradeCalculationInput(100, 10, 20, null, null, null, TradeExtraCostUnit.PerTrade)
        {
            Costs = [new("Paliwo", 200, TradeExtraCostUnit.PerTrade), new("Załoga", 50, TradeExtraCostUnit.PerPerson, 2),
                new("Udział", 10, TradeExtraCostUnit.ProfitShare)]
        };

        var line = input.Calculate()!.Requested;

        Assert.Equal([200m, 100m, 70m], line.Costs.Select(c => c.Amount));
        Assert.Equal(2, line.Costs[1].People);
        Assert.Equal(370m, line.ExtraCost);
        Assert.Equal(630m, line.Net);
    }

    [Fact]
    public void Cart_sums_items_and_prices_shared_costs_on_the_cart()
    {
        // Item one: 10 units, purchase 10, revenue 30. Item two: 5 units, purchase 10, revenue 20.
        // Hangar costs 1 per SCU across 15 units, so 15. The unknown stock on item one makes the
        // cart conditional.
        var cart = new TradeCartCalculationInput(
            [new(10, 1, 3, null, null, 0, TradeExtraCostUnit.PerTrade), new(5, 2, 4, 5, 5, 0, TradeExtraCostUnit.PerTrade)],
            [new("Hangar", 1, TradeExtraCostUnit.PerScu), new("Udział", 50, TradeExtraCostUnit.ProfitShare)]).Calculate()!;

        var line = cart.Requested;
        Assert.Equal((15m, 20m, 50m, 30m, 0m), (line.Amount, line.Purchase, line.Revenue, line.Spread, line.ItemCost));
        // Base 30 - 0 - 15 = 15, so a 50% share is 7.5.
        Assert.Equal([15m, 7.5m], line.Costs.Select(c => c.Amount));
        Assert.Equal((22.5m, 22.5m, 7.5m), (line.SharedCost, line.ExtraCost, line.Net));
        Assert.True(cart.IsConditional);

        // A profit share above 100% makes the whole cart refused.
        Assert.Null(new TradeCartCalculationInput([new(10, 1, 3, null, null, 0, TradeExtraCostUnit.PerTrade)],
            [new("Udział", 150, TradeExtraCostUnit.ProfitShare)]).Calculate());
    }

    [Fact]
    public void Cart_share_base_never_goes_below_zero()
    {
        // The spread is 100 and the item cost 20. The hangar's 130 leaves a share base of −50,
        // clamped to 0, so the share is 0 and the net stays −50.
        var line = new TradeCartCalculationInput(
            [new(10, 10, 20, null, null, 20, TradeExtraCostUnit.PerTrade)],
            [new("Hangar", 130, TradeExtraCostUnit.PerTrade), new("Udział", 10, TradeExtraCostUnit.ProfitShare)]).Calculate()!.Requested;

        Assert.Equal([130m, 0m], line.Costs.Select(c => c.Amount));
        Assert.Equal(-50m, line.Net);
    }

    static readonly DateTimeOffset Day1 = new(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);

    static TradeOffer Offer(int id, decimal price, decimal? demand = null, decimal? stock = null, string name = "T",
        int system = 1, int commodity = 1, DateTimeOffset? at = null) =>
        new(id, commodity, system, name, "Stanton", "L", price, demand, [], at ?? Day1) { Stock = stock };

    [Fact]
    public void Rank_selling_puts_covered_demand_first_then_highest_price()
    {
        // Only offer 1's demand of 500 covers 200, so it ranks first despite its lowest price. A
        // partial demand of 100 beats an unknown demand, and zero demand is last. The commodity-2
        // offer is left out.
        TradeOffer[] offers = [Offer(4, 50, demand: 0), Offer(3, 30), Offer(2, 20, demand: 100), Offer(1, 10, demand: 500),
            Offer(9, 99, demand: 999, commodity: 2)];

        var ranked = TradeOffer.Rank(offers, new TradeQuery(1, 200) { Direction = TradeDirection.PlayerSells });

        Assert.Equal([1, 2, 3, 4], ranked.Select(o => o.TerminalId));
    }

    [Fact]
    public void Rank_breaks_ties_by_price_time_source_name_and_ids()
    {
        // Expected order: lowest price first, then newer time, then offer 4's set PriceSource.
        // Next, names compare case-insensitively, so the tie falls to system id 1 over 2, then
        // terminal id 3 over 9.
        TradeOffer[] offers =
        [
            Offer(1, 10, name: "alfa", system: 2), Offer(2, 10, name: "Alfa", system: 1) with { TerminalId = 9 },
            Offer(3, 10, name: "ALFA", system: 1), Offer(4, 10, name: "Zeta") with { PriceSource = "RalveFen" },
            Offer(5, 10, name: "Zeta", at: Day1.AddDays(1)), Offer(6, 9, name: "Zeta"),
        ];

        var ranked = TradeOffer.Rank(offers, new TradeQuery(1, 0) { Direction = TradeDirection.PlayerBuys, Order = TradeOfferOrder.UnitPrice });

        Assert.Equal([6, 5, 4, 3, 9, 1], ranked.Select(o => o.TerminalId));
    }

    [Fact]
    public void Newer_terminal_reading_overrides_the_listed_price()
    {
        // A reading one hour newer replaces the price. A reading at the same time does not.
        var offer = Offer(1, 10) with { TerminalReading = new(8, Day1.AddHours(1), null, false) };

        Assert.Equal(8m, offer.CalculationPrice);
        Assert.Equal(10m, (offer with { TerminalReading = new(8, Day1, null, false) }).CalculationPrice);
        // Cost(20) is capped by stock: 10 units × 8 = 80.
        Assert.Equal(80m, (offer with { Stock = 10 }).Cost(20));
    }

    /// <summary>
    /// Exactly one of commodity or catalog commodity must be set. A catalog system needs a catalog
    /// commodity and excludes a live system id. Box 3 is refused, as is an amount above 1,000,000.
    /// </summary>
    [Theory]
    [InlineData(1, 240, 0, 0, null, null, true)]
    [InlineData(0, 240, 0, 0, 7, null, true)]
    [InlineData(0, 240, 0, 0, 7, 3, true)]
    [InlineData(0, 240, 0, 0, null, null, false)]
    [InlineData(1, 240, 0, 3, null, null, false)]
    [InlineData(1, 1_000_001, 0, 0, null, null, false)]
    [InlineData(1, 240, 0, 0, 7, null, false)]
    [InlineData(0, 240, 2, 0, 7, 3, false)]
    [InlineData(1, 240, 0, 0, null, 3, false)]
    public void Query_validation(int commodity, int amount, int system, int box, int? catalogCommodity, int? catalogSystem, bool valid) =>
        Assert.Equal(valid, new TradeQuery(commodity, amount, system, box)
        {
            CatalogCommodityId = catalogCommodity, CatalogSystemId = catalogSystem
        }.IsValid);

    [Fact]
    public void Market_scope_key_round_trips()
    {
        // Fields are trimmed and the first upper-cased. All nulls give no scope.
        var scope = TradeMarketScope.FromFields(" live ", "4.1", 123, "eu ", "shard_01")!;

        Assert.Equal("LIVE/4.1/123/eu/shard_01", scope.SelectionKey());
        Assert.Equal(scope, TradeMarketScope.FromSelectionKey(scope.SelectionKey()));
        Assert.Null(TradeMarketScope.FromFields(null, null, null, null, null));
    }

    /// <summary>
    /// An empty region passes only when not required. Refused: "+1" or 0 as the number, four parts,
    /// a space in the version, or an empty version.
    /// </summary>
    [Theory]
    [InlineData("LIVE/4.1/123//s1", true, false)]
    [InlineData("LIVE/4.1/123//s1", false, true)]
    [InlineData("LIVE/4.1/+1/eu/s1", true, false)]
    [InlineData("LIVE/4.1/0/eu/s1", true, false)]
    [InlineData("LIVE/4.1/1/eu", true, false)]
    [InlineData("LIVE/4 1/1/eu/s1", true, false)]
    [InlineData("LIVE//1/eu/s1", true, false)]
    public void Market_scope_key_rejects_malformed_keys(string key, bool requireRegion, bool accepted) =>
        Assert.Equal(accepted, TradeMarketScope.FromSelectionKey(key, requireRegion) is not null);
}
