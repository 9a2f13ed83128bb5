namespace RalveFen.Core.Dashboard;

/// <summary>A revisioned account layout; clients use the revision to prefer the server when another tab saved more recently.</summary>
public sealed record AccountDashboardSnapshot(long Revision, HomeDashboardLayout Layout);
