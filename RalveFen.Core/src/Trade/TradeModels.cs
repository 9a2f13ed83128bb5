/*
 * Trade records: a per-source quote that timestamps price and quantity separately, and a terminal
 * price reading with optional comparison.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalveFen.Core.Trade;

public sealed record TradeOfferQuote(
    string Source,
    decimal? Price,
    DateTimeOffset? PriceAt,
    decimal? Quantity,
    DateTimeOffset? QuantityAt);

public sealed record TradeTerminalReading(
    decimal PricePerScu,
    DateTimeOffset CapturedAt,
    string? Nickname,
    bool Reference)
{
    public TerminalReadingComparison? Comparison { get; init; }

    /// <summary>
    /// A false value is the default and is left out of JSON, so only historical readings write this
    /// flag.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Historical { get; init; }

    /// <summary>
    /// Skipped by JSON in both directions, so a deserialized reading keeps the default Scope.
    /// </summary>
    [JsonIgnore] public TradeMarketScope Scope { get; init; }
}
