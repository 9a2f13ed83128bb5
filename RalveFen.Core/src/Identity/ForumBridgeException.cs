namespace RalveFen.Core.Identity;

/// <summary>
/// Carries a machine-readable failure and a retry delay in seconds for callers.
/// </summary>
public sealed class ForumBridgeException:Exception
{
/// <summary>Informacja machine-readable dla hosta diagnostycznego.</summary>
public ForumBridgeFailure Failure{get;}
/// <summary>Bezpieczne informacja Retry after seconds dla stronic Konta lub lokalnego hosta diagnostycznego.</summary>
public int RetryAfterSeconds{get;}
}
