/*
 * Contract for asynchronously reading a whole activity feed snapshot, cancellable by token.
 */
namespace RalveFen.Core.Activity;

public interface IActivityFeed
{
  Task<ActivityFeed> ReadAsync(CancellationToken ct = default);
}
