namespace RalveFen.Core.Reading;

using System.ComponentModel.DataAnnotations;

/// <summary>
/// One field of a three-way merge: Baseline is the shared starting value, Local and Incoming the
/// two edited versions, and State its comparison result. Image values are optional and default to
/// null, so text-only fields can omit them.
/// </summary>
public sealed record ReadingSourceField(string Name, string Label, string Baseline, string Local, string Incoming, string State, string? BaselineImage = null, string? LocalImage = null, string? IncomingImage = null);

/// <summary>
/// Confirms a three-way merge against a specific incoming source version.
/// </summary>
public sealed class ReadingSourceUpdate
{
    /// <summary>
    /// The local article being reconciled with incoming forum changes.
    /// </summary>
    public Guid ArticleId { get; set; }

    /// <summary>
    /// Latest incoming source version the user has compared.
    /// </summary>
    [Range(0, int.MaxValue)]
    public int Version { get; set; }

    /// <summary>
    /// Fingerprint of the incoming snapshot being confirmed.
    /// </summary>
    [Required, StringLength(64, MinimumLength = 64)]
    public string Fingerprint { get; set; } = "";

    /// <summary>
    /// Explicit per-field conflict choices.
    /// </summary>
    public Dictionary<string, string> Choices { get; set; } = [];
}
