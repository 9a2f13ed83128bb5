namespace RalveFen.Core.Dashboard;

/// <summary>
/// Everything a signed-in player gets back from the account dashboard:
/// the latest snapshot and the token a client must present to change
/// anything.
/// </summary>
public sealed record AccountDashboardView(
    AccountDashboardSnapshot Snapshot,
    string RequestToken)
{
    /// <summary>
    /// Whether the pilot has a galaxy journal linked, or <c>null</c>
    /// when the client could not find the journal to inspect.
    /// </summary>
    public bool? HasLinkedJournal { get; init; }
}
