/*
 * Plain data records for a forum directory lookup: a status with its check time and an optional
 * snapshot of the owner account and groups, plus an external identity triple.
 */
namespace RalveFen.Core.Integrations;

public sealed record ForumGroup(int Id, string Name);

public sealed record ForumAccount(
    int Id,
    string Name,
    int PrimaryGroupId,
    bool Validating,
    bool Banned);

public sealed record ForumDirectorySnapshot(
    ForumAccount Owner,
    IReadOnlyList<ForumGroup> Groups,
    int TotalGroups);

public sealed record ForumDirectoryResult(
    string Status,
    DateTimeOffset CheckedAt,
    ForumDirectorySnapshot? Snapshot = null);

public sealed record ExternalIdentity(string Provider, string SiteId, string SubjectId);
