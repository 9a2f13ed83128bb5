/*
 * Records one in-game trade of a commodity with its direction and status. Each optional quantity,
 * price and box detail stays null when it was not observed.
 */
using RalveFen.Core.Trade;

namespace RalveFen.Core.GameRecording;

/// <param name="Direction">Trade direction.</param>
public sealed record GameTradeTransaction(TradeDirection Direction, GameEntityReference Commodity, GameTradeStatus Status)
    : GameEventPayload
{
    /// <summary>
    /// Unlike the fulfilled quantity and the totals below, the requested quantity is a plain value,
    /// not a measurement.
    /// </summary>
    public GameCargoQuantity? RequestedQuantity { get; init; }
    public GameMeasurement<GameCargoQuantity>? FulfilledQuantity { get; init; }
    public GameMeasurement<GamePrice>? QuotedTotal { get; init; }
    public GameMeasurement<GamePrice>? RequestedTotal { get; init; }
    public GameMeasurement<GamePrice>? SettledTotal { get; init; }
    public GameMeasurement<GamePrice>? Fee { get; init; }
    public GameMeasurement<GamePrice>? AcquisitionCost { get; init; }
    public GameCargoBoxes[]? Boxes { get; init; }
    public GameCargoHandling? Handling { get; init; }
    public string? RequestEventId { get; init; }
}
