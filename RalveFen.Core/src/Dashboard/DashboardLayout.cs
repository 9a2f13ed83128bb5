/*
 * Holds a dashboard layout and turns it into a compact Base64Url string of its web-style JSON;
 * ValidPositions checks proposed widget positions against a column count and the allowed ids.
 */
using System.Buffers.Text;
using System.Text.Json;

namespace RalveFen.Core.Dashboard;

public sealed record DashboardLayout
{
    public const string CookieName = "RalveFen.Links";
    private const int MaximumEncodedLength = 3600;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public Dictionary<string, WidgetPosition[]> Layouts { get; init; } = [];
    public string[] Hidden { get; init; } = [];
    public string[] Manual { get; init; } = [];
    public bool Right { get; init; } = true;
    public bool FullHeight { get; init; }

    public string? Encode()
    {
        var encoded = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(this, Json));
        // Returns null instead of any string longer than 3600 characters.
        return encoded.Length > MaximumEncodedLength ? null : encoded;
    }

    public static bool ValidPositions(WidgetPosition[]? positions, int columns, string[] gridIds)
    {
        if (positions is null || positions.Length > gridIds.Length)
        {
            return false;
        }

        // X must leave room for the width, so with 12 columns a widget of width 4 may start at X 0
        // to 8.
        if (!positions.All(p => p is not null && gridIds.Contains(p.Id) && p.W is >= 1 && p.W <= columns && p.X is >= 0 && p.X <= columns - p.W && p.Y is >= 0 and <= 800 && p.H is >= 1 and <= 64))
        {
            return false;
        }

        // Duplicate ids fail here.
        return positions.Select(p => p.Id).Distinct().Count() == positions.Length;
    }
}
