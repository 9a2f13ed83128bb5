using RalveFen.Core.Dashboard;
using RalveFen.Core.Imaging;

namespace RalveFen.Core.Tests;

public class ImagingDashboardTests
{
    /// <summary>
    /// Widths never exceed the source. A 1,000 px article gets 480 and 960 and then its own width,
    /// never 1,440. With largestOnly a 100 px avatar yields just 100.
    /// </summary>
    [Theory]
    [InlineData("Article", 1_000, false, new[] { 480, 960, 1_000 })]
    [InlineData("Article", 5_000, false, new[] { 480, 960, 1_440, 1_920 })]
    [InlineData("Avatar", 600, false, new[] { 64, 128, 256, 512 })]
    [InlineData("Avatar", 100, true, new[] { 100 })]
    public void Recipe_widths_stay_within_the_source(string kind, int width, bool largestOnly, int[] expected) =>
        Assert.Equal(expected, ImageRecipe.Widths(kind, width, largestOnly));

    [Fact]
    public void Recipe_refuses_unknown_kinds_and_sizes_limits_by_kind()
    {
        // An unknown kind and a zero width both throw rather than returning an empty list.
        Assert.Throws<ImageProcessingException>(() => ImageRecipe.Widths("Banner", 100));
        Assert.Throws<ImageProcessingException>(() => ImageRecipe.Widths("Avatar", 0));
        // Articles have their own source byte limit; every other kind uses the general one.
        Assert.Equal(ImageRecipe.MaximumArticleSourceBytes, ImageRecipe.SourceLimit("Article"));
        Assert.Equal(ImageRecipe.MaximumSourceBytes, ImageRecipe.SourceLimit("Avatar"));
    }

    [Fact]
    public void Transform_only_shrinks_keeps_small_sources_and_names_its_recipe()
    {
        var transform = ImageTransform.DefaultDisplay;

        // Fit keeps the aspect ratio inside the 1920x1920 box: 4000x3000 becomes 1920x1440.
        // Smaller sources are never enlarged.
        Assert.Equal((1920, 1440), transform.Fit(4000, 3000));
        Assert.Equal((100, 50), transform.Fit(100, 50));
        // A source up to 256 KiB that already fits the box is kept as is. One byte more forces
        // encoding, even for a 100x100 image.
        Assert.True(transform.KeepBeforeEncoding(256 * 1024, 1920, 1920));
        Assert.False(transform.KeepBeforeEncoding(256 * 1024 + 1, 100, 100));
        // The recipe string spells out every setting, so changing any setting changes the recipe
        // name.
        Assert.Equal("ralvefen-transform-v1-auto-1920x1920-skip256-webp84m4-avif60s6-444-poster",
            (transform with { Poster = true }).Recipe);
        // DefaultFull does not accept the poster option.
        Assert.Throws<ImageProcessingException>(() => (ImageTransform.DefaultFull with { Poster = true }).Validate());
    }

    [Fact]
    public void Default_dashboard_layouts_are_valid_and_encode()
    {
        var layout = new HomeDashboardLayout
        {
            Geometry = new() { Layouts = new() { ["1"] = WidgetRegistry.DefaultLayout(1), ["6"] = WidgetRegistry.DefaultLayout(6),
                ["12"] = WidgetRegistry.DefaultLayout(12) }, Hidden = ["prices"] }
        };

        Assert.True(layout.Valid());
        Assert.NotNull(layout.Geometry.Encode());
        // In the 12-column default, the prices widget sits below the others at row 51.
        Assert.Equal(51, WidgetRegistry.DefaultLayout(12).Single(p => p.Id == "prices").Y);
    }

    /// <summary>
    /// Refused cases, in order: a duplicate widget id, a duplicate hidden id, an unknown hidden id,
    /// a column count of 5, a widget overflowing 6 columns (4 + 3 = 7), and an unknown prices view.
    /// </summary>
    public static TheoryData<string, WidgetPosition[], string[], string> Refused => new()
    {
        { "12", [new("fleet", 0, 0, 4, 10), new("fleet", 4, 0, 4, 10)], [], "cards" },
        { "12", [], ["tools", "tools"], "cards" },
        { "12", [], ["radar"], "cards" },
        { "5", [], [], "cards" },
        { "6", [new("fleet", 4, 0, 3, 10)], [], "cards" },
        { "12", [], [], "auto" },
    };

    [Theory, MemberData(nameof(Refused))]
    public void Dashboard_layout_is_refused(string columns, WidgetPosition[] positions, string[] hidden, string pricesView) =>
        Assert.False(new HomeDashboardLayout
        {
            Geometry = new() { Layouts = new() { [columns] = positions }, Hidden = hidden },
            PricesView = pricesView
        }.Valid());
}
