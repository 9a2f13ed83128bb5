/*
 * Turns a public HTTPS topic or blog-entry link into a compact identity string such as "topic:42",
 * or returns null when the link fails any check.
 */
using System.Text.RegularExpressions;

namespace RalveFen.Core.Reading;

/// <summary>Canonical topic/blog identities from public HTTPS item links and embeds.</summary>
public static partial class ForumEmbedLink
{
    public static string? Identity(string value, bool embedded = false)
    {
        // Rejects control characters, non-default ports, user info and fragments; embed links must
        // carry exactly "?do=embed" as their query, and plain links must have no query.
        if (!(value is { Length: > 0 and <= 2048 } && !value.Any(char.IsControl) &&
            Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps &&
            uri.UserInfo.Length == 0 && uri.IsDefaultPort && uri.Fragment.Length == 0 &&
            uri.Host is "www.readingboard.example" or "readingboard.example" &&
            (embedded ? uri.Query == "?do=embed" : uri.Query.Length == 0))) return null;
        var match = ItemPath().Match(uri.AbsolutePath);
        // An id too large for int fails to parse, so the link yields null.
        return !match.Success || !int.TryParse(match.Groups[2].Value,
            System.Globalization.CultureInfo.InvariantCulture, out var id) || id <= 0 ? null :
            match.Groups[1].Value + ":" + id.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    [GeneratedRegex(@"\A/(topic|blogs/entry)/([1-9][0-9]*)(?:-[^/]*)?/?\z",
        RegexOptions.CultureInvariant)]
    private static partial Regex ItemPath();
}
