/*
 * Immutable records for a single activity entry and for a feed snapshot that holds entries with
 * its capture time.
 */
namespace RalveFen.Core.Activity;

public sealed record ActivityItem(
  string Kind,
  string Label,
  string Title,
  string Source,
  string Href,
  DateTimeOffset? PublishedAt = null,
  string? Image = null);

public sealed record ActivityFeed(
  DateTimeOffset CapturedAt,
  IReadOnlyList<ActivityItem> Items);
