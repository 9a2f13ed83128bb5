/*
 * Id-and-name choice record whose optional player data is left out of JSON when null.
 */
using System.Text.Json.Serialization;

namespace RalveFen.Core.Trade;

public sealed record TradeChoice(int Id, string Name)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public TradeChoicePlayerData? PlayerData { get; init; }
}
