/*
 * Immutable records passed through guest commenting and its moderation: moderator comment pages,
 * guest form settings, guest submissions and results, and bans.
 */
namespace RalveFen.Core.Reading;

public sealed record ReadingModerationPage(IReadOnlyList<ReadingModerationComment> Comments, int After, bool HasMore, int RetentionDays);

/// <summary>
/// Only Enabled is required, so a disabled form can omit token, key and binding; the limit defaults
/// to the storage maximum and moderation defaults to on.
/// </summary>
public sealed record ReadingGuestForm(bool Enabled, string? Token = null, string? SiteKey = null, string? Binding = null, int MaxCharacters = ReadingLocalCommentPolicy.StorageMaxCharacters, bool Moderated = true);

public sealed record ReadingGuestInput(Guid OperationId, string Name, string Text, string Challenge, string Binding);

public sealed record ReadingGuestResult(string State);

public sealed record ReadingGuestBanInput(Guid OperationId, Guid CommentId, string Scope, int Days, string Reason);

/// <summary>
/// ExpiresAt is nullable, unlike CreatedAt.
/// </summary>
public sealed record ReadingGuestBanView(Guid Id, string? Name, string Scope, string Reason, DateTimeOffset CreatedAt, DateTimeOffset? ExpiresAt);
