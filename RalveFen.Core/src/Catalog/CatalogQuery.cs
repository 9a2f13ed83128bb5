/*
 * Records that carry a catalog browse: a query with filter, sort, paging and view options, a page
 * of ships with totals and revision data, and a snapshot bundling ships, news settings and
 * metadata.
 */
namespace RalveFen.Core.Catalog;

public sealed record ShipPlayablePatch(string Version, DateOnly ReleasedOn, string VehiclePage, string PatchPage);

public sealed record CatalogQuery(
    string? Q = null,
    string? Maker = null,
    string? Role = null,
    string Sort = "featured",
    string Kind = "all",
    int Page = 1,
    int PageSize = 24,
    string? Pins = null,
    string? HiddenNews = null,
    bool ShowHiddenNews = false,
    string? Selection = null,
    bool NewsFirst = true)
{
    /// <summary>
    /// Named Kind values besides the default "all".
    /// </summary>
    public const string WatchedKind = "watched";
    public const string FleetKind = "fleet";

    /// <summary>
    /// Init-only and outside the positional list, so it is set with an initializer, not the
    /// constructor.
    /// </summary>
    public int? LocateShipId { get; init; }
}

public sealed record CatalogPage(
    IReadOnlyList<Ship> Items,
    int Total,
    int CatalogTotal,
    int Page,
    int Pages,
    long Revision,
    DateTimeOffset CapturedAt)
{
    /// <summary>
    /// Both default to empty arrays when not initialized.
    /// </summary>
    public int[] NewsIds { get; init; } = Array.Empty<int>();
    public int[] PinIds { get; init; } = Array.Empty<int>();
}

public sealed record CatalogMetadata(long Revision, DateTimeOffset CapturedAt);

public sealed record CatalogBrowseSnapshot(
    Ship[] Ships,
    ShipNewsSettings News,
    CatalogMetadata Metadata);
