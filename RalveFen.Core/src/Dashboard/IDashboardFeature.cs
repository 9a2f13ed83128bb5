/*
 * Contract for a dashboard feature that asynchronously produces its presentation, cancellable by
 * token.
 */
namespace RalveFen.Core.Dashboard;

public interface IDashboardFeature
{
  Task<FeaturePresentation> ReadAsync(CancellationToken ct = default);
}
