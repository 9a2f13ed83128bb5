/*
 * Turns single game log lines into mission events: login character status, mission end, and
 * objective push messages. Read tests a cheap ordinal prefix first, runs the matching generated
 * regex only on a hit, and then checks the captured ids. Any line that fails a step falls through
 * to the next marker and finally to null. Character ids must be nonzero plain decimals, and
 * mission ids must be non-empty hyphenated GUIDs.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using RalveFen.Core.GameRecording;

namespace RalveFen.DziennikPokladowy.Logs;

internal static partial class GameLogMissionMarkers
{
    internal static GameEvent? Read(
        ReadOnlySpan<char> message,
        DateTimeOffset observedAt)
    {
        // Checking the span prefix first means unrelated lines never allocate a string or run a
        // regex.
        if (message.StartsWith(
            " [Notice] <AccountLoginCharacterStatus_Character> ",
            StringComparison.Ordinal))
        {
            Match match = LoginPattern().Match(message.ToString());
            if (match.Success && TryId(
                match.Groups["character"].ValueSpan,
                out ulong character))
            {
                // An UNSPECIFIED state still yields an event, with a null CharacterId, so a login
                // without a current character stays distinguishable from no login line at all.
                return new MissionLoginCharacterLogObserved(observedAt)
                {
                    CharacterId = match.Groups["state"].Value == "CURRENT"
                        ? character
                        : null
                };
            }
        }

        if (message.StartsWith(
            " [Notice] <EndMission> ",
            StringComparison.Ordinal))
        {
            Match match = EndPattern().Match(message.ToString());
            if (match.Success && Guid.TryParseExact(
                match.Groups["mission"].ValueSpan,
                "D",
                out Guid mission)
                && mission != Guid.Empty
                && TryId(match.Groups["character"].ValueSpan, out ulong character))
            {
                // The regex admits only Complete or Abandon, so every non-Complete capture here is
                // Abandon.
                GameMissionOutcome outcome = match.Groups["outcome"].Value == "Complete"
                    ? GameMissionOutcome.Completed
                    : GameMissionOutcome.Abandoned;
                return new MissionEndLogObserved(observedAt, outcome)
                {
                    MissionId = mission,
                    CharacterId = character
                };
            }
        }

        // Both tags share one pattern, and its \k<marker> backreference rejects a line whose tag
        // and "Received ... push message" name differ.
        if (message.StartsWith(
            " [Notice] <ObjectiveUpserted> ",
            StringComparison.Ordinal)
            || message.StartsWith(
                " [Notice] <ObjectiveComplete> ",
                StringComparison.Ordinal))
        {
            Match match = ObjectivePattern().Match(message.ToString());
            // IsStateCode filters the suffix captured after MISSION_OBJECTIVE_STATE_ beyond the
            // regex's character-shape check.
            if (match.Success && Guid.TryParseExact(
                match.Groups["mission"].ValueSpan,
                "D",
                out Guid mission)
                && mission != Guid.Empty
                && GameMissionObjectiveObserved.IsStateCode(
                    match.Groups["state"].ValueSpan))
            {
                // Objective id and state are passed as raw captured text, with the state lacking
                // its MISSION_OBJECTIVE_STATE_ prefix.
                return new MissionObjectiveLogObserved(
                    observedAt,
                    mission,
                    match.Groups["objective"].Value,
                    match.Groups["state"].Value);
            }
        }

        return null;
    }

    private static bool TryId(
        ReadOnlySpan<char> text,
        out ulong value)
    {
        // NumberStyles.None rejects signs, spaces and separators, and zero is refused explicitly.
        // The regex allows 20 digits, so "99999999999999999999" matches it but fails here by
        // overflowing ulong.
        return ulong.TryParse(
            text,
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out value) && value != 0;
    }

    /// <summary>
    /// The trailing [Notice] is optional, and the line must end right after the tags.
    /// </summary>
    [GeneratedRegex(
        "^ \\[Notice\\] " +
        "<AccountLoginCharacterStatus_Character> " +
        "Character: createdAt [0-9]+ - updatedAt [0-9]+ - geid " +
        "(?<character>[0-9]{1,20}) - accountId [0-9]+ - name [^\\r\\n]+ " +
        "- state STATE_(?<state>CURRENT|UNSPECIFIED) " +
        "\\[Team_GameServices\\]\\[Login\\](?:\\[Notice\\])?$")]
    private static partial Regex LoginPattern();

    /// <summary>
    /// The 36-character mission capture checks only the character set; TryParseExact with "D" then
    /// enforces the hyphen layout.
    /// </summary>
    [GeneratedRegex(
        "^ \\[Notice\\] <EndMission> Ending mission for player\\. " +
        "MissionId\\[(?<mission>[0-9a-fA-F-]{36})\\] " +
        "Player\\[[^\\]\\r\\n]+\\] PlayerId\\[(?<character>[0-9]{1,20})\\] " +
        "CompletionType\\[(?<outcome>Complete|Abandon)\\] " +
        "Reason\\[[^\\]\\r\\n]*\\] \\[Team_MissionFeatures\\]\\[Missions\\]" +
        "(?:\\[Notice\\])?$")]
    private static partial Regex EndPattern();

    /// <summary>
    /// The optional " - created [01] - flags=..." segment lets upsert lines with or without flags
    /// match.
    /// </summary>
    [GeneratedRegex(
        "^ \\[Notice\\] <(?<marker>ObjectiveUpserted|ObjectiveComplete)> " +
        "Received \\k<marker> push message for: mission_id " +
        "(?<mission>[0-9a-fA-F-]{36}) - objective_id " +
        "(?<objective>[a-zA-Z0-9_-]{1,128}) - state MISSION_OBJECTIVE_STATE_" +
        "(?<state>[A-Z][A-Z0-9_]{0,47})" +
        "(?: - created [01] - flags=[A-Za-z0-9_|]*)? " +
        "\\[Team_GameServices\\]\\[Missions\\](?:\\[Notice\\])?$")]
    private static partial Regex ObjectivePattern();
}
