/*
 * Maps ship names to URL slugs and recognizes catalog paths, accepting both the current prefix and
 * a bare legacy root. Detail and Canonical both build on ModelName, differing only in whether
 * Address applies its single id-based exception.
 */
using System.Globalization;
using System.Text;

namespace RalveFen.Core.Catalog;

public static class CatalogPaths
{
    public const string StarCitizen = "/star-citizen/statki";
    public const string Legacy = "/statki";
    public const string StarCitizenGameId = "sc";

    /// <summary>
    /// Case-insensitive; the legacy root matches only by itself, while any path below the current
    /// prefix counts.
    /// </summary>
    public static bool IsCatalogPath(string path) =>
        path.TrimEnd('/').Equals(StarCitizen, StringComparison.OrdinalIgnoreCase) ||
        path.StartsWith($"{StarCitizen}/", StringComparison.OrdinalIgnoreCase) ||
        path.TrimEnd('/').Equals(Legacy, StringComparison.OrdinalIgnoreCase);

    public static string? AddressFromPath(string path)
    {
        // Trailing slashes are trimmed, so the bare prefix or "/star-citizen/statki//" yields null
        // instead of an empty address.
        if (!path.StartsWith($"{StarCitizen}/", StringComparison.OrdinalIgnoreCase)) return null;
        var value = path[(StarCitizen.Length + 1)..].TrimEnd('/');
        return value is { Length: > 0 } ? value : null;
    }

    public static string Detail(Ship ship) => Detail(ship.Id, ship.Name);
    public static string Detail(int id, string name) => $"{StarCitizen}/{Address(id, name)}";

    public static string Address(int id, string name)
    {
        var modelName = ModelName(name);
        return id == 291 && modelName == "sabre-raven-ex" ? "aegis-sabre-raven-ex" : modelName;
    }

    public static string Canonical(Ship ship) => CanonicalName(ship.Name);
    public static string CanonicalName(string name) => $"{StarCitizen}/{ModelName(name)}";

    /// <summary>
    /// Lowercases, strips accents by decomposing and dropping combining marks, and turns each run
    /// of other characters into one hyphen, with none leading or trailing; "Sabre Raven EX!"
    /// becomes "sabre-raven-ex".
    /// </summary>
    private static string ModelName(string name)
    {
        var builder = new StringBuilder(name.Length);
        var separator = false;
        foreach (var c in name.Normalize(NormalizationForm.FormD).ToLowerInvariant())
        {
            if (char.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            if (c is >= 'a' and <= 'z' or >= '0' and <= '9')
            {
                if (separator) builder.Append('-');
                builder.Append(c);
                separator = false;
            }
            else
            {
                separator = builder.Length > 0;
            }
        }
        return builder.ToString();
    }
}
