/*
 * Declares reading one trade audit page for a query, with a preview flag.
 */
namespace RalveFen.Core.Trade;

public interface ITradeAudit
{
    Task<TradeAuditPage> ReadAsync(
        TradeAuditQuery query,
        bool preview,
        CancellationToken ct);
}
