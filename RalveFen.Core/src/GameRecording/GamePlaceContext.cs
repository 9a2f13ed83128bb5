/*
 * Describes where an event happened: location and terminal references plus a market scope.
 */
namespace RalveFen.Core.GameRecording;

public sealed record GamePlaceContext(
    GameEntityReference Location,
    GameEntityReference Terminal,
    GameMarketScope Scope);

/// <summary>
/// CatalogId and MappingRevision default to null when omitted.
/// </summary>
public sealed record GameEntityReference(
    string KeyNamespace,
    string Key,
    int? CatalogId = null,
    long? MappingRevision = null)
{
    /// <summary>
    /// Left out of serialized JSON while null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? CatalogName { get; init; }
}

/// <summary>
/// Both parts are optional, so an empty scope is valid.
/// </summary>
public sealed record GameMarketScope(
    string? Region = null,
    string? Shard = null);
