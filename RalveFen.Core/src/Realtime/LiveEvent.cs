/*
 * Immutable record of one live event; it names its resource by string type and id, with a long
 * revision.
 */
namespace RalveFen.Core.Realtime;

public sealed record LiveEvent(
    long Sequence,
    Guid EventId,
    int SchemaVersion,
    string Kind,
    string GameId,
    string ResourceType,
    string ResourceId,
    long Revision,
    DateTimeOffset OccurredAt);
