/*
 * Immutable record of a media item: provider, ids, state, title, watch link, times and a revision
 * counter.
 */
namespace RalveFen.Core.Activity;

public sealed record MediaActivity(
  string Provider,
  string CanonicalId,
  string ChannelId,
  string State,
  string Title,
  Uri WatchUrl,
  DateTimeOffset? ScheduledAt,
  DateTimeOffset? StartedAt,
  long Revision);
