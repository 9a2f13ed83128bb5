namespace RalveFen.Core.Reading;

/// <summary>Result of saving a category from the category editor.</summary>
/// <param name="Id">Created category id on create; the edited id on save.</param>
/// <param name="Error">Non-null on any failure.</param>
public sealed record ReadingCategorySaveResult(Guid? Id, string? Error = null);
