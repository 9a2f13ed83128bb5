/*
 * Immutable records carry a trade audit's query, the sources read, per-source quotes, the chosen
 * price decision and player-submitted price reports. Only the query has behaviour: it turns itself
 * back into a URL.
 */
using System.Globalization;

namespace RalveFen.Core.Trade;

public sealed record TradeAuditQuery(
    string Search,
    string Direction,
    string Filter,
    int Page,
    string LeftSource,
    string RightSource,
    string Sort = "domyslne")
{
    /// <summary>
    /// Every string value is percent-escaped, so "a b" becomes "a%20b", and Page is formatted with
    /// the invariant culture so its digits don't vary by locale. No string may be null, because
    /// EscapeDataString throws on null.
    /// </summary>
    public string Path(string route) => $"{route}?q={Uri.EscapeDataString(Search)}&kierunek={Uri.EscapeDataString(Direction)}&filtr={Uri.EscapeDataString(Filter)}&strona={Page.ToString(CultureInfo.InvariantCulture)}&zrodlo1={Uri.EscapeDataString(LeftSource)}&zrodlo2={Uri.EscapeDataString(RightSource)}&sort={Uri.EscapeDataString(Sort)}";
}
public sealed record TradeAuditSource(string Id, string Name, int Offers, DateTimeOffset? CapturedAt, bool ReadFailed);
/// <summary>
/// Record equality compares Boxes by array reference, not by its contents.
/// </summary>
public sealed record TradeAuditQuote(string Source, decimal? Price, DateTimeOffset? PriceAt, int[] Boxes)
{
    public decimal? Demand { get; init; }
    public decimal? FreeSpace { get; init; }
    public decimal? WarehouseStock { get; init; }
    public decimal? WarehouseCapacity { get; init; }
    public decimal? ReportPrice { get; init; }
    public DateTimeOffset? ReportAt { get; init; }
}
public sealed record TradeAuditDecision(decimal? Price, string Source, DateTimeOffset? PriceAt, string ShortReason, string Explanation, bool UsesNewerEvidence)
{
    public decimal? CalculationTerminalPrice { get; init; }
}
public sealed record TradeAuditPlayerReport(string DisplayName, decimal Price, DateTimeOffset SubmittedAt);
