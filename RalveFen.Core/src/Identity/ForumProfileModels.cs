/*
 * Data shapes for a member's forum profile: field definitions, field values, media slots, legacy
 * contact entries, and a snapshot of the registration policy. The four profile types each carry a
 * Deleted flag and a Revision, and their ToString overrides print only an id, slot or type name,
 * never the value or URL. The policy record demands every property in its JSON and checks its own
 * structure against a caller-supplied clock.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalveFen.Core.Identity;
public sealed record ForumProfileFieldDefinition
{
    public int Id { get; init; }
    public long Revision { get; init; }
    public string Label { get; init; } = "";
    public string Type { get; init; } = "";
    /// <summary>
    /// Defaults to "hide" when the source omits a visibility.
    /// </summary>
    public string Visibility { get; init; } = "hide";
    public bool MemberEditable { get; init; }
    public bool AdminOnly { get; init; }
    public bool ContainsPii { get; init; }
    public bool Required { get; init; }
    public bool Multiple { get; init; }
    public bool AttachmentsAllowed { get; init; }
    public int MaxInput { get; init; }
    public int GroupId { get; init; }
    public string GroupLabel { get; init; } = "";
    public int Position { get; init; }
    public bool Deleted { get; init; }
    /// <summary>
    /// Holds raw JSON text and defaults to an empty object, so it is never null unless set to null.
    /// </summary>
    public string SettingsJson { get; init; } = "{}";
    public override string ToString() => $"ForumProfileFieldDefinition({Id}; metadata omitted)";
}
public sealed class ForumProfileFieldValue
{
    public int FieldId { get; init; }
    public long Revision { get; init; }
    public string? Value { get; init; }
    public bool Deleted { get; init; }
    public override string ToString() => $"ForumProfileFieldValue({FieldId}; value omitted)";
}
public sealed class ForumProfileMedia
{
    public string Slot { get; init; } = "";
    public long Revision { get; init; }
    public string SourceUrl { get; init; } = "";
    public string ThumbnailUrl { get; init; } = "";
    /// <summary>
    /// SourceHash is left out of serialized output while null; the other media properties are
    /// always written.
    /// </summary>
    public string SourceType { get; init; } = ""; [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? SourceHash { get; init; }
    public string? Crop { get; init; }
    public bool IsDefault { get; init; }
    public bool Deleted { get; init; }
    public string Visibility { get; init; } = "hide";
    public override string ToString() => "ForumProfileMedia(" + Slot + "; source omitted)";
}
public sealed class ForumLegacyContact
{
    public string Field { get; init; } = "";
    public long Revision { get; init; }
    public string? Value { get; init; }
    public bool Deleted { get; init; }
    public override string ToString() => "ForumLegacyContact(value omitted)";
}
public sealed record ForumRegistrationPolicy
{
    /// <summary>
    /// With JsonRequired, deserialization throws if any of these keys is absent, even for the
    /// nullable properties.
    /// </summary>
    [JsonRequired] public int Version { get; init; }
    [JsonRequired] public long ObservedAtUnix { get; init; }
    [JsonRequired] public string Revision { get; init; } = "";
    [JsonRequired] public string ActivationMode { get; init; } = "";
    [JsonRequired] public string TermsVersion { get; init; } = "";
    [JsonRequired] public Uri TermsUrl { get; init; } = null!;
    /// <summary>
    /// The key must appear but may be null; StructurallyValid accepts a null only when PrivacyUrl
    /// is null too.
    /// </summary>
    [JsonRequired] public string? PrivacyVersion { get; init; }
    [JsonRequired] public Uri? PrivacyUrl { get; init; }
    [JsonRequired] public bool NewsletterDefault { get; init; }
    [JsonRequired] public string CaptchaProvider { get; init; } = "";
    [JsonRequired] public int NameMinimum { get; init; }
    [JsonRequired] public int NameMaximum { get; init; }
    [JsonRequired] public string NamePattern { get; init; } = "";
    [JsonRequired] public bool StrengthEnforced { get; init; }
    [JsonRequired] public string[] UnsupportedRequirements { get; init; } = [];
    /// <summary>
    /// Null checks on non-nullable properties catch JSON nulls. With now at 1000 Unix seconds,
    /// ObservedAtUnix must lie in 970 to 1010. Both URLs must match their fixed absolute forms
    /// exactly. Each unsupported requirement must be 1 to 64 lowercase ASCII letters or hyphens,
    /// with at most 32 entries.
    /// </summary>
    public bool StructurallyValid(DateTimeOffset now) => Version == 1 && Digest(Revision) && Digest(TermsVersion) && ObservedAtUnix >= now.ToUnixTimeSeconds() - 30 && ObservedAtUnix <= now.ToUnixTimeSeconds() + 10 && ActivationMode is not null && ActivationMode.Length <= 32 && NameMinimum >= 1 && NameMaximum >= NameMinimum && NameMaximum <= 255 && NamePattern is not null && NamePattern.Length <= 2048 && CaptchaProvider is not null && CaptchaProvider.Length <= 32 && TermsUrl?.IsAbsoluteUri == true && TermsUrl.AbsoluteUri == "https://www.community-forum.example/terms/" && ((PrivacyVersion is null && PrivacyUrl is null) || (Digest(PrivacyVersion) && PrivacyUrl?.IsAbsoluteUri == true && PrivacyUrl.AbsoluteUri == "https://www.community-forum.example/privacy/")) && UnsupportedRequirements is not null && UnsupportedRequirements.Length <= 32 && UnsupportedRequirements.All(x => x is not null && x.Length is > 0 and <= 64 && x.All(c => char.IsAsciiLetterLower(c) || c == '-'));
    /// <summary>
    /// True only for exactly 64 characters, each a digit or a lowercase a to f; uppercase hex or
    /// null fails.
    /// </summary>
    public static bool Digest(string? value) => value is not null && value.Length == 64 && value.All(c => char.IsAsciiDigit(c) || (c is >= 'a' and <= 'f'));
}
