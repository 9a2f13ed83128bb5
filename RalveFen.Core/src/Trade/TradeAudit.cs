/*
 * Immutable records that carry a page of trade audit results: per-commodity rows with quotes, a
 * decision, community data and executions, plus paging totals.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.ComponentModel.DataAnnotations;

namespace RalveFen.Core.Trade;

/// <summary>
/// Executions sits outside the positional parameters and defaults to an empty array, so a row built
/// without it holds no executions instead of null.
/// </summary>
public sealed record TradeAuditRow(string Id, string Commodity, string Terminal, string System, bool TerminalBuys, TradeAuditQuote[] Quotes, TradeAuditDecision Decision, TradeAuditCommunity Community) { public TradeAuditExecution[] Executions { get; init; } = []; }
/// <summary>
/// Reports also defaults to an empty array when not set.
/// </summary>
public sealed record TradeAuditCommunity(int Count, decimal? Price, int Confirmations) { public TradeAuditPlayerReport[] Reports { get; init; } = []; }
public sealed record TradeAuditExecution(TradeMarketScope Scope, decimal Price, DateTimeOffset At, bool Stale, string? AppliedMarketHref);
public sealed record TradeAuditPage(TradeAuditQuery Query, TradeAuditSource[] Sources, TradeAuditRow[] Rows, int Total, int PageCount, int PageSize, int Published, bool CommunityEnabled);
/// <summary>
/// People is optional and stays null when omitted.
/// </summary>
public sealed record TradeCostItem(string Name, decimal? Value, TradeExtraCostUnit Unit, int? People = null);
