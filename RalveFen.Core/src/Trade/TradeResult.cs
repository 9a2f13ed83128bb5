/*
 * Holds a query's imported offers and derives their newest timestamp, counting the provider's own
 * update time as well.
 */
namespace RalveFen.Core.Trade;

public sealed record TradeResult(TradeQuery Query, DateTimeOffset ImportedAt, bool Delayed, TradeOffer[] Offers)
{
    public DateTimeOffset? ProviderUpdatedAt { get; init; }

    /// <summary>
    /// Recomputed on every read over all Offers.
    /// </summary>
    public DateTimeOffset? LastUpdatedAt => LatestUpdate(Offers);

    /// <summary>
    /// Max over nullable values skips nulls and gives null only if all are null; an offer's price
    /// time falls back to ReportedAt, and with no offers the provider time alone decides.
    /// </summary>
    public DateTimeOffset? LatestUpdate(IEnumerable<TradeOffer> offers) =>
        offers.SelectMany<TradeOffer, DateTimeOffset?>(offer =>
            [
                offer.PriceReportedAt ?? offer.ReportedAt,
                offer.StockReportedAt,
                offer.DemandReportedAt,
                offer.BoxReportedAt,
                offer.LatestPlayerReportAt,
                offer.RecentExecution?.At,
                offer.TerminalReading?.CapturedAt,
            ])
            .Append(ProviderUpdatedAt)
            .Max();
}
