/*
 * An immutable record of display settings for an open reading, with defaults for every field, a
 * range check, a title-splitting helper and a JSON round trip through System.Text.Json.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalveFen.Core.Reading;

/// <summary>Presentation choices for an open reading.</summary>
public sealed record ReadingPresentation(
    int Style = 0,
    bool Compact = false,
    int X = 0,
    int Y = 0,
    int Zoom = 100,
    bool Fit = false,
    int RelatedLayout = 0,
    bool CatalogActions = false,
    string HeaderLabel = "",
    int ReadingMinutes = 0,
    string TitleBreakAfter = "",
    bool DimBackground = false,
    bool WideLayout = false)
{
    public static ReadingPresentation Default { get; } = new();

    /// <summary>
    /// Excluded from serialized JSON; the boolean fields are never checked, and a null HeaderLabel
    /// or TitleBreakAfter fails the property pattern.
    /// </summary>
    [JsonIgnore]
    public bool IsValid =>
        Style is >= 0 and <= 2
        && RelatedLayout is >= 0 and <= 2
        && HeaderLabel is { Length: <= 120 }
        && TitleBreakAfter is { Length: <= 512 }
        && ReadingMinutes is >= 0 and <= 1440
        && X is >= -100 and <= 100
        && Y is >= -100 and <= 100
        && Zoom is >= 35 and <= 300;

    /// <summary>
    /// The match is ordinal and needs a following space: with TitleBreakAfter "Part One", the title
    /// "Part One Intro" becomes "Part One\nIntro".
    /// </summary>
    public string FormatTitle(string title) =>
        TitleBreakAfter.Length > 0 && title.StartsWith(TitleBreakAfter + " ", StringComparison.Ordinal)
            ? TitleBreakAfter + "\n" + title[(TitleBreakAfter.Length + 1)..]
            : title;

    public string ToJson() =>
        JsonSerializer.Serialize(this);

    /// <summary>
    /// A JSON null literal yields Default; the result is not checked with IsValid.
    /// </summary>
    public static ReadingPresentation FromJson(string json) =>
        JsonSerializer.Deserialize<ReadingPresentation>(json) ?? Default;
}
