/*
 * Event payload records for observed cargo operations, freight elevator stages, market box
 * layouts, cargo inventory and failed vehicle cargo reads; only the failed-read record carries
 * logic, a result-code format check.
 */
namespace RalveFen.Core.GameRecording;

public sealed record GameCargoOperationObserved(
    GameCargoOperation Operation,
    GameCargoOperationStatus Status,
    string? FailureCode = null) : GameEventPayload;

public sealed record GameFreightElevatorObserved(
    GameFreightElevatorStage Stage,
    int? SplitCount = null,
    int? RemainingStackCount = null,
    int? RequestEntityCount = null) : GameEventPayload;

public sealed record GameMarketLayoutObserved(
    GameEntityReference Commodity,
    decimal[] BoxSizesInScu) : GameEventPayload;

public sealed record GameCargoInventoryObserved(
    GameEntityReference Commodity,
    GameCargoQuantity Quantity,
    GameCargoBoxes[] Boxes) : GameEventPayload;

public sealed record GameVehicleCargoReadFailed(
    string InventoryResult,
    string LooseItemResult,
    string CapacityResult,
    string ResourceContainerResult,
    string ResourceContainerInventoryResult) : GameEventPayload
{
    /// <summary>
    /// Accepts exactly "Success", or a string of 7 to 64 characters that starts with "Error_"
    /// (ordinal match) and holds only ASCII letters, digits and underscores; "Error_" alone (length
    /// 6) fails, while "Error_X" passes.
    /// </summary>
    public static bool IsResultCode(string value) =>
        value is "Success" ||
        value is { Length: > 6 and <= 64 } &&
        value.StartsWith("Error_", StringComparison.Ordinal) &&
        value.All(character => char.IsAsciiLetterOrDigit(character) || character == '_');
}
