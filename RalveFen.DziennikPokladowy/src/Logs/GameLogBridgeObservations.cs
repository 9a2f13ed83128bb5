/*
 * Classifies one game log line as at most one activity event. It returns a JournalLogObserved
 * stamped with the caller's time, or null when nothing is recognised. Read tests ordinal prefixes
 * in a fixed order and, for most of them, checks the rest of the line with a source-generated
 * regex. The ship-list branches pass the rest to ReadCount to extract a count, and the popup and
 * quit branches parse a ushort code inline. Only lines that match none of the tagged prefixes go
 * through TrimEngineSeverity before the quit and crash checks.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using RalveFen.Core.GameRecording;

namespace RalveFen.DziennikPokladowy.Logs;

internal static partial class GameLogBridgeObservations
{
    /// <summary>
    /// These prefixes start with a space and a [Notice] tag and are compared against the untrimmed
    /// message. The Quit and Crash markers carry no tag because they are compared only after
    /// TrimEngineSeverity.
    /// </summary>
    private const string QuantumTarget = " [Notice] <Player Selected Quantum Target - Local> ";
    private const string QuantumFuel = " [Notice] <Player Requested Fuel to Quantum Target - Local> ";
    private const string InsuranceRequest =
        " [Notice] <CWallet::ProcessClaimToNextStep> New Insurance Claim Request - entitlementURN: ";
    /// <summary>
    /// The ship-list prefixes stop before the closing '&gt;', so their patterns begin with an
    /// optional '::...' tail that absorbs any method suffix.
    /// </summary>
    private const string InsuredShips =
        " [Notice] <CEntityComponentShipListProvider::FetchShipData";
    private const string OwnedShips =
        " [Notice] <CEntityComponentShipListProvider::FetchOwnedShipsData";
    private const string Join = " [Notice] <Join PU> ";
    private const string ErrorPopup = " [Notice] <Error Popup Opened> ";
    private const string Spawned = " [CSessionManager::OnClientSpawned] Spawned!";
    private const string Quit = "<SystemQuit> CSystem::Quit invoked with - cause=";
    private const string Crash = "Cloud Imperium Games public crash handler taking over...";

    internal static GameEvent? Read(ReadOnlySpan<char> message, DateTimeOffset observedAt)
    {
        // TrimEnd lets a trailing newline or space still match. Any other extra text means the
        // line is not the spawn marker.
        if (message.TrimEnd().SequenceEqual(Spawned.AsSpan()))
            return new JournalLogObserved(observedAt, GameLogActivityKind.PlayerSpawned);
        // If the prefix matches but the regex does not, control falls through to the later checks
        // instead of returning null.
        if (
            message.StartsWith(QuantumTarget.AsSpan(), StringComparison.Ordinal)
            && QuantumTargetPattern().IsMatch(message[QuantumTarget.Length..])
        )
            return new JournalLogObserved(
                observedAt,
                GameLogActivityKind.QuantumTargetSelected
            );
        if (
            message.StartsWith(QuantumFuel.AsSpan(), StringComparison.Ordinal)
            && QuantumFuelPattern().IsMatch(message[QuantumFuel.Length..])
        )
            return new JournalLogObserved(
                observedAt,
                GameLogActivityKind.QuantumFuelCalculationRequested
            );
        if (
            message.StartsWith(InsuranceRequest.AsSpan(), StringComparison.Ordinal)
            && InsuranceRequestPattern().IsMatch(message[InsuranceRequest.Length..])
        )
            return new JournalLogObserved(
                observedAt,
                GameLogActivityKind.InsuranceClaimRequested
            );
        // Unlike the checks above, a matching ship-list prefix always returns here. A malformed
        // line yields null without reaching the later checks.
        if (message.StartsWith(InsuredShips.AsSpan(), StringComparison.Ordinal))
            return ReadCount(
                message[InsuredShips.Length..],
                InsuredShipsPattern(),
                observedAt,
                GameLogActivityKind.InsuredShipListFetched
            );
        if (message.StartsWith(OwnedShips.AsSpan(), StringComparison.Ordinal))
            return ReadCount(
                message[OwnedShips.Length..],
                OwnedShipsPattern(),
                observedAt,
                GameLogActivityKind.OwnedShipListLoaded
            );
        if (
            message.StartsWith(Join.AsSpan(), StringComparison.Ordinal)
            && JoinPattern().IsMatch(message[Join.Length..])
        )
            return new JournalLogObserved(
                observedAt,
                GameLogActivityKind.PersistentUniverseConnectionRequested
            );
        if (message.StartsWith(ErrorPopup.AsSpan(), StringComparison.Ordinal))
        {
            // A failed match leaves the group empty, so TryParse fails and the result is null.
            // Five digits are allowed but must fit a ushort and be above zero, so
            // 'errorCode=70000' and 'errorCode=0' both give null.
            var match = PopupPattern().Match(message[ErrorPopup.Length..].ToString());
            return ushort.TryParse(
                match.Groups["code"].ValueSpan,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var value
            )
                && value is > 0
                ? new JournalLogObserved(
                    observedAt,
                    GameLogActivityKind.GameErrorPopupOpened,
                    value
                )
                : null;
        }
        // Reached only when no tagged prefix above matched.
        var body = TrimEngineSeverity(message);
        if (body.StartsWith(Quit.AsSpan(), StringComparison.Ordinal))
        {
            var start = body[Quit.Length..];
            // The cause is the text between 'cause=' and ', reason='. comma > 0 demands at least
            // one character, so 'cause=7, reason=x' gives '7' and code 7. Non-digits, or values
            // above 65535, give null.
            var comma = start.IndexOf(", reason=", StringComparison.Ordinal);
            return comma > 0
                && ushort.TryParse(
                    start[..comma],
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out var code
                )
                ? new JournalLogObserved(
                    observedAt,
                    GameLogActivityKind.ClientQuitRequested,
                    code
                )
                : null;
        }
        // The crash marker must equal the whole trimmed body.
        return body.SequenceEqual(Crash.AsSpan())
            ? new JournalLogObserved(
                observedAt,
                GameLogActivityKind.ClientCrashHandlerStarted
            )
            : null;
    }

    /// <summary>
    /// Extracts the 'count' group as an int. A failed match leaves the group empty and returns
    /// null. The pattern allows ten digits, so 9999999999 overflows int and also gives null, while
    /// zero is accepted.
    /// </summary>
    private static JournalLogObserved? ReadCount(
        ReadOnlySpan<char> message,
        Regex pattern,
        DateTimeOffset at,
        GameLogActivityKind activity
    )
    {
        var match = pattern.Match(message.ToString());
        return int.TryParse(
            match.Groups["count"].ValueSpan,
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out var count
        )
            ? new JournalLogObserved(at, activity, count)
            : null;
    }

    private static ReadOnlySpan<char> TrimEngineSeverity(ReadOnlySpan<char> message)
    {
        message = message.Trim();
        // Only these three tags, each followed by a space, are removed, cutting through the first
        // ']'. For example, '  [Error] <SystemQuit>...' becomes '<SystemQuit>...'. Lines with any
        // other tag keep it and match neither marker.
        if (
            message.StartsWith("[Notice] ".AsSpan(), StringComparison.Ordinal)
            || message.StartsWith("[Error] ".AsSpan(), StringComparison.Ordinal)
            || message.StartsWith("[Fatal] ".AsSpan(), StringComparison.Ordinal)
        )
            message = message[(message.IndexOf(']') + 1)..].TrimStart();
        return message;
    }

    /// <summary>
    /// Not anchored to the start: the phrase can appear after start, whitespace or '|'. The
    /// destination token is 1–128 non-whitespace characters.
    /// </summary>
    [GeneratedRegex(
        @"(?:\A|[\s|])Player has selected point [^\s]{1,128} as their destination(?=\s|\.|\z)",
        RegexOptions.CultureInvariant
    )]
    private static partial Regex QuantumTargetPattern();

    [GeneratedRegex(
        @"(?:\A|[\s|])Player has requested fuel calculation to destination [^\s]{1,128}(?=\s|\z)",
        RegexOptions.CultureInvariant
    )]
    private static partial Regex QuantumFuelPattern();

    /// <summary>
    /// Anchored at the start: a whitespace-free URN, then a requestId of up to 20 digits.
    /// </summary>
    [GeneratedRegex(
        @"\Aurn:[^\s]+ requestId\s*:\s*[0-9]{1,20}(?=\s|\z)",
        RegexOptions.CultureInvariant
    )]
    private static partial Regex InsuranceRequestPattern();

    [GeneratedRegex(
        @"\A(?:::.*)?> Received (?<count>[0-9]{1,10}) player insured entitlements(?: results)? for player [0-9]{1,20}(?=\s|\.|\z)",
        RegexOptions.CultureInvariant
    )]
    private static partial Regex InsuredShipsPattern();

    /// <summary>
    /// The player part is lazy, so it stops at the first ' completed. Retrieved N vehicles' that
    /// follows.
    /// </summary>
    [GeneratedRegex(
        @"\A(?:::.*)?> Fetching vehicle list for player .+? completed\. Retrieved (?<count>[0-9]{1,10}) vehicles(?:\.|\s|\z)",
        RegexOptions.CultureInvariant
    )]
    private static partial Regex OwnedShipsPattern();

    /// <summary>
    /// Address and shard must be non-empty and contain no ']' or line break. Port must be digits
    /// only.
    /// </summary>
    [GeneratedRegex(
        @"\Aaddress\[[^\]\r\n]+\] port\[[0-9]+\] shard\[[^\]\r\n]+\](?:\s|\z)",
        RegexOptions.CultureInvariant
    )]
    private static partial Regex JoinPattern();

    [GeneratedRegex(
        @"\AerrorCode=(?<code>[0-9]{1,5})(?:\s|\z)",
        RegexOptions.CultureInvariant
    )]
    private static partial Regex PopupPattern();
}
