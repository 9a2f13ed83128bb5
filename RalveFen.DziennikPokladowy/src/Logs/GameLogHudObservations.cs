/*
 * Recognizes HUD notification lines from the game log and turns them into activity kinds, some of
 * them carrying a number. NoticeText checks the fixed notice prefix and cuts the notice text out
 * from between its quotes. Normalize then strips emphasis tags and collapses whitespace.
 * StartsWithLabel, ChannelActivity and GroupActivity match label-style notices, with GroupActivity
 * first skipping a leading player name through AfterName. ReadNumberedNotice picks one anchored
 * regex by a cheap prefix test and hands it to WithValue, which keeps the captured value only when
 * it parses and stays under a cap.
 */
using System.Text.RegularExpressions;

using RalveFen.Core.GameRecording;

namespace RalveFen.DziennikPokladowy.Logs;

internal static partial class GameLogHudObservations
{
    private const int MaximumNoticeLength = 1024;
    /// <summary>
    /// Matched ordinally at the very start of the message, leading space included; it ends with the
    /// opening quote, so what follows starts with the notice text itself.
    /// </summary>
    private const string NoticePrefix = " [Notice] <SHUDEvent_OnNotification> Added notification \"";
    /// <summary>
    /// Closing quote and tail of the current line form, which must be followed by a numeric HUD
    /// code.
    /// </summary>
    private const string CurrentSuffix = "\" [FX] on screen. HUD gives code: ";
    /// <summary>
    /// Closing quote of the older line form, where a bracketed run of digits follows instead.
    /// </summary>
    private const string EarlierSuffix = "\" [";

    /// <summary>
    /// The jurisdiction marker sits before the general journal marker because the general one is a
    /// prefix of it. Under StartsWithLabel a marker ending in a colon accepts any following
    /// character. Both "Leaving" and "Exiting Armistice Zone" map to LeftArmisticeZone.
    /// </summary>
    private static readonly (string Marker, GameLogActivityKind Activity)[] FixedNotices =
    [
        ("Contract Failed:", GameLogActivityKind.ContractFailedNotice),
        ("Contract Available:", GameLogActivityKind.ContractAvailable),
        ("Contract Shared:", GameLogActivityKind.ContractShared),
        ("Contract Withdrawn:", GameLogActivityKind.ContractWithdrawnNotice),
        ("Objective Failed:", GameLogActivityKind.ObjectiveFailedNotice),
        ("Objective Withdrawn:", GameLogActivityKind.ObjectiveWithdrawnNotice),
        ("Journal Entry Added: Jurisdiction:", GameLogActivityKind.JurisdictionNotice),
        ("Journal Entry Added:", GameLogActivityKind.GameJournalEntryAdded),
        ("Entering Armistice Zone", GameLogActivityKind.EnteredArmisticeZone),
        ("Leaving Armistice Zone", GameLogActivityKind.LeftArmisticeZone),
        ("Exiting Armistice Zone", GameLogActivityKind.LeftArmisticeZone),
        ("Entered Monitored Space", GameLogActivityKind.EnteredMonitoredSpace),
        ("Exited Monitored Space", GameLogActivityKind.LeftMonitoredSpace),
        ("Monitored Space Down", GameLogActivityKind.MonitoringDown),
        ("Monitored Space Restored", GameLogActivityKind.MonitoringRestored),
        ("Entering Private Property", GameLogActivityKind.EnteredPrivateProperty),
        ("Leaving Private Property", GameLogActivityKind.LeftPrivateProperty),
        ("Restricted Area", GameLogActivityKind.EnteredRestrictedArea),
        ("Leaving Restricted Area", GameLogActivityKind.LeftRestrictedArea),
        ("Hangar Request Completed", GameLogActivityKind.HangarReady),
        ("Low Fuel", GameLogActivityKind.LowFuel),
        ("Vehicle Impounded:", GameLogActivityKind.VehicleImpounded),
        ("Quantum Travel Calibration Started", GameLogActivityKind.PartyQuantumCalibrationStarted),
        ("Quantum Travel Calibration Complete", GameLogActivityKind.PartyQuantumCalibrationCompleted),
        ("CrimeStat Rating Increased", GameLogActivityKind.CrimeStatIncreased),
        ("Crime Committed:", GameLogActivityKind.CrimeCommitted),
        ("Transaction Complete", GameLogActivityKind.TransactionNotice),
        ("A Refinery Work Order has been Completed at", GameLogActivityKind.RefineryOrderCompleted),
        ("Received Blueprint:", GameLogActivityKind.BlueprintReceived),
        ("Item Bricking Initiated: Your", GameLogActivityKind.ItemBricking),
        ("Item Bricked: Your", GameLogActivityKind.ItemBricked),
        ("Incapacitated", GameLogActivityKind.IncapacitationNotice),
        ("Standby, Local Emergency Services", GameLogActivityKind.EmergencyServicesEnRoute),
        ("Party Launch Initiated by party leader", GameLogActivityKind.PartyLaunchStarted),
        ("Party Launch Notifications sent", GameLogActivityKind.PartyLaunchInvitesSent),
        ("Party Launch Join queue canceled by party leader", GameLogActivityKind.PartyLaunchCancelled),
        ("Party Launch Accepted", GameLogActivityKind.PartyLaunchAccepted),
        ("You have created party", GameLogActivityKind.PartyCreated),
        ("You have joined party", GameLogActivityKind.JoinedParty),
        ("You have left the party", GameLogActivityKind.LeftParty),
        ("You have been kicked from the party", GameLogActivityKind.KickedFromParty),
        ("Party Disbanded", GameLogActivityKind.PartyDisbanded),
        ("Joining Session Failed", GameLogActivityKind.JoinSessionFailed)
    ];

