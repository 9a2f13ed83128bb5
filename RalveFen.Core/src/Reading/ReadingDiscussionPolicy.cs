/*
 * Immutable versioned set of nullable flags; the last two default to null.
 */
namespace RalveFen.Core.Reading;

public sealed record ReadingDiscussionPolicy(
    int Version,
    bool? Closed,
    bool? Hidden,
    bool? ReceiveFromForum = null,
    bool? GuestsEnabled = null);
