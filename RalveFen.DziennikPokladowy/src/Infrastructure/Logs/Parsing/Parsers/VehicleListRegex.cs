using System.Text.RegularExpressions;

namespace RalveFen.DziennikPokladowy.Infrastructure.Logs.Parsing.Parsers;

/// <summary>
/// Vehicle-list completion recognizer. The body must look like
/// <c>&gt; Fetching vehicle list for player NAME completed.
/// Retrieved N vehicles</c>. An optional <c>::...</c> prefix may come first.
/// <c>N</c> is captured as <c>count</c> and has up to ten digits. After
/// <c>vehicles</c> there must be a period, whitespace, or the end of the text.
/// </summary>
public static partial class VehicleListRegex
{
    [GeneratedRegex(@"\A(?:::.*)?> Fetching vehicle list for player .+? completed\. Retrieved (?<count>[0-9]{1,10}) vehicles(?:\.|\s|\z)", RegexOptions.CultureInvariant)]
    public static partial Regex FetchVehicleListRegex();
}
