using System.Text.RegularExpressions;

namespace RalveFen.DziennikPokladowy.Infrastructure.Logs.Parsing.Parsers;

/// <summary>
/// Owns the regex for the <c>address[...] port[...] shard[...]</c> preamble.
/// The match must start at the beginning of the text. After the closing
/// bracket it needs either one whitespace character or the end of the text.
/// </summary>
public static partial class JoinPuRegex
{
    [GeneratedRegex(@"\Aaddress\[[^\]\r\n]+\] port\[[0-9]+\] shard\[[^\]\r\n]+\](?:\s|\z)", RegexOptions.CultureInvariant)]
    public static partial Regex ServerAddressRegex();
}
