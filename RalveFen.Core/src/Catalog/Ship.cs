using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace RalveFen.Core.Catalog;
// `Ship` is the catalog consumers' DTO.

// One ship buy/pledge quote plus the terminal display name. `TerminalId` is
// nullable where a quote carries no terminal. `GameVersion` is the version of
// the snapshot that carried the price.
public sealed record ShipOffer
{
    public int Id { get; init; }
    /// <summary>
    /// Kind is compared case-sensitively with "buy" and "pledge". Any other kind is left out of
    /// both derived prices.
    /// </summary>
    public string Kind { get; init; } = "";
    /// <summary>
    /// Only amounts above zero count toward MinimumPurchase and Usd, so a zero quote is ignored.
    /// Example: buy amounts 0, 250000 and 180000 give a MinimumPurchase of 180000. With no positive
    /// buy quote, MinimumPurchase is null.
    /// </summary>
    public decimal Amount { get; init; }
    /// <summary>
    /// Usd matches only the exact value "USD", so a pledge quote left on this default is never
    /// picked as the dollar price.
    /// </summary>
    public string Currency { get; init; } = "aUEC";
    public int? TerminalId { get; init; }
    public string TerminalName { get; init; } = "";
    public long ModifiedAt { get; init; }
    public string GameVersion { get; init; } = "";
    public bool OnSale { get; init; }
    public decimal? WarbondAmount { get; init; }
    public bool WarbondOnSale { get; init; }
    public decimal? PackageAmount { get; init; }
    public decimal? ConciergeAmount { get; init; }
}

// One ship detail record.
public sealed record Ship
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
    public string Company { get; init; } = "";
    public string Slug { get; init; } = "";
    public decimal Scu { get; init; }
    public string Crew { get; init; } = "";
    public decimal Length { get; init; }

    public bool Concept { get; init; }
    public bool Spaceship { get; init; }
    public bool GroundVehicle { get; init; }
    public string[] Roles { get; init; } = [];

    // `StoreUrl`: the public pledge-store page of the ship.
    // `GameVersion`: the game version the game-side fields below were
    // resolved against.
    public string StoreUrl { get; init; }
    public string GameVersion { get; init; }

    // Raw game UUID of the ship; omitted on write when absent.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public System.Guid? GameUuid { get; init; }

    // The first patch the ship became playable in; omitted on write when absent.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ShipPlayablePatch? FirstPlayablePatch { get; init; }

    // The date the ship became flight ready (no time); omitted on write when absent.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public System.DateOnly? FlightReadyOn { get; init; }

    // Which record supplied `FlightReadyOn`; omitted on write when absent.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FlightReadySource { get; init; }

    public bool HasImage { get; init; }

    // Falls back to the ship outline.
    public ShipImage Image { get; init; } = new("assets/ship-outline.svg", 960, 412);

    // The ship's buy/pledge quotes.
    public IReadOnlyList<ShipOffer> Offers { get; init; } = [];

    public DateTimeOffset? NewFrom { get; init; }
    public DateTimeOffset? NewUntil { get; init; }

    // The price of the cheapest buy offer with a positive amount.
    public decimal? MinimumPurchase => Offers.Where(o => o.Kind == "buy" && o.Amount > 0).Select(o => (decimal?)o.Amount).Min();

    // The first USD pledge quote with a positive amount.
    public ShipOffer? Usd => Offers.FirstOrDefault(o => o.Kind == "pledge" && o.Currency == "USD" && o.Amount > 0);
}
