using System.IO;
using System.Text.Json.Serialization;

namespace RalveFen.Core.Identity;

public sealed record ForumHubBinding(Guid UserId, Guid BindingId);

/// <summary>Potwierdzenie wskazane przez WordPress po trwałym usunięciu kopii konta.</summary>
public sealed record ForumDeletionEvidence(
    long Revision,
    Guid OperationId,
    string Policy,
    long CompletedAt)
{
    public void Validate()
    {
        // Revision must be in 1..9007199254740991, OperationId non-empty, Policy one of the three
        // listed words, and CompletedAt in 1..253402300799; any other value throws.
        if (Revision is < 1 or > 9007199254740991 || OperationId == Guid.Empty ||
            Policy is not ("anonymize" or "retain" or "unknown") || CompletedAt is < 1 or > 253402300799)
        {
            throw new InvalidDataException("Niepoprawne potwierdzenie usunięcia konta forum.");
        }
    }
}

/// <summary>Potwierdzony adres z dostawcy; w logach pozostaje jawne zastępstwo sekretu.</summary>
public sealed class ForumExternalIdentity
{
    public string Provider { get; init; } = "";
    public string Realm { get; init; } = "";
    public string Subject { get; init; } = "";
    public bool Confirmed { get; init; }

    /// <summary>
    /// Realm and Subject are left out so the provider identifier never reaches logs.
    /// </summary>
    public override string ToString() => "ForumExternalIdentity(" + Provider + "; identifier omitted)";
}

/// <summary>Strona snapshotów listy WordPress.</summary>
public sealed record ForumAccountImportPage(
    [property: JsonRequired] Guid RunId,
    [property: JsonRequired] long AfterMemberId,
    [property: JsonRequired] bool LastPage,
    [property: JsonRequired] IReadOnlyList<ForumAccountSnapshot> Accounts)
{
    /// <summary>
    /// When the JSON omits this property, the list is empty rather than null.
    /// </summary>
    public IReadOnlyList<ForumProfileFieldDefinition> ProfileDefinitions { get; init; } =
        Array.Empty<ForumProfileFieldDefinition>();

    /// <summary>
    /// Only paging data is printed, never account contents.
    /// </summary>
    public override string ToString() =>
        $"ForumAccountImportPage({RunId}, after={AfterMemberId}, count={Accounts.Count}; private fields omitted)";
}

/// <summary>Wynik importu jednej strony kont.</summary>
public sealed record ForumAccountImportResult(string Status, long Cursor, int Imported, int Review);

/// <summary>
/// Reguły poprawności identyfikatora i realm dla obsługiwanych dostawców zewnętrznych.
/// </summary>
public static class ExternalIdentityKey
{
    public const string LegacyFacebookRealm = "<legacy-facebook-app-id>";
    public const string RalveFenFacebookRealm = "<facebook-app-id>";

    /// <summary>
    /// An unknown provider always fails.
    /// </summary>
    public static bool ValidSubject(string provider, string subject) => provider switch
    {
        "google" => subject is { Length: > 0 and <= 255 } && !subject.Any(char.IsWhiteSpace) && !subject.Any(char.IsControl),
        "discord" => subject is { Length: > 0 and <= 20 } && subject.All(char.IsAsciiDigit),
        "facebook" => subject is { Length: > 0 and <= 32 } && subject.All(char.IsAsciiDigit),
        // Steam identity subject = 64-bit SteamID (17 decimal digits). Validate
        // full unsigned range so malformed large values cannot persist as bindings.
        "steam" => subject is { Length: 17 } && subject.All(char.IsAsciiDigit) && ulong.TryParse(subject, out _),
        _ => false
    };

    public static bool ValidRealm(string provider, string realm) => provider switch
    {
        "google" => realm == "accounts.google.com",
        "discord" => realm == "discord.com",
        "steam" => realm == "steamcommunity.com",
        // Existing RalveFen numeric Graph API app; never change this stored identity.
        "facebook" => realm is LegacyFacebookRealm or RalveFenFacebookRealm,
        _ => false
    };
}

/// <summary>
/// Stan aktywacji konta z WordPress. Obsługiwana jest wyłącznie wersja 1.
/// </summary>
public sealed record ForumActivation
{
    /// <summary>
    /// The default of 1 does not make Version optional, because JsonRequired still demands it in
    /// the JSON.
    /// </summary>
    [JsonRequired]
    public int Version { get; init; } = 1;

    [JsonRequired]
    public bool Complete { get; init; }

    public void Validate()
    {
        if (Version != 1)
        {
            throw new InvalidDataException("Nieobsługiwana wersja stanu aktywacji forum.");
        }
    }

    /// <summary>
    /// A deleted account is never complete. Without an Activation object, EmailConfirmed alone
    /// decides.
    /// </summary>
    public static bool IsComplete(ForumAccountSnapshot account) =>
        !account.Deleted && (account.Activation?.Complete ?? account.EmailConfirmed);

    /// <summary>
    /// Unlike IsComplete, this needs an Activation of version 1, so a confirmed email without an
    /// activation object gives no proof.
    /// </summary>
    public static bool HasEmailProof(ForumAccountSnapshot account) =>
        !account.Deleted && account.Activation is { Version: 1 } && account.EmailConfirmed;
}

public sealed record ForumImportBoundary(
    [property: JsonRequired] Guid RunId,
    [property: JsonRequired] long HighWaterMemberId,
    [property: JsonRequired] long EventCursor);
