using RalveFen.Core.Catalog;

namespace RalveFen.Core.Tests;

public class CatalogTests
{
    /// <summary>
    /// Accented letters keep their base letter, but Ł has none and is dropped, giving "odz". Spaces
    /// and punctuation collapse into one hyphen, with none at either end.
    /// </summary>
    [Theory]
    [InlineData(" Sabre  Raven-EX! ", "/star-citizen/statki/sabre-raven-ex")]
    [InlineData("Łódź Ćma 300i", "/star-citizen/statki/odz-cma-300i")]
    public void Canonical_path_is_lowercase_ascii_joined_by_single_hyphens(string name, string path) =>
        Assert.Equal(path, CatalogPaths.CanonicalName(name));

    [Fact]
    public void Detail_path_prefixes_only_ship_291()
    {
        // Only id 291 gets the aegis prefix, even though 290 has the same name. AddressFromPath
        // ignores the prefix's case and trailing slashes, and an empty address gives null.
        Assert.Equal("/star-citizen/statki/aegis-sabre-raven-ex", CatalogPaths.Detail(291, "Sabre Raven EX"));
        Assert.Equal("/star-citizen/statki/sabre-raven-ex", CatalogPaths.Detail(290, "Sabre Raven EX"));
        Assert.Equal("aegis-sabre-raven-ex", CatalogPaths.AddressFromPath("/Star-Citizen/statki/aegis-sabre-raven-ex//"));
        Assert.Null(CatalogPaths.AddressFromPath("/star-citizen/statki/"));
    }

    /// <summary>
    /// A bare "/statki/" counts but pages under it do not. The prefix must end at a segment
    /// boundary, so "statkix" fails.
    /// </summary>
    [Theory]
    [InlineData("/STAR-CITIZEN/statki/", true)]
    [InlineData("/star-citizen/statki/sabre", true)]
    [InlineData("/statki/", true)]
    [InlineData("/statki/sabre", false)]
    [InlineData("/star-citizen/statkix", false)]
    public void Catalog_path_recognition(string path, bool expected) => Assert.Equal(expected, CatalogPaths.IsCatalogPath(path));

    [Fact]
    public void Pins_drop_bad_repeated_and_excess_ids()
    {
        // Text, negatives, zero and repeats are dropped, a leading space is tolerated, and
        // first-seen order is kept.
        Assert.Equal([3, 7, 9], CatalogPins.Parse("3,abc,3,-1,7,0, 9"));
        Assert.Equal([1, 2], CatalogPins.Parse("1,1,2,3", capacity: 2));
        Assert.Empty(CatalogPins.Parse(new string('1', 1_101)));
        Assert.Empty(CatalogPins.Parse(null));
    }

    [Fact]
    public void Text_uses_polish_formats()
    {
        Assert.Equal("sabreraven", CatalogText.Normalize("Sabre Raven"));
        Assert.Equal("zow1", CatalogText.Normalize("Żółw-1"));
        Assert.Equal("1\u00a0234\u00a0567", CatalogText.Number(1_234_567));
        Assert.Equal("1 sty 2024", CatalogText.Date(1_704_067_200));
        Assert.Equal("Nieustalona data", CatalogText.Date(0));
    }

    [Fact]
    public void Ship_news_orders_active_entries_and_ends_windows_on_time()
    {
        var settings = ShipNewsSettings.Default with
        {
            Entries =
            [
                new(1, new DateOnly(2024, 1, 10), null), new(4, new DateOnly(2024, 1, 20), null),
                new(2, null, null) { PatchReleasedOn = new DateOnly(2024, 1, 20) },
                new(3, new DateOnly(2023, 11, 1), null), new(5, null, new DateOnly(2024, 1, 21)),
            ],
            NewsOrder = [3, 1]
        };
        var now = new DateTimeOffset(2024, 1, 25, 12, 0, 0, TimeSpan.Zero);

        // Entry 5 has ended and 3 is too old. NewsOrder puts 1 first and skips the inactive 3.
        Assert.Equal([1, 2, 4], settings.ActiveNews(now));
        // Thirty days on, entry 1 is gone while entries 2 and 4 remain.
        Assert.Equal([2, 4], settings.ActiveNews(new DateTimeOffset(2024, 2, 9, 0, 0, 0, TimeSpan.Zero)));
    }
}