    private const StringComparison MatchText = StringComparison.OrdinalIgnoreCase;

    /// <summary>
    /// CultureInvariant keeps IgnoreCase matching in the generated regexes independent of the
    /// current culture.
    /// </summary>
    private const RegexOptions MatchOptions = RegexOptions.CultureInvariant | RegexOptions.IgnoreCase;

    /// <summary>
    /// Returns the notice text, or an empty span when the line is not a well-formed notice.
    /// Example: a line ending in Low Fuel" [FX] on screen. HUD gives code: 12 yields "Low Fuel".
    /// </summary>
    private static ReadOnlySpan<char> NoticeText(ReadOnlySpan<char> message)
    {
        if (!message.StartsWith(NoticePrefix.AsSpan(), StringComparison.Ordinal))
            return default;

        var content = message[NoticePrefix.Length..];

        // A HUD code is a run of one to ten digits, ending the line or followed by a space, comma or bracket.
        static bool IsHudCode(ReadOnlySpan<char> code)
        {
            var digits = 0;
            while (digits < code.Length && char.IsAsciiDigit(code[digits]))
                digits++;

            // "12" and "12 x" pass. An empty tail, eleven digits, or "12a" fail.
            return digits is > 0 and <= 10
                && (digits == code.Length || code[digits] is ' ' or ',' or '[');
        }

        // The last occurrence is used so that a quote-bracket sequence inside the notice text does
        // not end it early.
        var current = content.LastIndexOf(CurrentSuffix.AsSpan(), StringComparison.Ordinal);
        // A position of zero means empty notice text, and it falls through to the older form,
        // which rejects it too. If the current form is found but its code is bad, the result is
        // empty and the older form is not tried.
        if (current > 0)
        {
            var evidence = content[(current + CurrentSuffix.Length)..];
            return IsHudCode(evidence) ? content[..current] : default;
        }

        // Older form: text, quote, bracket, one to sixteen digits, then a closing bracket.
        // Example: 'Low Fuel" [3]' gives legacy 8, state "3]", end 1, result "Low Fuel".
        var legacy = content.LastIndexOf(EarlierSuffix.AsSpan(), StringComparison.Ordinal);
        if (legacy <= 0)
            return default;

        var state = content[(legacy + EarlierSuffix.Length)..];
        var end = state.IndexOf(']');
        // IndexOfAnyExceptInRange returns a negative index only when every character is a digit.
        // end > 0 rules out an empty "[]".
        return end is > 0 and <= 16 && state[..end].IndexOfAnyExceptInRange('0', '9') is < 0
            ? content[..legacy]
            : default;
    }

