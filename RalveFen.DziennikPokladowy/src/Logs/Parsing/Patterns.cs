using System.Text.RegularExpressions;

namespace RalveFen.DziennikPokladowy.Logs.Parsing;

/// <summary>
/// Compiled, source-generated regexes for hot-path log parsing.
/// </summary>
public static partial class Patterns
{
    /// <summary>"Splitting {N} of {M} ... - Leaving {K}".</summary>
    [GeneratedRegex(@"\bSplitting (?<split>[0-9]{1,10}) of [^\r\n]*? - Leaving (?<remaining>[0-9]{1,10})(?=\s|$)", RegexOptions.CultureInvariant | RegexOptions.Compiled)]
    public static partial Regex Splitting();

    /// <summary>"... - Processed bindings into transfer request - Entities: {E}, Location:".</summary>
    [GeneratedRegex(@" - Processed bindings into transfer request - Entities: (?<entities>[0-9]{1,10}), Location: ", RegexOptions.CultureInvariant | RegexOptions.Compiled)]
    public static partial Regex ProcessedBindingsIntoTransferRequest();

    /// <summary>Plotter point-selected line.</summary>
    [GeneratedRegex(@"(?:\A|[\s|])Player has selected point [^\s]{1,128} as their destination(?=\s|\.|\z)", RegexOptions.CultureInvariant | RegexOptions.Compiled)]
    public static partial Regex PlotterPointSelected();

    /// <summary>Plotter fuel-calculation-to-destination line.</summary>
    [GeneratedRegex(@"(?:\A|[\s|])Player has requested fuel calculation to destination [^\s]{1,128}(?=\s|\z)", RegexOptions.CultureInvariant | RegexOptions.Compiled)]
    public static partial Regex PlotterFuelCalcToDestination();

    /// <summary>"urn:... requestId: &lt;numeric&gt;" — the urn body can legitimately contain hyphens (UUIDs) so it's [^\s]+ not [a-z-]+.</summary>
    [GeneratedRegex(@"\Aurn:[^\s]+ requestId\s*:\s*[0-9]{1,20}(?=\s|\z)", RegexOptions.CultureInvariant | RegexOptions.Compiled)]
    public static partial Regex UrnRequestId();

    /// <summary>"> Received N player insured entitlements [results] for player X."</summary>
    [GeneratedRegex(@"\A(?:::.*)?> Received (?<count>[0-9]{1,10}) player insured entitlements(?: results)? for player [0-9]{1,20}(?=\s|\.|\z)", RegexOptions.CultureInvariant | RegexOptions.Compiled)]
    public static partial Regex PlayerInsuredItemsReceived();
}
