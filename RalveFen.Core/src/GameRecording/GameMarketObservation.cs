using System.Text.Json.Serialization;
using RalveFen.Core.Trade;

namespace RalveFen.Core.GameRecording;

public sealed record GameMarketObservation(GameEntityReference Commodity, TradeDirection Direction) : GameEventPayload
{
    public GameMeasurement<GamePrice>? Price { get; init; }

    // Economically contextual quantities visible in the game store. Unknown stays
    // absent; only literal zero means the UI showed zero for that resource.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GameCargoQuantity? ExecutedQuantity { get; init; }
    /// <summary>
    /// Each store figure is measured independently, so any one may be present while the others are
    /// absent.
    /// </summary>
    public GameMeasurement<GameCargoQuantity>? StoreInventory { get; init; }
    public GameMeasurement<GameCargoQuantity>? StoreCapacity { get; init; }
    public GameMeasurement<GameCargoQuantity>? BuybackDemand { get; init; }
    /// <summary>
    /// An absent list means the sizes were not seen, not that there are none.
    /// </summary>
    public GameMeasurement<decimal[]>? BoxSizesInScu { get; init; }
}
