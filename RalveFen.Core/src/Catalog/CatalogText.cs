/*
 * Text helpers for search keys and Polish-formatted numbers and dates.
 */
using System.Globalization;
using System.Text;

namespace RalveFen.Core.Catalog;

public static class CatalogText
{
    public static readonly CultureInfo Polish = CultureInfo.GetCultureInfo("pl-PL");

    /// <summary>
    /// Unlike slugs, every non-alphanumeric character is dropped outright, so "Raven EX" becomes
    /// "ravenex"; null gives an empty string.
    /// </summary>
    public static string Normalize(string value) =>
        new((value ?? "").Normalize(NormalizationForm.FormD)
            .ToLowerInvariant()
            .Where(c => c is >= 'a' and <= 'z' or >= '0' and <= '9')
            .ToArray());

    public static string Number(decimal n) => n.ToString("N0", Polish);

    public static string Date(long timestamp)
    {
        // Zero or negative timestamps get placeholder text; others are shown in UTC.
        if (timestamp <= 0) return "Nieustalona data";
        return DateTimeOffset.FromUnixTimeSeconds(timestamp)
            .ToString("d MMM yyyy", Polish);
    }
}
