using System.Text.RegularExpressions;

namespace RalveFen.DziennikPokladowy.Infrastructure.Logs.Parsing.Parsers;

/// <summary>
/// Delivery-objective NEW + AWARDED recognizers.
///
/// The two branches share this structure:
///   "New Objective: Deliver N / M SCU of &lt;route&gt;: \" [&lt;queue-pos&gt;] to queue. New queue size: K, MissionId: [uuid], ObjectiveId: [dropoff_uuid_objective] [Team_CoreGameplayFeatures][Missions][Comms][Notice]"
///   "Awarded N aUEC: \" [&lt;queue-pos&gt;] to queue. New queue size: K, MissionId: [00000000-...], ObjectiveId: [] [Team_CoreGameplayFeatures][Missions][Comms][Notice]"
///
/// The shared tail <c>[Team_CoreGameplayFeatures][Missions][Comms]</c> is
/// required and must end the text. The trailing <c>[Notice]</c> is optional.
/// </summary>
public static partial class MissionNotificationRegex
{
    [GeneratedRegex(@"\ANew Objective: Deliver (?<delivered>[0-9]{1,7}) */ *(?<required>[0-9]{1,7}) SCU of (?<route>[\p{L}\p{M}\p{N} .,&'’()_\-/]{3,210}): *"" \[[0-9]{1,10}\] to queue\. New queue size: [0-9]{1,10}, MissionId: \[(?<mission>[0-9a-fA-F-]{36})\], ObjectiveId: \[(?<objective>dropoff_[0-9a-fA-F-]{36}_[0-9]{1,6})\] \[Team_CoreGameplayFeatures\]\[Missions\]\[Comms\](?:\[Notice\])?\z", RegexOptions.CultureInvariant)]
    public static partial Regex DeliveryObjectiveRegex();

    [GeneratedRegex(@"\AAwarded (?<amount>[0-9]{1,19}) aUEC: *"" \[[0-9]{1,10}\] to queue\. New queue size: [0-9]{1,10}, MissionId: \[00000000-0000-0000-0000-000000000000\], ObjectiveId: \[\] \[Team_CoreGameplayFeatures\]\[Missions\]\[Comms\](?:\[Notice\])?\z", RegexOptions.CultureInvariant)]
    public static partial Regex AwardedPaymentRegex();
}
