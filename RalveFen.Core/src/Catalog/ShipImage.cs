/*
 * A ship image's path and pixel size, with an optional nested detail image; null credit fields are
 * left out of written JSON.
 */
using System.Text.Json.Serialization;

namespace RalveFen.Core.Catalog;

public sealed record ShipImage(string Path, int Width, int Height, ShipImage? Detail = null)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Attribution { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SourcePage { get; init; }
}
