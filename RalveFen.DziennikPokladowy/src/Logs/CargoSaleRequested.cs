/*
 * Cargo sale request event whose logged quantity counts as SCU or as items, depending on the
 * transaction mode.
 */
using System;


namespace RalveFen.DziennikPokladowy.Logs;

public sealed record CargoSaleRequested(
    DateTimeOffset ObservedAt,
    string ShopName,
    Guid ResourceGuid,
    decimal LoggedQuantity,
    string TransactionMode,
    decimal TotalAuec,
    bool? AutoLoading,
    CargoBoxes[] Boxes
) : GameEvent( ObservedAt )
{
    /// <summary>
    /// Gives SCU only in ResourceContainer mode and only when the boxes add up exactly to the
    /// logged quantity; otherwise null.
    /// </summary>
    public decimal? QuantityScu =>
        TransactionMode == "ResourceContainer" && MatchesCargoBoxes() ?
            LoggedQuantity :
            null;
    /// <summary>
    /// Gives an item count only in Entities mode, and only for whole numbers.
    /// </summary>
    public decimal? QuantityItems =>
        TransactionMode == "Entities" &&
        decimal.Truncate( LoggedQuantity ) == LoggedQuantity ?
            LoggedQuantity :
            null;

    private bool MatchesCargoBoxes()
    {
        decimal remainingScu = LoggedQuantity;
        foreach ( var box in Boxes )
        {
            // Rejects boxes under 1 SCU, counts that are not positive or not whole, and counts
            // larger than what remains. For example, 48 with 32x1 then 16x1 leaves 0.
            if ( box.SizeScu < decimal.One ||
                box.Count <= decimal.Zero ||
                box.Count != decimal.Truncate( box.Count ) ||
                box.Count > remainingScu / box.SizeScu )
            {
                return false;
            }

            remainingScu -= box.SizeScu * box.Count;
        }

        // An empty box list never matches, even when the quantity is zero.
        return Boxes.Length > 0 && remainingScu == decimal.Zero;
    }
}
