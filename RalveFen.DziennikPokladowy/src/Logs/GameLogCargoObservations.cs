/*
 * Recognises two kinds of mission notification lines. A new cargo delivery objective becomes a
 * CargoGoalLogObserved carrying the mission id, objective id and SCU counts. A credit award
 * becomes a JournalLogObserved carrying the amount. Read applies a length cap and the notification
 * prefix, then branches on the notice text. ReadGoal validates every field GoalPattern captures,
 * and HasCargoRouteLabels checks the route. Both patterns embed the Queue and Source fragments, so
 * the line must match through its trailing source tags.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using RalveFen.Core.GameRecording;

namespace RalveFen.DziennikPokladowy.Logs;

/// <summary>
/// When built by ReadGoal, RequiredScu is 1..1000000 and DeliveredScu is between 0 and RequiredScu.
/// ObjectiveId is the full captured id text.
/// </summary>
internal sealed record CargoGoalLogObserved(
    DateTimeOffset ObservedAt,
    Guid MissionId,
    string ObjectiveId,
    int DeliveredScu,
    int RequiredScu
) : GameEvent(ObservedAt);

internal static partial class GameLogCargoObservations
{
    private const string Notification =
        " [Notice] <SHUDEvent_OnNotification> Added notification \"";
    /// <summary>
    /// Queue and Source are escaped regex fragments, not literal text. Queue begins with the quote
    /// that closes the notification text.
    /// </summary>
    private const string Queue =
        "\" \\[[0-9]{1,10}\\] to queue\\. New queue size: [0-9]{1,10}, MissionId: ";
    private const string Source =
        " \\[Team_CoreGameplayFeatures\\]\\[Missions\\]\\[Comms\\](?:\\[Notice\\])?\\z";
    private const string Dropoff = "dropoff_";
    private const int GuidLength = 36;

    internal static GameEvent? Read(ReadOnlySpan<char> message, DateTimeOffset observedAt)
    {
        // Lines over 512 characters are rejected before any regex runs.
        if (
            message.Length > 512
            || !message.StartsWith(Notification.AsSpan(), StringComparison.Ordinal)
        )
            return null;
        var notice = message[Notification.Length..];
        if (notice.StartsWith("New Objective: Deliver ".AsSpan(), StringComparison.Ordinal))
            return ReadGoal(notice, observedAt);
        if (notice.StartsWith("Awarded ".AsSpan(), StringComparison.Ordinal))
        {
            var match = RewardPattern().Match(notice.ToString());
            // The amount must parse as a long and be positive. The pattern allows 19 digits, so
            // values above long.MaxValue fail the parse and give null.
            if (
                match is { Success: true }
                && long.TryParse(
                    match.Groups["amount"].ValueSpan,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out var amount
                )
                && amount > 0
            )
                return new JournalLogObserved(
                    observedAt,
                    GameLogActivityKind.MissionRewardAnnounced,
                    amount
                );
        }
        return null;
    }

    private static CargoGoalLogObserved? ReadGoal(
        ReadOnlySpan<char> notice,
        DateTimeOffset observedAt
    )
    {
        var match = GoalPattern().Match(notice.ToString());
        // Success is tested first, so the fixed slice below never runs on an empty group. Any
        // failing check returns null. The objective id is 'dropoff_' plus 36 characters plus
        // '_digits', so [8..44] is the embedded GUID. TryParseExact with "D" enforces hyphen
        // positions that the regex class does not. For example, 3/10 is accepted, while 12/10 or
        // 5/0 is rejected.
        if (
            match is not { Success: true }
            || !Guid.TryParseExact(match.Groups["mission"].ValueSpan, "D", out var mission)
            || mission == Guid.Empty
            || !Guid.TryParseExact(
                match.Groups["objective"].ValueSpan[Dropoff.Length..(Dropoff.Length + GuidLength)],
                "D",
                out var location
            )
            || location == Guid.Empty
            || !int.TryParse(
                match.Groups["delivered"].ValueSpan,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var delivered
            )
            || !int.TryParse(
                match.Groups["required"].ValueSpan,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var required
            )
            || required <= 0
            || required > 1000000
            || delivered > required
            || !HasCargoRouteLabels(match.Groups["route"].ValueSpan)
        )
            return null;
        return new CargoGoalLogObserved(
            observedAt,
            mission,
            match.Groups["objective"].Value,
            delivered,
            required
        );
    }

    /// <summary>
    /// Splits the route at the first ' to ' and checks that both sides, trimmed, are short and
    /// non-empty.
    /// </summary>
    private static bool HasCargoRouteLabels(ReadOnlySpan<char> route)
    {
        var separator = route.IndexOf(" to ".AsSpan(), StringComparison.Ordinal);
        // A result of -1 (no separator) or 0 (route starts with it) is rejected.
        if (separator < 1)
            return false;
        var source = route[..separator].Trim();
        var destination = route[(separator + " to ".Length)..].Trim();
        // The search restarts one character past the separator, so 'A to B' passes but 'A to B to
        // C' is rejected.
        return source.Length is > 0 and <= 80
            && destination.Length is > 0 and <= 120
            && !route[(separator + 1)..].Contains(" to ".AsSpan(), StringComparison.Ordinal);
    }

    /// <summary>
    /// Both counts allow up to seven digits, with optional spaces around '/'. The route is 3–210
    /// letters, marks, digits or listed punctuation, followed by ':'.
    /// </summary>
    [GeneratedRegex(
        @"\ANew Objective: Deliver (?<delivered>[0-9]{1,7}) */ *(?<required>[0-9]{1,7}) SCU of (?<route>[\p{L}\p{M}\p{N} .,&'’()_\-/]{3,210}): *"
            + Queue
            + @"\[(?<mission>[0-9a-fA-F-]{36})\], ObjectiveId: "
            + @"\[(?<objective>dropoff_[0-9a-fA-F-]{36}_[0-9]{1,6})\]"
            + Source,
        RegexOptions.CultureInvariant
    )]
    private static partial Regex GoalPattern();

    [GeneratedRegex(
        @"\AAwarded (?<amount>[0-9]{1,19}) aUEC: *"
            + Queue
            + @"\[00000000-0000-0000-0000-000000000000\], ObjectiveId: \[\]"
            + Source,
        RegexOptions.CultureInvariant
    )]
    private static partial Regex RewardPattern();
}
