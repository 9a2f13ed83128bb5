/*
 * Computes which ships are currently featured as news: each entry's date opens a window of Days
 * days, and active entries are ordered by an editor-set list before the rest. The other records
 * carry those settings to and from an editing view.
 */
using System.Text.Json.Serialization;

namespace RalveFen.Core.Catalog;

public sealed record ShipNewsEntry(int ShipId, DateOnly? Released, DateOnly? Published)
{
    public DateOnly? PatchReleasedOn { get; init; }
    [JsonIgnore]
    public DateOnly? CatalogDate => Released ?? PatchReleasedOn;
}

public sealed record ShipNewsSettings(Guid Version, int Days, int TopSlots, ShipNewsEntry[] Entries)
{
    public static ShipNewsSettings Default { get; } = new(Guid.Empty, 30, 7, []);
    public const int MaxDays = 365;
    public const int MaxTopSlots = 12;
    public const int MaxEntries = 512;
    public int[] NewsOrder { get; init; } = [];
    public int[] HiddenNewsIds { get; init; } = [];
    public int[] DefaultPinIds { get; init; } = [];

    public (DateTimeOffset From, DateTimeOffset Until)? Window(ShipNewsEntry entry)
    {
        // Entries without either date have no window and so are never active; the window is
        // half-open from UTC midnight.
        if (entry.CatalogDate is not { } date) return null;
        var from = new DateTimeOffset(date.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);
        return (from, from.AddDays(Days));
    }

    public int[] ActiveNews(DateTimeOffset now)
    {
        var active = Entries.Where(entry =>
            Window(entry) is var window && window?.From <= now && now < window?.Until)
            .OrderByDescending(entry => entry.CatalogDate)
            .ThenBy(entry => entry.ShipId)
            .Select(entry => entry.ShipId)
            .ToArray();
        // Editor-ordered ids come first, then the rest newest first; e.g. active [5,3,8] with
        // NewsOrder [8,9,5] gives [8,5,3]. Both set operations also drop duplicate ids.
        return NewsOrder.Intersect(active).Concat(active.Except(NewsOrder)).ToArray();
    }
}

public sealed record ShipNewsLayoutChange(
    Guid Version,
    int Days,
    int TopSlots,
    int[] NewsOrder,
    int[] HiddenNewsIds,
    int[] DefaultPinIds);

public sealed record ShipNewsEditor(ShipNewsSettings Settings, Ship[] Ships, string Token);
