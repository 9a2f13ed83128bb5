/*
 * Holds one account's home dashboard: widget geometry plus view modes for fleet and prices, with
 * initializers supplying defaults when a field is absent. Valid checks a client-sent replacement:
 * the geometry collections must be present, layout keys may only be "1", "6" or "12", hidden and
 * manual ids must be known widgets without repeats, and the view strings must come from fixed
 * sets.
 */
using System.Linq;
using System.Text.Json.Serialization;

namespace RalveFen.Core.Dashboard;

/// <summary>The versionable home-dashboard contract stored per user account.</summary>
public sealed partial record HomeDashboardLayout
{
    [JsonPropertyName("geometry")] public DashboardLayout Geometry { get; init; } = new() { FullHeight = true };
    [JsonPropertyName("fleetView")] public string FleetView { get; init; } = "auto";
    [JsonPropertyName("pricesView")] public string PricesView { get; init; } = "cards";
    [JsonPropertyName("fleetCountVisible")] public bool FleetCountVisible { get; init; } = true;

    /// <summary>
    /// Built once when the type initializes, from WidgetRegistry.All, and shared by the position
    /// checks and ValidIds.
    /// </summary>
    private static readonly string[] WidgetIds = WidgetRegistry.All.Select(widget => widget.Id).ToArray();

    /// <summary>Server-side contract validation after a client sends a replacement layout.</summary>
    public bool Valid()
    {
        DashboardLayout? geometry = Geometry;
        // Short-circuiting matters here: the key test runs before int.Parse, so a key like "abc"
        // yields false instead of throwing.
        return geometry?.Layouts is not null && geometry.Hidden is not null && geometry.Manual is not null &&
            geometry.Layouts.All(pair =>
                (pair.Key is "1" or "6" or "12") &&
                DashboardLayout.ValidPositions(pair.Value, int.Parse(pair.Key), WidgetIds)) &&
            ValidIds(geometry.Hidden) && ValidIds(geometry.Manual) &&
            FleetView is "auto" or "list" or "cards" or "links" &&
            PricesView is "list" or "cards" or "links";
    }

    /// <summary>Every id must be a known widget, and none may repeat.</summary>
    private static bool ValidIds(string[] ids) =>
        ids.All(id => WidgetIds.Contains(id)) && ids.Distinct().Count() == ids.Length;
}
