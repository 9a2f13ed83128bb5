/*
 * Holds an immutable copy of one forum member's account, serialized as JSON: identity, email
 * state, suspension and restrictions, group membership, MFA data, password hash and profile.
 * Optional nested objects and nullable values marked with JsonIgnore are left out of the JSON when
 * null, not written as null. ToString shows only the member id and revision, so logging a snapshot
 * does not expose the email, password hash or TOTP secret. ForumGroupMembership carries its own
 * Validate check. Callers must run that check themselves, because nothing in the record runs it on
 * construction.
 */
using System.Text.Json.Serialization;
namespace RalveFen.Core.Identity;
public sealed class ForumAccountSnapshot
{
 public long MemberId { get; init; }
 public long Revision { get; init; }
 public bool Deleted { get; init; }
 [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
 public ForumDeletionEvidence? Deletion { get; init; }
 public string? Name { get; init; }
 public string? Email { get; init; }
 public bool EmailConfirmed { get; init; }
 [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
 public long? EmailRevision { get; init; }
 [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
 public ForumActivation? Activation { get; init; }
 public bool Suspended { get; init; }
 [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
 public ForumRestrictions? Restrictions { get; init; }
 [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
 public ForumGroupMembership? GroupMembership { get; init; }
 public bool RequiresMfa { get; init; }
 [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
 public ForumMfaPolicy? MfaPolicy { get; init; }
 /// <summary>Current authority TOTP secret when RequiresMfa is true; never log or persist a delivery copy.</summary>
 public string? TotpSecret { get; init; }
 /// <summary>Last accepted provider-defined TOTP time-step for a strictly monotonic
 /// replay guard, or <c>-1</c> when none.</summary>
 public long TotpLastAcceptedStep { get; init; } = -1;
 /// <summary>
 /// Held together with TotpSecret, so the same care applies: ToString leaves it out, but JSON
 /// serialization writes it.
 /// </summary>
 public string? PasswordHash { get; init; }
 [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
 public Guid? CredentialEpoch { get; init; }
 [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
 public ForumHubBinding? HubBinding { get; init; }
 public ForumProfileSnapshot? Profile { get; init; }
 /// <summary>External identities; an empty list is a no-SSO authority, never an identity claim.</summary>
 public IReadOnlyList<ForumExternalIdentity> Identities { get; init; } = Array.Empty<ForumExternalIdentity>();
 public override string ToString() => $"ForumAccountSnapshot(MemberId={MemberId}, Revision={Revision}; private fields omitted)";
}
public sealed record ForumGroupMembership(int Primary, int[] Secondary, long Version = 0)
{
 /// <summary>
 /// Throws InvalidDataException unless Primary is positive and Version is between 0 and 2^53 − 1.
 /// Secondary must be non-null with at most 50 entries, each positive and different from Primary.
 /// </summary>
 public void Validate()
 {
  if (Primary <= 0 || Version is < 0 or > 9_007_199_254_740_991 || Secondary == null || Secondary.Length > 50
   || Secondary.Any(group => group <= 0 || group == Primary)
   || !Secondary.SequenceEqual(Secondary.Distinct().Order())) throw new InvalidDataException("Niepoprawne przypisanie grup forum.");
 }
}
