/*
 * Defines the accepted sort keys with their labels, and a reading-list query that is normalized
 * and round-tripped through a URL. FromUrl reads the query string, accepting either "strona" or
 * "page" for the page, and passes the result through Normalize. Normalize clamps the page, trims
 * and caps free text, and maps unknown values to empty strings or the marker "invalid". Url writes
 * the fields back under the same parameter names that FromUrl reads.
 */
namespace RalveFen.Core.Reading;

public static class ReadingSort
{
    public static IReadOnlyList<(string Value, string Label)> Options { get; } =
    [
        ("manual", "Kolejność redakcji"),
        ("newest", "Od najnowszych"),
        ("oldest", "Od najstarszych"),
        ("updated", "Ostatnio aktualizowane"),
        ("comments", "Najwięcej komentarzy"),
        ("title", "Tytuły A–Z"),
        ("title-desc", "Tytuły Z–A")
    ];

    /// <summary>
    /// Compares with ordinal equality, so null or a different letter case is never valid.
    /// </summary>
    public static bool IsValid(string? value) => Options.Any(x => x.Value == value);

    /// <summary>
    /// For an unknown key, FirstOrDefault returns a default tuple whose Label is null, so the
    /// "newest" label is used.
    /// </summary>
    public static string Label(string? value) =>
        Options.FirstOrDefault(x => x.Value == value).Label ?? Options.Single(x => x.Value == "newest").Label;
}

public sealed record ReadingQuery(
    int Page = 1,
    string Category = "",
    string Sort = "",
    string Search = "",
    string Source = "",
    string Author = "",
    string Game = "",
    string Tag = "")
{
    /// <summary>
    /// Any unknown or null value becomes "newest".
    /// </summary>
    public static string NormalizeSort(string? value) => ReadingSort.IsValid(value) ? value! : "newest";

    public ReadingQuery Normalize()
    {
        // For example, 0 becomes 1 and 50000 becomes 10000.
        var page = Math.Clamp(Page, 1, 10_000);
        // A parsed Guid is rewritten in its standard hyphenated lower-case form; other non-empty
        // text except "none" becomes "invalid".
        var category = Category == "none"
            ? "none"
            : Guid.TryParse(Category, out var categoryId)
                ? categoryId.ToString()
                : string.IsNullOrEmpty(Category)
                    ? ""
                    : "invalid";
        // An empty Sort stays empty rather than becoming "newest", so a missing sort stays
        // distinguishable.
        var sort = string.IsNullOrEmpty(Sort) ? "" : NormalizeSort(Sort);
        var search = (Search ?? "").Trim();
        // Trims first, then keeps at most 160 characters.
        search = search[..Math.Min(search.Length, 160)];
        var source = Source is "forum" or "ralvefen" ? Source : "";
        var author = (Author ?? "").Trim();
        author = author[..Math.Min(author.Length, 256)];
        // The game is kept only if ReadingTopics.ValidGame accepts it; otherwise it becomes
        // "invalid".
        var game = ReadingTopics.ValidGame(Game ?? "") ? Game ?? "" : "invalid";
        var tag = ReadingTopics.Tag(Tag ?? "");
        return new(
            page,
            category,
            sort,
            search,
            source,
            author,
            game,
            tag);
    }

    /// <summary>
    /// Search, author, game and tag are escaped; the page defaults to this query's Page.
    /// </summary>
    public string Url(int? page = null) =>
        $"/czytelnia?strona={page ?? Page}&kategoria={Category}&sort={Sort}&szukaj={Uri.EscapeDataString(Search)}&zrodlo={Source}&autor={Uri.EscapeDataString(Author)}&gra={Uri.EscapeDataString(Game)}&tag={Uri.EscapeDataString(Tag)}";

    public static ReadingQuery FromUrl(string location)
    {
        // Resolves a relative location against a fixed absolute base so that Uri.Query can be
        // read; an absolute location keeps its own host.
        var uri = new Uri(new Uri("https://ralvefen.invalid/"), location);
        // Splits each pair at the first '=' only; for duplicate keys the first value wins, '+'
        // becomes a space before unescaping, and a key without '=' maps to "".
        var values = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Split('=', 2))
            .GroupBy(x => Uri.UnescapeDataString(x[0]))
            .ToDictionary(x => x.Key, x => Uri.UnescapeDataString(x.First().ElementAtOrDefault(1)?.Replace('+', ' ') ?? ""));
        return new ReadingQuery(
            int.TryParse(values.GetValueOrDefault("strona") ?? values.GetValueOrDefault("page"), out var page) ? page : 1,
            values.GetValueOrDefault("kategoria") ?? "",
            values.GetValueOrDefault("sort") ?? "",
            values.GetValueOrDefault("szukaj") ?? "",
            values.GetValueOrDefault("zrodlo") ?? "",
            values.GetValueOrDefault("autor") ?? "",
            values.GetValueOrDefault("gra") ?? "",
            values.GetValueOrDefault("tag") ?? "").Normalize();
    }
}
