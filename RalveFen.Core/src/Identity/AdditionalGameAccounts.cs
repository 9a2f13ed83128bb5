/*
 * Reads and writes a newline-separated list of game account handles, each with an optional code
 * after a '|'. TryParse trims each row, checks both parts with Token, rejects case-insensitive
 * duplicate handles, and allows at most 32 rows in at most 16 KiB. Format joins entries as "handle
 * | code" and parses its own output, so anything it returns can be read back by TryParse.
 */
namespace RalveFen.Core.Identity;

public static class AdditionalGameAccounts
{
    public const int FieldId = 6;
    public const int MaximumRows = 32;
    public const int MaximumLength = 16 * 1024;

    public sealed record Entry(string Handle, string Code);

    public static bool TryParse(string? value, out IReadOnlyList<Entry> entries)
    {
        var result = new List<Entry>();
        // The out list is the same list that rows are added to, so when parsing fails it still
        // holds the rows accepted before the bad one.
        entries = result;
        // A null or empty value counts as a valid, empty list.
        if (string.IsNullOrEmpty(value)) return true;
        if (value.Length > MaximumLength) return false;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in value.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var parts = raw.Split('|');
            if (parts.Length > 2) return false;
            var handle = parts[0].Trim(' ', '\t');
            var code = parts.Length == 2 ? parts[1].Trim(' ', '\t') : "";
            // The count is checked before adding, so 32 valid rows pass and a 33rd fails. "Abc"
            // then "abc" fails as a duplicate.
            if (!Token(handle) || code.Length > 0 && !Token(code) || !seen.Add(handle) || result.Count == MaximumRows) return false;
            result.Add(new(handle, code));
        }
        return true;
    }

    public static string Format(IEnumerable<Entry> entries)
    {
        var value = string.Join("\n", entries.Select(x => x.Code.Length == 0 ? x.Handle : x.Handle + " | " + x.Code));
        // Throws InvalidDataException if any entry would not parse, such as an empty handle or a
        // code with spaces.
        if (!TryParse(value, out _)) throw new InvalidDataException("Niepoprawna lista kont Star Citizen.");
        return value;
    }

    /// <summary>
    /// Accepts 1 to 256 characters, each an ASCII letter, digit, '-' or '_'.
    /// </summary>
    private static bool Token(string value) => value.Length is >= 1 and <= 256
        && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
}