    /// <summary>
    /// Writes into the caller's buffer, which must hold at least text.Length characters; the output
    /// never grows. Tags of the form &lt;EMn&gt; and &lt;/EMn&gt; with a single digit n are
    /// dropped. Whitespace runs become one space, and leading and trailing whitespace is removed.
    /// Example: "&lt;EM4&gt;Low  Fuel&lt;/EM4&gt; " gives "Low Fuel".
    /// </summary>
    private static ReadOnlySpan<char> Normalize(ReadOnlySpan<char> text, Span<char> buffer)
    {
        var length = 0;
        for (var index = 0; index < text.Length; index++)
        {
            var symbol = text[index];
            if (symbol == '<')
            {
                var remaining = text[index..];
                // The value is the tag length: six for "</EMn>" and five for "<EMn>". Zero means
                // this '<' does not start an emphasis tag.
                var closing = remaining.StartsWith("</EM".AsSpan(), StringComparison.OrdinalIgnoreCase) ? 6
                    : remaining.StartsWith("<EM".AsSpan(), StringComparison.OrdinalIgnoreCase) ? 5 : 0;

                // The length check guards the indexing. If the character before '>' is not a
                // digit, the '<' is copied as ordinary text.
                if (closing > 0 && remaining.Length >= closing && char.IsAsciiDigit(remaining[closing - 2]) && remaining[closing - 1] == '>')
                {
                    index += closing - 1; // The loop increment steps past the closing '>'.
                    continue;
                }
            }

            if (char.IsWhiteSpace(symbol))
            {
                // Any whitespace character, tabs and newlines included, becomes a single space.
                // Nothing is written before the first visible character.
                if (length > 0 && buffer[length - 1] != ' ')
                    buffer[length++] = ' ';
            }
            else
            {
                buffer[length++] = symbol;
            }
        }

        // Removes the one space that can be left after the last word.
        return buffer[..length].TrimEnd();
    }

    /// <summary>
    /// Case-insensitive prefix test that must end on a word boundary. That means the text ends, the
    /// prefix itself ends in a colon, or the next character is a space, colon, '!', ',', '-' or
    /// '.'. Example: "Low Fuel!" matches "Low Fuel", but "Restricted Areas" does not match
    /// "Restricted Area".
    /// </summary>
    private static bool StartsWithLabel(ReadOnlySpan<char> text, string prefix)
    {
        if (!text.StartsWith(prefix.AsSpan(), StringComparison.OrdinalIgnoreCase))
            return false;

        return text.Length == prefix.Length
            || prefix[^1] == ':'
            || text[prefix.Length] is ' ' or ':' or '!' or ',' or '-' or '.';
    }

    /// <summary>
    /// Returns null when the text is neither a join nor a leave channel message, or when the
    /// channel name has no closing quote.
    /// </summary>
    private static GameLogActivityKind? ChannelActivity(ReadOnlySpan<char> text)
    {
        const string joinedPrefix = "You have joined channel '";
        const string leftPrefix = "You have left the channel '";

        if (text.StartsWith(joinedPrefix.AsSpan(), StringComparison.OrdinalIgnoreCase)
            && IsChannel(text[joinedPrefix.Length..], out var joined))
        {
            return joined ? GameLogActivityKind.JoinedShipChannel : GameLogActivityKind.JoinedChannel;
        }

        if (text.StartsWith(leftPrefix.AsSpan(), StringComparison.OrdinalIgnoreCase)
            && IsChannel(text[leftPrefix.Length..], out var left))
        {
            return left ? GameLogActivityKind.LeftShipChannel : GameLogActivityKind.LeftChannel;
        }

        return null;
    }

