/*
 * Immutable record pairing a list of live events with a cursor and a reset flag.
 */
namespace RalveFen.Core.Realtime;

public sealed record ChangeFeed(
    IReadOnlyList<LiveEvent> Events,
    long Cursor,
    bool ResetRequired);
