/*
 * Defines the forum bridge contracts: failure kinds, combinable access-restriction reasons,
 * sources for account changes, groups, account inspection, registration policy and paged account
 * import, and size limits for imported profiles.
 */
namespace RalveFen.Core.Identity;

public enum ForumBridgeFailure
{
    Unavailable,
    Denied,
    InvalidResponse,
    SourceConflict
}

/// <summary>
/// Each member is its own bit, so several reasons can be OR-ed into one value; None (0) means no
/// reason is set.
/// </summary>
[Flags]
public enum ForumAccessReason
{
    None = 0,
    LegacyUnknown = 1 << 0,
    UnclassifiedRestriction = 1 << 1,
    AccountBan = 1 << 2,
    GroupDenied = 1 << 3,
    SupportAccount = 1 << 4,
    EmailInvalid = 1 << 5,
    ActivationPending = 1 << 6,
    PasswordUnsupported = 1 << 7,
    MfaUnsupported = 1 << 8,
    MfaRequired = 1 << 9,
    SourceDeleted = 1 << 10,
    PrivacyHold = 1 << 11,
    IncompleteProfile = 1 << 12
}

public interface IForumChangeSource
{
    Task<ForumAccountChangesPage> ChangesAsync(Guid runId, long afterSequence, CancellationToken ct);
}

public interface IForumRoleSource
{
    Task<ForumGroupLabel[]> ReadGroupsAsync(CancellationToken ct);
}

public interface IForumAccountInspector
{
    Task<ForumAccountInspection> InspectAsync(
        IReadOnlyList<long> memberIds,
        CancellationToken ct);
}

public interface IForumRegistrationPolicySource
{
    Task<ForumRegistrationPolicy> RegistrationPolicyAsync(CancellationToken ct);
}

public enum ProfileConflictChoice
{
    KeepRalveFen,
    UseForum
}

public interface IForumImportSource
{
    Task<ForumImportBoundary> BeginAsync(Guid runId, CancellationToken ct);

    /// <summary>
    /// Takes the same runId as BeginAsync, plus the member id after which the page starts.
    /// </summary>
    Task<ForumAccountImportPage> PageAsync(Guid runId, long afterMemberId, CancellationToken ct);
}

/// <summary>
/// The products work out to 262,144 for a field's text, 4,194,304 for rendered text, 1,048,576
/// bytes per profile and 8,388,608 bytes per page.
/// </summary>
public static class ProfileImportLimits
{
    public const int FieldTextLength = 256 * 1024;
    public const int RenderedTextLength = 4 * 1024 * 1024;
    public const int ProfileBytes = 1024 * 1024;
    public const int PageBytes = 8 * 1024 * 1024;
}
