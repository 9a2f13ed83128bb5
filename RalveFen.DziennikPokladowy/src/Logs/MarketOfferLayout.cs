
/*
 * Box sizes in SCU that a shop offers for one commodity.
 */
namespace RalveFen.DziennikPokladowy.Logs;

public sealed record MarketOfferLayout(
    DateTimeOffset ObservedAt,
    string ShopName,
    string CommodityKey,
    decimal[] BoxSizesScu
) : GameEvent( ObservedAt );
