namespace RalveFen.Core.Reading;

/// <summary>One section's selectable items for the reading desk.</summary>
public sealed record ReadingDeskSelection(
    bool Allowed, DeskSelectionItem[] Items, bool Truncated = false);
