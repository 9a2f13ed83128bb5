using System.Text.Json.Serialization;

namespace RalveFen.Core.Identity;

/// <summary>Independent monotonic revisions of the service-owned profile sections.</summary>
public readonly record struct ProfileVersion(long Hub, long Forum)
{
    /// <summary>
    /// Zero is a valid revision.
    /// </summary>
    [JsonIgnore] public bool Valid => Hub >= 0 && Forum >= 0;
    /// <summary>
    /// Ordering is per component: (3,1) covers (2,1), while (3,1) and (2,4) do not cover each
    /// other; Join of those two gives (3,4).
    /// </summary>
    public bool Covers(ProfileVersion other) => Hub >= other.Hub && Forum >= other.Forum;
    public ProfileVersion Join(ProfileVersion other) => new(Math.Max(Hub, other.Hub), Math.Max(Forum, other.Forum));
    /// <summary>
    /// Throws OverflowException at long.MaxValue instead of wrapping to a negative, invalid
    /// revision.
    /// </summary>
    public ProfileVersion NextHub() => new(checked(Hub + 1), Forum);
}

/// <summary>One authorized change to a private profile value.</summary>
public sealed class ProfileFieldChange
{
    public required long MemberId { get; init; }
    public required int FieldId { get; init; }
    public required Guid OperationId { get; init; }
    public required ProfileVersion Basis { get; init; }
    public required ProfileVersion Version { get; init; }
    public required long DefinitionRevision { get; init; }
    public required bool Deleted { get; init; }
    public string? Value { get; init; }
    // The value is private user data and must not enter logs, exceptions, or default records.
    public override string ToString() => $"ProfileFieldChange({FieldId}, {Version}; private value omitted)";
}

/// <summary><c>Edited</c>, <c>CurrentIdempotent</c>, <c>Stale</c>, or <c>Unavailable</c>.</summary>
public sealed record ProfileFieldChangeResult(string Status, long FieldVersion, ProfileVersion Version);
