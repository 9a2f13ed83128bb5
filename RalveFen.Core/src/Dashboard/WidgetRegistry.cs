/*
 * Lists the fixed dashboard widgets with their names, default placement and minimum height, and
 * builds default positions for a given column count.
 */
namespace RalveFen.Core.Dashboard;

public sealed record WidgetDefinition(string Id, string Name, int X, int Y, int Width, int Height, int MinimumHeight, string DefaultView);

public sealed record WidgetPosition(string Id, int X, int Y, int W, int H);

public static class WidgetRegistry
{
    public static readonly IReadOnlyList<WidgetDefinition> All =
    [
        new("feature", "Najważniejsze wieści ze Star Citizen", 0, 0, 8, 32, 20, "feature"),
        new("fleet", "Moja flota", 8, 0, 4, 32, 16, "list"),
        new("tools", "Profesje", 0, 32, 12, 19, 14, "tools"),
        new("prices", "Obserwowane", 0, 51, 12, 20, 11, "cards")
    ];

    /// <summary>
    /// Single throws when the id is unknown.
    /// </summary>
    public static WidgetDefinition Get(string id) => All.Single(w => w.Id == id);

    /// <summary>
    /// One and six columns get hand-set layouts where each Y is the previous Y plus H, e.g. 0, 34,
    /// 68, 112 in one column; any other count copies the definitions' own X, Y, Width and Height.
    /// </summary>
    public static WidgetPosition[] DefaultLayout(int columns) => columns switch
    {
        1 =>
        [
            new("feature", 0, 0, 1, 34),
            new("fleet", 0, 34, 1, 34),
            new("tools", 0, 68, 1, 44),
            new("prices", 0, 112, 1, 24)
        ],
        6 =>
        [
            new("feature", 0, 0, 3, 34),
            new("fleet", 3, 0, 3, 34),
            new("tools", 0, 34, 6, 38),
            new("prices", 0, 72, 6, 24)
        ],
        _ => All.Select(w => new WidgetPosition(w.Id, w.X, w.Y, w.Width, w.Height)).ToArray()
    };
}
