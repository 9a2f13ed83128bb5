using RalveFen.Core.Reading;

namespace RalveFen.Core.Tests;

public class ReadingTests
{
    [Fact]
    public void Query_from_url_normalizes_and_round_trips()
    {
        // Both "+" and "%20" decode to spaces. The tag is lower-cased and its double space
        // collapsed. An unknown zrodlo is dropped. The repeated strona (0, then 5) ends as page 1.
        var query = ReadingQuery.FromUrl(
            "/czytelnia?strona=0&kategoria=ABC&sort=bogus&szukaj=a+b%20c&zrodlo=x&gra=sc&tag=Deep%20%20Space&strona=5");

        Assert.Equal(new ReadingQuery(1, "invalid", "newest", "a b c", "", "", "sc", "deep space"), query);
        // Url() must produce a string that parses back to the same normalized query.
        Assert.Equal(query, ReadingQuery.FromUrl(query.Url()));
        // "none" is a valid category. An empty sort stays empty instead of falling back to
        // "newest" as an unknown sort does.
        Assert.Equal("none", ReadingQuery.FromUrl("?kategoria=none&sort=").Category);
        Assert.Equal("", ReadingQuery.FromUrl("?sort=").Sort);
        // The game value is case-sensitive: "SC" is refused while "sc" is accepted.
        Assert.Equal("invalid", ReadingQuery.FromUrl("?gra=SC").Game);
        // GUID categories are stored in lower case.
        Assert.Equal("8a3e8f0c-1b2d-4e5f-9a0b-1c2d3e4f5a6b",
            ReadingQuery.FromUrl("?kategoria=8A3E8F0C-1B2D-4E5F-9A0B-1C2D3E4F5A6B").Category);
    }

    /// <summary>
    /// Accepted forms include http, a www host, surrounding whitespace and the index.php?/ form.
    /// Topic links are sources, but TryGetId succeeds only for blog entries.
    /// </summary>
    [Theory]
    [InlineData("http://readingboard.example/topic/42-title/page/2", 42, true)]
    [InlineData(" https://www.readingboard.example/index.php?/blogs/entry/7-x/&y ", 7, false)]
    public void Entry_links_give_source_identities(string url, int id, bool topic)
    {
        Assert.True(ForumEntryLink.TryGetSource(url, out var source));
        Assert.Equal(new ReadingForumSource(id, topic), source);
        Assert.Equal(!topic, ForumEntryLink.TryGetId(url, out _));
    }

    /// <summary>
    /// Refused: another host, an explicit port, user info, id 0, and a path that is neither a topic
    /// nor a blog entry.
    /// </summary>
    [Theory]
    [InlineData("https://evil.example/topic/1-x")]
    [InlineData("https://readingboard.example:8443/topic/1-x")]
    [InlineData("https://user@readingboard.example/topic/1-x")]
    [InlineData("https://readingboard.example/topic/0-x")]
    [InlineData("https://readingboard.example/profile/1-x")]
    public void Entry_links_refuse_other_addresses(string url) => Assert.False(ForumEntryLink.TryGetSource(url, out _));

    [Fact]
    public void Original_and_embed_links_are_canonical()
    {
        // OriginalUrl upgrades to https. Given an id, it ignores the URL and builds the blog entry
        // link.
        Assert.Equal("https://readingboard.example/topic/42-x", ForumEntryLink.OriginalUrl("http://readingboard.example/topic/42-x"));
        Assert.Equal("https://www.readingboard.example/index.php?app=blog&module=blogs&controller=entry&id=5",
            ForumEntryLink.OriginalUrl("https://elsewhere.example/", 5));
        // An identity is the kind plus the numeric id. A ?do=embed link counts only with embedded:
        // true, and a plain http link gives none.
        Assert.Equal("topic:42", ForumEmbedLink.Identity("https://readingboard.example/topic/42-title/"));
        Assert.Equal("blogs/entry:7", ForumEmbedLink.Identity("https://readingboard.example/blogs/entry/7?do=embed", embedded: true));
        Assert.Null(ForumEmbedLink.Identity("https://readingboard.example/topic/42?do=embed"));
        Assert.Null(ForumEmbedLink.Identity("http://readingboard.example/topic/42"));
    }

    /// <summary>
    /// Warsaw wall time: +2 in summer, +1 in winter. On the spring change day, 03:00 is already
    /// summer time.
    /// </summary>
    [Theory]
    [InlineData("2024-07-01T12:00", "2024-07-01T10:00:00+00:00")]
    [InlineData("2024-01-15T12:00", "2024-01-15T11:00:00+00:00")]
    [InlineData("2024-03-31T03:00", "2024-03-31T01:00:00+00:00")]
    public void Publication_time_is_warsaw_wall_time(string input, string utc)
    {
        var at = ReadingPublicationTime.Parse(input);

        Assert.Equal(DateTimeOffset.Parse(utc), at);
        Assert.Equal(input, ReadingPublicationTime.Input(at));
    }

    /// <summary>
    /// The first value falls in the skipped spring hour and the second in the repeated autumn hour,
    /// so both are ambiguous. A space instead of "T" is malformed.
    /// </summary>
    [Theory]
    [InlineData("2024-03-31T02:30")]
    [InlineData("2024-10-27T02:30")]
    [InlineData("2024-07-01 12:00")]
    public void Publication_time_refuses_skipped_repeated_and_malformed_times(string input) =>
        Assert.Throws<InvalidOperationException>(() => ReadingPublicationTime.Parse(input));

    [Fact]
    public void Publication_label_shows_polish_time() =>
        Assert.Equal("01.07.2024, 12:00 (czas polski)",
            ReadingPublicationTime.Label(new DateTimeOffset(2024, 7, 1, 10, 0, 0, TimeSpan.Zero)));

    [Fact]
    public void Presentation_breaks_titles_validates_and_round_trips()
    {
        var presentation = new ReadingPresentation(Zoom: 150, TitleBreakAfter: "Opinia");

        // The break replaces the space after the prefix. "OpiniaX" has no space after "Opinia", so
        // nothing breaks.
        Assert.Equal("Opinia\nNowy rząd", presentation.FormatTitle("Opinia Nowy rząd"));
        Assert.Equal("OpiniaX rząd", presentation.FormatTitle("OpiniaX rząd"));
        Assert.Equal(presentation, ReadingPresentation.FromJson(presentation.ToJson()));
        Assert.True(presentation.IsValid);
        // Zoom 34 and Style 3 are both out of range.
        Assert.False((presentation with { Zoom = 34 }).IsValid);
        Assert.False((presentation with { Style = 3 }).IsValid);
    }
}
