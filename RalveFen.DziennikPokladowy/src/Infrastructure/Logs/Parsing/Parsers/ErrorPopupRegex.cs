using System.Text.RegularExpressions;

namespace RalveFen.DziennikPokladowy.Infrastructure.Logs.Parsing.Parsers;

/// <summary>
/// Regex that matches the start of the harness-error preamble:
/// <code>
/// errorCode={code} ...
/// </code>
/// The match is anchored on the leading <c>errorCode=</c> marker. It captures
/// up to five digits as <c>code</c>. These must be followed by whitespace or
/// the end of the text.
/// </summary>
public static partial class ErrorPopupRegex
{
    [GeneratedRegex(@"\AerrorCode=(?<code>[0-9]{1,5})(?:\s|\z)", RegexOptions.CultureInvariant)]
    public static partial Regex ErrorCodeRegex();
}
