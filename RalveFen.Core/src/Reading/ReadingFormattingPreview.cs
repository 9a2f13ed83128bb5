namespace RalveFen.Core.Reading;

/// <summary>Result of formatting a revision draft.</summary>
public sealed record ReadingFormattingPreview(
    ReadingFormattingReplacement[] Changes,
    string? Problem = null,
    ReadingIllustrationMove[] Moves = null!);
