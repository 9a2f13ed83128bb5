/*
 * Recognizes hub topic and blog-entry URLs over http or https and reduces each to a
 * ReadingForumSource holding the numeric id and whether it is a topic. TryGetSource does the
 * parsing, and TryGetId keeps only blog results. OriginalUrl reuses the same check to rebuild an
 * https link, or falls back to a blog URL built from a published id.
 */
using System.Globalization;

namespace RalveFen.Core.Reading;

/// <summary>Maps public hub topic/blog HTTP(S) URLs to canonical source identities.</summary>
public static class ForumEntryLink
{
    /// <summary>Canonical https URL for a stored topic/blog reference, when one is known.</summary>
    public static string? OriginalUrl(string? sourceUrl, int? publishedEntryId = null)
    {
        if (TryGetSource(sourceUrl, out _) && Uri.TryCreate(sourceUrl, UriKind.Absolute, out var uri))
            return new UriBuilder(uri) { Scheme = Uri.UriSchemeHttps, Port = -1 }.Uri.AbsoluteUri;
        return publishedEntryId is > 0
            ? "https://www.readingboard.example/index.php?app=blog&module=blogs&controller=entry&id="
              + publishedEntryId.Value.ToString(CultureInfo.InvariantCulture)
            : null;
    }

    /// <summary>Published blog IDs. Topic URLs resolve to false.</summary>
    public static bool TryGetId(string? value, out int id)
    {
        var ok = TryGetSource(value, out var source) && !source.IsTopic;
        id = ok ? source.Id : 0;
        return ok;
    }
    public static bool TryGetSource(string? value, out ReadingForumSource source)
    {
        source = default;
        if (!Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("https" or "http") || !uri.IsDefaultPort || uri.UserInfo.Length != 0 ||
            uri.Host is not ("www.readingboard.example" or "readingboard.example")) return false;
        var path = uri.AbsolutePath;
        // For index.php links the first query parameter stands in for the path, so
        // "?/blogs/entry/7-x" is read as "/blogs/entry/7-x".
        if (path == "/index.php") path = uri.Query.TrimStart('?').Split('&')[0];
        var topic = path.StartsWith("/topic/", StringComparison.Ordinal);
        var prefix = topic ? "/topic/" : "/blogs/entry/";
        if (!path.StartsWith(prefix, StringComparison.Ordinal)) return false;
        // "/topic/42-title/page/2" keeps the first segment, "42-title", and then the part before
        // the dash, "42".
        var id = path[prefix.Length..].Split('/')[0].Split('-')[0];
        // NumberStyles.None rejects signs and spaces, and overflow also fails.
        if (!int.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) || parsed <= 0) return false;
        source = new(parsed, topic);
        return true;
    }
}

/// <summary>One public topic/blog source identity.</summary>
public readonly record struct ReadingForumSource(int Id, bool IsTopic = false)
{ public const string Topic = "forum-topic", Blog = "blog-entry";
  public string Type => IsTopic ? Topic : Blog; }
