/*
 * Cargo purchase request event with shop, resource, SCU quantity, total aUEC, an optional reported
 * unit price and the box groups.
 */
using System.Text.Json.Serialization;


namespace RalveFen.DziennikPokladowy.Logs;

public sealed record CargoPurchaseRequested(
    DateTimeOffset ObservedAt,
    string ShopName,
    Guid ResourceGuid,
    decimal QuantityScu,
    decimal TotalAuec,
    decimal? ReportedShopPriceAuecPerCentiScu,
    CargoBoxes[] Boxes
) : GameEvent( ObservedAt )
{
    /// <summary>
    /// JsonIgnore keeps these two init-only values out of JSON serialization.
    /// </summary>
    [JsonIgnore]
    public decimal LoggedQuantityCentiScu { get; init; }
    [JsonIgnore]
    public bool? AutoLoading { get; init; }
}
