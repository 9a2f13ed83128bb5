/*
 * Holds a member's forum restriction state as JSON: ban, posting and moderation each pair an
 * until-timestamp with an active flag, plus flags and an optional stamp of counters. ReadStored
 * deserializes stored text and runs Validate, turning any bad input into null, while Serialize
 * writes the record and leaves out a null stamp. CanFollow uses the stamps to decide whether this
 * state may replace a previous one.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalveFen.Core.Identity;

/// <summary>Member-owned v1 forum restriction state.</summary>
public sealed record ForumRestrictions
{
    // Declares that every field is part of the stored format; serializers may not invent omitted values.
    [JsonRequired] public int Version { get; init; }
    /// <summary>Timestamp in Unix seconds; <c>-1</c> means permanent.</summary>
    [JsonRequired] public long BanUntil { get; init; }
    [JsonRequired] public bool BanActive { get; init; }
    [JsonRequired] public long PostingUntil { get; init; }
    [JsonRequired] public bool PostingActive { get; init; }
    [JsonRequired] public long ModerationUntil { get; init; }
    [JsonRequired] public bool ModerationActive { get; init; }
    [JsonRequired] public bool GroupDenied { get; init; }
    [JsonRequired] public bool SupportAccount { get; init; }
    [JsonRequired] public bool Spammer { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public ForumRestrictionStamp? Stamp { get; init; }

    /// <summary>
    /// Only the ban flag, group denial or support account blocks login; it stays out of the stored
    /// JSON.
    /// </summary>
    [JsonIgnore] public bool DeniesIndependentLogin => BanActive || GroupDenied || SupportAccount;

    /// <summary>Validates structural and timestamp invariants before persistence.</summary>
    public void Validate()
    {
        // Each until/active pair must lie in the range -1 to 253402300799, may be 0 only while
        // inactive and -1 only while active, so (0,true) and (-1,false) both fail.
        if (Version != 1 || !Valid(BanUntil, BanActive) || !Valid(PostingUntil, PostingActive) ||
            !Valid(ModerationUntil, ModerationActive))
            throw new InvalidDataException("Niepoprawny stan ograniczeń forum.");
        // A missing stamp is allowed; only a present one is checked.
        Stamp?.Validate();
    }

    /// <summary>Represents an inactive category by zero.</summary>
    private static bool Valid(long until, bool active) => until is >= -1 and <= 253402300799 && (until != 0 || !active) &&
        (until != -1 || active);

    /// <summary>Distinguishes current changes, older snapshots, and evidence from another manager epoch.</summary>
    public bool CanFollow(ForumRestrictions? previous)
    {
        var old = previous?.Stamp;
        // With no previous stamp, any state is accepted.
        if (old is null) return true;
        var next = Stamp;
        // A stamped previous state cannot be replaced by an unstamped one.
        if (next is null) return false;
        // Counters from a different epoch or generation aren't comparable, so the new state is
        // accepted.
        if (next.Epoch != old.Epoch || next.Generation != old.Generation) return true;
        // Within one epoch and generation, the state is rejected if any counter drops, if Change
        // is equal but a category counter moved, or if a category counter is unchanged but its
        // until value differs; for example, equal Ban counters with a new BanUntil fail.
        if (next.Change < old.Change || next.Ban < old.Ban || next.Posting < old.Posting ||
            next.Moderation < old.Moderation ||
            (next.Change == old.Change && (next.Ban != old.Ban || next.Posting != old.Posting ||
                next.Moderation != old.Moderation)) ||
            (next.Ban == old.Ban && BanUntil != previous!.BanUntil) ||
            (next.Posting == old.Posting && PostingUntil != previous!.PostingUntil) ||
            (next.Moderation == old.Moderation && ModerationUntil != previous!.ModerationUntil)) return false;
        // Identical states pass, so a repeat is accepted.
        return true;
    }

    public static string? Serialize(ForumRestrictions? value) => value is null ? null : JsonSerializer.Serialize(value);
    public static ForumRestrictions? ReadStored(string? json)
    {
        // A valid state is tiny; an oversized value cannot be handled one blocking read per row.
        if (json is null || json.Length > 2048) return null;
        try
        {
            // A missing required field throws JsonException, and the literal null yields null.
            var value = JsonSerializer.Deserialize<ForumRestrictions>(json);
            value?.Validate();
            return value;
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException) { return null; }
    }
}

/// <summary>Numbered manager epoch plus interest-set generation.</summary>
public sealed record ForumRestrictionStamp
{
    [JsonRequired] public string Epoch { get; init; } = "";
    [JsonRequired] public string Generation { get; init; } = "";
    [JsonRequired] public long Ban { get; init; }
    [JsonRequired] public long Posting { get; init; }
    [JsonRequired] public long Moderation { get; init; }
    [JsonRequired] public long Change { get; init; }
    public void Validate()
    {
        // Change must be at least the largest counter: with Ban 2, Posting 5 and Moderation 1,
        // Change must be 5 or more.
        if (!Identifier(Epoch) || !Identifier(Generation) || Ban < 1 || Posting < 1 || Moderation < 1 ||
            Change < Math.Max(Ban, Math.Max(Posting, Moderation))) throw new InvalidDataException("Niepoprawna wersja ograniczeń forum.");
    }
    /// <summary>
    /// Exactly 32 lowercase hex characters, not all of them zero.
    /// </summary>
    private static bool Identifier(string? value) => value is { Length: 32 } && value.All(c =>
        c is >= '0' and <= '9' or >= 'a' and <= 'f') && value.Any(c => c is not '0');
}
