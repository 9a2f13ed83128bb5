/*
 * Turns timestamped Game.log lines into game event records. ReadCandidate reads the '<timestamp>'
 * prefix, drops lines older than the cutoff, and then tries a fixed sequence of prefix and
 * substring checks on the rest of the line; the first recognised shape decides the result. Lines
 * that match none of them fall through to GameLogMissionMarkers and then to the cargo, bridge and
 * HUD readers. Bracketed values are pulled out by Field, which looks for the first " name[...]"
 * marker. Read passes on only those candidates that need no correlation with other records.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using RalveFen.Core.GameRecording;

namespace RalveFen.DziennikPokladowy.Logs;

/// <summary>
/// Reads timestamped Game.log lines into game events.
/// </summary>
public static partial class GameLogEvents
{
    /// <summary>
    /// Reads one line, returning only observations that stand on their own without correlation to other records.
    /// </summary>
    public static GameEvent? Read(string line, DateTimeOffset since)
    {
        // ReadCandidate is internal and returns the four correlated event types unfiltered, so
        // Read turns each of them into null.
        if (ReadCandidate(line, since) is { } observation && CanReadWithoutCorrelation(observation)) return observation;
        return null;
    }

    /// <summary>
    /// Mission login, mission end, mission objective and cargo goal observations need correlation before they are reported.
    /// </summary>
    internal static bool CanReadWithoutCorrelation(GameEvent observation) => observation is not (MissionLoginCharacterLogObserved
        or MissionEndLogObserved or MissionObjectiveLogObserved or CargoGoalLogObserved);

    internal static GameEvent? ReadCandidate(string line, DateTimeOffset since)
    {
        // An empty line, or one that does not open with '<', has no timestamp and is ignored.
        if (line.Length == 0 || line[0] != '<') return null;
        int timestampEnd = line.IndexOf('>');
        // A timestampEnd below 2 rejects a missing '>' (-1) and an empty "<>" pair. A timestamp
        // without an offset is taken as UTC, and one with an offset is converted to UTC.
        if (timestampEnd < 2 || !DateTimeOffset.TryParse(line.AsSpan(1, timestampEnd - 1), CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTimeOffset observedAt))
            return null;
        // The cutoff is inclusive: a line stamped exactly at since is still read.
        if (observedAt < since) return null;

        // The message keeps the space that follows '>', which is why every prefix below starts
        // with " [Notice]".
        ReadOnlySpan<char> message = line.AsSpan(timestampEnd + 1);
        if (message.StartsWith(" [Notice] <Channel Disconnected> ", StringComparison.Ordinal))
        {
            // The \G anchor forces the pattern to match exactly where the prefix ends. Any
            // disconnect line that fails the pattern returns null without trying the later
            // readers.
            Match disconnect = GameServerDisconnectPattern().Match(line, timestampEnd + 1 + " [Notice] <Channel Disconnected> ".Length);
            // With NumberStyles.None only bare digits parse. A cause above 65535 overflows ushort
            // and a cause of 0 is rejected, and both give null.
            if (!disconnect.Success || !ushort.TryParse(disconnect.Groups["code"].ValueSpan, NumberStyles.None, CultureInfo.InvariantCulture,
                out ushort disconnectCauseCode) || disconnectCauseCode == 0)
                return null;
            return new GameServerDisconnectedLogObserved(observedAt, disconnectCauseCode);
        }

        // If neither gamerules value appears, control falls through to the later checks instead of
        // returning.
        if (message.StartsWith(" [Notice] <ContextEstablisherTaskFinished> establisher=\"CReplicationModel\" " +
            "message=\"CET completed\" taskname=\"StopLoadingScreen\" state=eCVS_InGame(17) status=\"Finished\" ", StringComparison.Ordinal))
        {
            if (message.Contains(" gamerules=\"SC_Frontend\" ", StringComparison.Ordinal)) return new GameMainMenuLogObserved(observedAt);
            if (message.Contains(" gamerules=\"SC_Default\" ", StringComparison.Ordinal)) return new GameWorldLoadedLogObserved(observedAt);
        }

        if (message.StartsWith(" [Notice] <Update Shard Id> New Shard Id: ", StringComparison.Ordinal))
        {
            ReadOnlySpan<char> afterShardPrefix = message[" [Notice] <Update Shard Id> New Shard Id: ".Length..];
            int shardSeparator = afterShardPrefix.IndexOf(". Old Shard", StringComparison.Ordinal);
            // A separator at index 0 means an empty shard id. An id that IsLogIdentifier refuses
            // ends the read with null.
            if (shardSeparator <= 0 || !GameShardObserved.IsLogIdentifier(afterShardPrefix[..shardSeparator])) return null;
            return new ShardIdUpdated(observedAt, afterShardPrefix[..shardSeparator].ToString());
        }

        // These two checks search the whole line rather than the message, so the marker may appear
        // anywhere after the timestamp.
        if (line.Contains("> Sending SShopCommodityBuyRequest - ", StringComparison.Ordinal)) return ReadPurchase(line, observedAt);
        if (line.Contains("> Sending SShopCommoditySellRequest - ", StringComparison.Ordinal)) return ReadSale(line, observedAt);
        if (message.StartsWith(" [Notice] <CEntityComponentCommodityUIProvider::LoadShopInventoryData::", StringComparison.Ordinal)
            && message.Contains("> AddingCommodityBox - ", StringComparison.Ordinal)) return ReadOffer(line, observedAt);
        // Without a shopName field the line is not treated as a player cargo row and keeps falling
        // through.
        if (line.Contains("::AddPlayerCommodityItem>", StringComparison.Ordinal) && Field(line, "shopName") is { } playerShop)
            return new PlayerCargoRowObserved(observedAt, playerShop, Field(line, "commodityName"), ReadBoxes(line));
        // Each result field is null when its marker is absent or its brackets are empty.
        if (line.Contains("::RmToken_VehicleCargoDataResponse>", StringComparison.Ordinal)
            && line.Contains("VehicleCargoDataRequest Failed - ", StringComparison.Ordinal))
            return new VehicleCargoReadFailed(observedAt, Field(line, "InventoryResult"), Field(line, "looseItemResult"),
                Field(line, "CapacityResult"), Field(line, "ResourceContainerResult"), Field(line, "resourceContainerInventoryResult"));
        if (line.Contains("<SBindings_InventoryView::TryAddItemPlatformImpl>", StringComparison.Ordinal)
            && line.Contains("failed to generate packing plan with result BoxesCantFit.", StringComparison.Ordinal))
            return new ElevatorTransferRejected(observedAt, "BoxesCantFit");

        // The helper readers are tried in this order, and the first non-null result wins.
        if (ReadFreightElevator(message, observedAt) is { } freightElevator) return freightElevator;
        if (ReadMissionAccepted(message, observedAt) is { } missionAccepted) return missionAccepted;
        if (GameLogMissionMarkers.Read(message, observedAt) is { } mission) return mission;
        if (message.StartsWith(" [Notice] <RequestLocationInventory> Location[", StringComparison.Ordinal)
            && Field(line, "Location") is { } location) return new LocationInventoryRequested(observedAt, location);
        if (line.Contains("<Calculate Route>", StringComparison.Ordinal) && RoutePattern().Match(line) is { Success: true } route)
            return new RouteCalculated(observedAt, route.Groups["start"].Value, route.Groups["target"].Value);
        if (message.StartsWith(" [Notice] <Quantum Drive Arrived - Arrived at Final Destination>", StringComparison.Ordinal))
            return new QuantumArrived(observedAt);
        // When every reader returns null the line produces no event.
        return GameLogCargoObservations.Read(message, observedAt) ?? GameLogBridgeObservations.Read(message, observedAt)
            ?? GameLogHudObservations.Read(message, observedAt);
    }

    /// <summary>
    /// Two line families are handled here: freight elevator UI provider calls, and loading platform
    /// state changes.
    /// </summary>
    private static FreightElevatorLogObserved? ReadFreightElevator(ReadOnlySpan<char> message, DateTimeOffset observedAt)
    {
        if (message.StartsWith(" [Notice] <CEntityComponentFreightElevatorUIProvider::", StringComparison.Ordinal))
        {
            ReadOnlySpan<char> nativeMethod = message[" [Notice] <CEntityComponentFreightElevatorUIProvider::".Length..];
            // Regex.Match needs a string, so the span is copied. The split must be positive, while
            // a remaining count of 0 is accepted.
            if (nativeMethod.StartsWith("HandleComponentEvent>", StringComparison.Ordinal)
                && StackSplitCounts().Match(nativeMethod.ToString()) is { Success: true } split
                && ParseGameInteger(split.Groups["split"].ValueSpan) is { } splitQuantity && splitQuantity > 0
                && ParseGameInteger(split.Groups["remaining"].ValueSpan) is { } remainingQuantity && remainingQuantity >= 0)
                return new FreightElevatorLogObserved(observedAt, GameFreightElevatorStage.StackSplitRequested, splitQuantity, remainingQuantity);
            if (nativeMethod.StartsWith("RmTokenSplitItemStackResult>", StringComparison.Ordinal)
                && nativeMethod.Contains(" - SplitItemStack Success for ", StringComparison.Ordinal)
                && nativeMethod.Contains(" - Updating bindings", StringComparison.Ordinal))
                return new FreightElevatorLogObserved(observedAt, GameFreightElevatorStage.StackSplitSucceeded);
            if (nativeMethod.StartsWith("FillUnstowRequest>", StringComparison.Ordinal)
                && TransferEntityCount().Match(nativeMethod.ToString()) is { Success: true } transfer
                && ParseGameInteger(transfer.Groups["entities"].ValueSpan) is { } transferEntities && transferEntities > 0)
                return new FreightElevatorLogObserved(observedAt, GameFreightElevatorStage.UnstowRequested, RequestEntityCount: transferEntities);
            // An unrecognised UI provider method ends here and is never checked as a platform
            // state line.
            return null;
        }

        if (!message.StartsWith(" [Notice] <CSCLoadingPlatformManager::OnLoadingPlatformStateChanged>", StringComparison.Ordinal))
            return null;
        int stateMarker = message.IndexOf(" Platform state changed to ", StringComparison.Ordinal);
        // IndexOf returns -1 when the marker is missing, and that also fails this bound.
        if (stateMarker < " [Notice] <CSCLoadingPlatformManager::OnLoadingPlatformStateChanged>".Length) return null;
        ReadOnlySpan<char> state = message[(stateMarker + " Platform state changed to ".Length)..];
        // The state name runs up to the first space, tab or '[', or to the end of the line. For
        // example, "OpenIdle [x]" becomes "OpenIdle".
        int stateEnd = state.IndexOfAny(' ', '\t', '[');
        if (stateEnd >= 0) state = state[..stateEnd];
        // Only these two states produce an event; any other state gives null.
        return state.SequenceEqual("RaisingPlatform".AsSpan()) ? new FreightElevatorLogObserved(observedAt, GameFreightElevatorStage.PlatformRaising)
            : state.SequenceEqual("OpenIdle".AsSpan()) ? new FreightElevatorLogObserved(observedAt, GameFreightElevatorStage.PlatformOpenIdle)
            : null;
    }

    /// <summary>
    /// NumberStyles.None rejects signs, whitespace and separators, so "-1" gives null. Ten digits
    /// above int.MaxValue also fail, which drops the event even though the regex matched.
    /// </summary>
    private static int? ParseGameInteger(ReadOnlySpan<char> value) =>
        int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int parsed) ? parsed : null;

    /// <summary>
    /// The middle part is lazy. The remaining count must be followed by whitespace or the end of
    /// the text.
    /// </summary>
    [GeneratedRegex(@"\bSplitting (?<split>[0-9]{1,10}) of [^\r\n]*? - Leaving (?<remaining>[0-9]{1,10})(?=\s|$)", RegexOptions.CultureInvariant)]
    private static partial Regex StackSplitCounts();

    [GeneratedRegex(@" - Processed bindings into transfer request - Entities: (?<entities>[0-9]{1,10}), Location: ", RegexOptions.CultureInvariant)]
    private static partial Regex TransferEntityCount();

    private static MissionAcceptedLogObserved? ReadMissionAccepted(ReadOnlySpan<char> message, DateTimeOffset observedAt)
    {
        if (!message.StartsWith(" [Notice] <SHUDEvent_OnNotification> Added notification \"Contract Accepted:", StringComparison.Ordinal))
            return null;
        // The MissionId marker must follow the last quote; use the later marker so a contract named with quote characters
        // is never half-consumed.
        int identifierMarker = message.LastIndexOf(", MissionId: [", StringComparison.Ordinal);
        // The prefix already contains the opening quote, so the last quote must fall beyond the
        // prefix to be a closing one.
        int titleQuote = message.LastIndexOf('"');
        if (titleQuote <= " [Notice] <SHUDEvent_OnNotification> Added notification \"Contract Accepted:".Length || identifierMarker <= titleQuote) return null;
        ReadOnlySpan<char> afterMarker = message[(identifierMarker + ", MissionId: [".Length)..];
        // A "D"-format GUID is exactly 36 characters. It must be followed by the exact objective
        // suffix, and the empty GUID is rejected.
        if (afterMarker.Length < 36 || !afterMarker[36..].StartsWith("], ObjectiveId: [] [Team_CoreGameplayFeatures][Missions]",
            StringComparison.Ordinal) || !Guid.TryParseExact(afterMarker[..36], "D", out Guid localMissionId)
            || localMissionId == Guid.Empty) return null;
        return new MissionAcceptedLogObserved(observedAt) { LocalMissionId = localMissionId };
    }

    /// <summary>
    /// Sizes come from every boxSize[...] on the line, unparseable or zero sizes are dropped, and
    /// duplicates are removed in first-seen order. For example, boxSize[1] boxSize[2] boxSize[1]
    /// gives [1, 2].
    /// </summary>
    private static MarketOfferLayout? ReadOffer(string line, DateTimeOffset observedAt) =>
        Field(line, "shopName") is { } shopName && Field(line, "commodityName") is { } commodityName
        && commodityName.StartsWith("ResourceType.", StringComparison.Ordinal)
            ? new MarketOfferLayout(observedAt, shopName, commodityName,
                BoxSizePattern().Matches(line).Select(box => ReadNumber(box.Groups["size"].Value)).OfType<decimal>().Where(size => size > 0).Distinct().ToArray())
            : null;

    private static CargoPurchaseRequested? ReadPurchase(string line, DateTimeOffset observedAt)
    {
        if (Field(line, "shopName") is not { } shopName || !Guid.TryParse(Field(line, "resourceGUID"), out Guid commodity))
            return null;
        // Price is the total while quantity is logged in cSCU and must carry the " cSCU" suffix.
        if (ReadNumber(Field(line, "price")) is not { } totalAuec || totalAuec <= 0
            || Field(line, "quantity") is not { } quantityField || !quantityField.EndsWith(" cSCU", StringComparison.Ordinal)
            || ReadNumber(quantityField[..^" cSCU".Length]) is not { } quantityCentiScu || quantityCentiScu <= 0)
            return null;
        // The quantity is converted to SCU by dividing by 100, so 250 cSCU becomes 2.5. The
        // per-cSCU price stays null when that field is absent.
        return new CargoPurchaseRequested(observedAt, shopName, commodity, quantityCentiScu / 100m, totalAuec,
            ReadNumber(Field(line, "shopPricePerCentiSCU")), ReadBoxes(line)) { LoggedQuantityCentiScu = quantityCentiScu, AutoLoading = ReadAutoLoading(line) };
    }

    private static CargoSaleRequested? ReadSale(string line, DateTimeOffset observedAt)
    {
        // Unlike purchases, a sale quantity is read directly as SCU with no suffix. The amount
        // field supplies the total.
        if (Field(line, "shopName") is not { } shopName || !Guid.TryParse(Field(line, "resourceGUID"), out Guid commodity)
            || ReadNumber(Field(line, "amount")) is not { } totalAuec || totalAuec <= 0
            || ReadNumber(Field(line, "quantity")) is not { } quantityScu || quantityScu <= 0)
            return null;
        return new CargoSaleRequested(observedAt, shopName, commodity, quantityScu, Field(line, "transactionMode"),
            totalAuec, ReadAutoLoading(line), ReadBoxes(line));
    }

    /// <summary>
    /// Each match pairs a boxSize with the unitAmount after the next '|'. For example, "boxSize[2]
    /// | unitAmount[3]" gives CargoBoxes(2, 3). A null size or count fails the lifted '&gt;'
    /// comparison, so only parsed, positive pairs reach the Value reads.
    /// </summary>
    private static CargoBoxes[] ReadBoxes(string line) => BoxCountPattern().Matches(line)
        .Select(box => (Size: ReadNumber(box.Groups["size"].Value), Count: ReadNumber(box.Groups["count"].Value)))
        .Where(box => box.Size > 0 && box.Count > 0)
        .Select(box => new CargoBoxes(box.Size!.Value, box.Count!.Value))
        .ToArray();

    /// <summary>
    /// Any value other than exactly "0" or "1", including a missing field, gives null.
    /// </summary>
    private static bool? ReadAutoLoading(string line) => Field(line, "autoLoading") switch
    {
        "0" => false,
        "1" => true,
        _ => null,
    };

    /// <summary>
    /// The leading space stops "shopName" from matching inside a longer name such as "xshopName".
    /// Only the first occurrence is used.
    /// </summary>
    private static string? Field(string line, string name)
    {
        int marker = line.IndexOf(" " + name + "[", StringComparison.Ordinal);
        if (marker < 0) return null;
        // The start skips the space, the name and the '['. For example, " price[1200]" yields
        // "1200".
        int start = marker + name.Length + 2;
        int end = line.IndexOf(']', start);
        // The value ends at the first ']', and empty brackets give null.
        return end > start ? line[start..end] : null;
    }

    /// <summary>
    /// Only digits and a decimal point are allowed, so "1,000" or "-5" give null, and a null input
    /// fails to parse.
    /// </summary>
    private static decimal? ReadNumber(string? value) =>
        decimal.TryParse(value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal parsed) ? parsed : null;

    [GeneratedRegex(@"\bboxSize\[(?<size>[0-9.]+)\]")]
    private static partial Regex BoxSizePattern();

    [GeneratedRegex(@"\bboxSize\[(?<size>[0-9.]+)\]\s*\|\s*unitAmount\[(?<count>[0-9.]+)\]")]
    private static partial Regex BoxCountPattern();

    /// <summary>
    /// The start name is taken lazily up to the connecting phrase. The target ends at the first
    /// whitespace.
    /// </summary>
    [GeneratedRegex(@"\bProjected Start Location is (?<start>.+?) for route to destination (?<target>\S+)")]
    private static partial Regex RoutePattern();

    /// <summary>
    /// The pattern accepts only remote in-game disconnects under SC_Default with a Replicant host
    /// type; every other disconnect gives no event.
    /// </summary>
    [GeneratedRegex(@"\Gcause=(?<code>[0-9]{1,5}) reason=""[^""]*"" frame=[0-9]+ isRemote=1 viewState=eCVS_InGame map=""[^""]*"" gamerules=""SC_Default"" hostType=""Replicant"" ", RegexOptions.CultureInvariant)]
    private static partial Regex GameServerDisconnectPattern();
}