    private static bool IsChannel(ReadOnlySpan<char> text, out bool ship)
    {
        var close = text.LastIndexOf('\'');
        ship = close > 0
            && (text[..close].Contains("@vehicle_Name".AsSpan(), StringComparison.OrdinalIgnoreCase)
                || text[..close].Contains(" : ".AsSpan(), StringComparison.Ordinal));

        return close > 0;
    }

    /// <summary>
    /// Handles notices about other players. Most forms start with a header, then a one-word name,
    /// then a label. The order of tests matters because several headers share words.
    /// </summary>
    private static GameLogActivityKind? GroupActivity(ReadOnlySpan<char> text)
    {
        if (text.StartsWith("New Member Joined ".AsSpan(), StringComparison.OrdinalIgnoreCase))
        {
            var membership = AfterName(text["New Member Joined ".Length..]);
            // The channel form must be tested before the plain "has joined" label, because
            // StartsWithLabel also accepts "has joined channel" (a space follows). A non-crew
            // channel join returns null and never becomes PartyMemberJoinedNotice.
            if (membership.StartsWith("has joined channel '".AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                const string channel = "has joined channel '";
                return IsChannel(membership[channel.Length..], out var crew) && crew
                    ? GameLogActivityKind.PartyMemberBoardedNotice
                    : null;
            }

            return StartsWithLabel(membership, "has joined") ? GameLogActivityKind.PartyMemberJoinedNotice : null;
        }

        if (text.StartsWith("Member Left ".AsSpan(), StringComparison.OrdinalIgnoreCase))
        {
            var membership = AfterName(text["Member Left ".Length..]);
            // Accepts both spellings of the leave-channel wording. The value is the length to
            // skip, and zero means neither spelling matched.
            var channel = membership.StartsWith("has left the channel '".AsSpan(), StringComparison.OrdinalIgnoreCase) ? "has left the channel '".Length
                : membership.StartsWith("has left channel '".AsSpan(), StringComparison.OrdinalIgnoreCase) ? "has left channel '".Length : 0;

            if (channel > 0)
            {
                // A leave from a channel that is not a crew channel returns null; it is never
                // reported as PartyMemberLeftNotice.
                return IsChannel(membership[channel..], out var crew) && crew
                    ? GameLogActivityKind.PartyMemberDisembarkedNotice
                    : null;
            }

            return StartsWithLabel(membership, "has left") ? GameLogActivityKind.PartyMemberLeftNotice : null;
        }

        if (text.StartsWith("Party ".AsSpan(), StringComparison.OrdinalIgnoreCase))
        {
            // Example: "Party Pilot connected." loses its name and trailing period and becomes
            // "connected". Any other word falls through to the later tests rather than returning.
            var watched = AfterName(text["Party ".Length..]).TrimEnd('.');
            if (watched.Equals("connected".AsSpan(), StringComparison.OrdinalIgnoreCase))
                return GameLogActivityKind.PartyMemberOnlineNotice;
            if (watched.Equals("disconnected".AsSpan(), StringComparison.OrdinalIgnoreCase))
                return GameLogActivityKind.PartyMemberOfflineNotice;
        }

        if (text.StartsWith("Initiated by ".AsSpan(), StringComparison.OrdinalIgnoreCase)
            && StartsWithLabel(AfterName(text["Initiated by ".Length..]), "Party Launching"))
        {
            return GameLogActivityKind.PartyLaunchStarted;
        }

        if (text.StartsWith("New Party Leader ".AsSpan(), StringComparison.OrdinalIgnoreCase)
            && StartsWithLabel(AfterName(text["New Party Leader ".Length..]), "is now party leader"))
        {
            return GameLogActivityKind.PartyLeaderChanged;
        }

        if (text.StartsWith("Invitation Declined ".AsSpan(), StringComparison.OrdinalIgnoreCase)
            && StartsWithLabel(AfterName(text["Invitation Declined ".Length..]), "has declined"))
        {
            return GameLogActivityKind.PartyInvitationDeclined;
        }

        // The header alone, with nothing after it, is not enough.
        if (text.StartsWith("Friend Added ".AsSpan(), StringComparison.OrdinalIgnoreCase) && text.Length > "Friend Added ".Length)
            return GameLogActivityKind.FriendAdded;

        // Every form below begins with a name. Because AfterName drops only the first word, a name
        // containing a space cannot match.
        var rest = AfterName(text);
        if (StartsWithLabel(rest, "Party Invite Received"))
            return GameLogActivityKind.PartyInviteReceived;
        if (StartsWithLabel(rest, "Friend Request"))
            return GameLogActivityKind.FriendRequestReceived;

        if (StartsWithLabel(rest, "has started to QT to your current location"))
            return GameLogActivityKind.PartyJumpingToYou;

        // Example: "Pilot committed Assault against you". Both ends of the remainder are checked,
        // and the crime words in between are not inspected.
        if (rest.StartsWith("committed ".AsSpan(), StringComparison.OrdinalIgnoreCase)
            && rest.EndsWith(" against you".AsSpan(), StringComparison.OrdinalIgnoreCase))
        {
            return GameLogActivityKind.CrimeAgainstYou;
        }

        return null;
    }

    /// <summary>
    /// Returns the text after the first space. When there is no space, or the text starts with a
    /// space, the result is empty, so every later label test fails.
    /// </summary>
    private static ReadOnlySpan<char> AfterName(ReadOnlySpan<char> text)
    {
        var boundary = text.IndexOf(' ');
        return boundary > 0 ? text[(boundary + 1)..] : default;
    }

    /// <summary>
    /// Returns null when no form matches or when the captured value is rejected.
    /// </summary>
    private static JournalLogObserved? ReadNumberedNotice(ReadOnlySpan<char> text, DateTimeOffset observedAt)
    {
        // Anchored variable-value notices become numeric journal events rather than generic labels.
        if (text.StartsWith("You've earned:".AsSpan(), StringComparison.OrdinalIgnoreCase))
            return WithValue(RewardsPattern(), text, observedAt, GameLogActivityKind.RewardsEarned, maximum: int.MaxValue);

        if (text.StartsWith("Joined hangar queue.".AsSpan(), StringComparison.OrdinalIgnoreCase))
            return WithValue(HangarQueuePattern(), text, observedAt, GameLogActivityKind.HangarQueue, maximum: int.MaxValue);

        if (text.StartsWith("Fined ".AsSpan(), StringComparison.OrdinalIgnoreCase))
            return WithValue(FinePattern(), text, observedAt, GameLogActivityKind.FineIssued, maximum: long.MaxValue);

        if (text.StartsWith("You sent ".AsSpan(), StringComparison.OrdinalIgnoreCase))
            return WithValue(MoneySentPattern(), text, observedAt, GameLogActivityKind.MoneySent, grouped: true);

        // The sender's name comes first, so the label is tested on the text after it.
        if (AfterName(text).StartsWith("has sent you:".AsSpan(), StringComparison.OrdinalIgnoreCase))
            return WithValue(MoneyReceivedPattern(), text, observedAt, GameLogActivityKind.MoneyReceived, grouped: true);

        if (AfterName(text).StartsWith("wants to send you ".AsSpan(), StringComparison.OrdinalIgnoreCase))
            return WithValue(MoneyOfferedPattern(), text, observedAt, GameLogActivityKind.MoneyOffered, grouped: true);

        // The substring test comes before the regex, so lines without an injury avoid the string
        // allocation and the match.
        if (!text.Contains(" Injury Detected - ".AsSpan(), StringComparison.OrdinalIgnoreCase))
            return null;

        var injury = InjuryPattern().Match(text.ToString());
        // Only tiers up to 3 are accepted, so "Tier 4" through "Tier 9" give null even though the
        // pattern allows any single digit.
        if (!injury.Success || PositiveNumber(injury.Groups["value"].ValueSpan, false) is not { } magnitude || magnitude > 3)
            return null;

        var severity = injury.Groups["severity"].Value;
        // The pattern allows only four words, so the final fallback is reached only for "Severe".
        var activity = severity.Equals("Minor", StringComparison.OrdinalIgnoreCase) ? GameLogActivityKind.MinorInjury
            : severity.Equals("Moderate", StringComparison.OrdinalIgnoreCase) ? GameLogActivityKind.ModerateInjury
            : severity.Equals("Major", StringComparison.OrdinalIgnoreCase) ? GameLogActivityKind.MajorInjury
            : GameLogActivityKind.SevereInjury;

        return new(observedAt, activity, magnitude);
    }

    /// <summary>
    /// Matches the whole notice, parses the "value" group, and returns null on no match, a failed
    /// parse, or a value above maximum. The money forms pass grouped true because their patterns
    /// let commas and dots appear inside the amount.
    /// </summary>
    private static JournalLogObserved? WithValue(Regex pattern, ReadOnlySpan<char> text, DateTimeOffset at,
        GameLogActivityKind activity, bool grouped = false, long maximum = long.MaxValue)
    {
        // Converts to a string because Match is called here with a string input.
        var match = pattern.Match(text.ToString());
        return match.Success && PositiveNumber(match.Groups["value"].ValueSpan, grouped) is { } value && value <= maximum
            ? new(at, activity, value)
            : null;
    }

    /// <summary>
    /// Accepts "reward" or "rewards" after the count. The \b stops the match from ending inside a
    /// longer word.
    /// </summary>
    [GeneratedRegex(@"\AYou've earned: (?<value>[0-9]+) rewards?\b", MatchOptions)]
    private static partial Regex RewardsPattern();

    /// <summary>
    /// Only the queue place is captured. The wait time must be a number with an optional decimal
    /// part, but it is not kept.
    /// </summary>
    [GeneratedRegex(@"\AJoined hangar queue\. Your place: (?<value>[0-9]+)\. Max\. estimated wait: [0-9]+(?:\.[0-9]+)?\b", MatchOptions)]
    private static partial Regex HangarQueuePattern();

    /// <summary>
    /// A whole number followed by "UEC"; separators are not allowed.
    /// </summary>
    [GeneratedRegex(@"\AFined (?<value>[0-9]+) UEC\b", MatchOptions)]
    private static partial Regex FinePattern();

    /// <summary>
    /// The recipient is everything up to the first colon. After it come an optional space, the
    /// amount with commas or dots, any spaces, and "aUEC".
    /// </summary>
    [GeneratedRegex(@"\AYou sent [^:]+: ?(?<value>[0-9][0-9,.]*) *aUEC\b", MatchOptions)]
    private static partial Regex MoneySentPattern();

    /// <summary>
    /// The sender must be a single word with no spaces, matching how AfterName splits the text.
    /// </summary>
    [GeneratedRegex(@"\A[^ ]+ has sent you: ?(?<value>[0-9][0-9,.]*) *aUEC\b", MatchOptions)]
    private static partial Regex MoneyReceivedPattern();

    /// <summary>
    /// Unlike the two other money forms, this one has no colon and ends in "UEC" rather than
    /// "aUEC".
    /// </summary>
    [GeneratedRegex(@"\A[^ ]+ wants to send you (?<value>[0-9][0-9,.]*) UEC\b", MatchOptions)]
    private static partial Regex MoneyOfferedPattern();

    /// <summary>
    /// The lazy middle group takes the shortest text that still reaches " - Tier " followed by a
    /// single digit.
    /// </summary>
    [GeneratedRegex(@"\A(?<severity>Minor|Moderate|Major|Severe) Injury Detected - .+? - Tier (?<value>[0-9])\b", MatchOptions)]
    private static partial Regex InjuryPattern();
}
