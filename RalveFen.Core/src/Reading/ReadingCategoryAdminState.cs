namespace RalveFen.Core.Reading;

/// <summary>Parsed categories and access flag for the category editor.</summary>
/// <param name="Allowed">Whether the session user may view reviews/discussions admin APIs.</param>
/// <param name="Categories">Flat list ordered by position; empty if not allowed or unavailable.</param>
/// <param name="Token">Anti-forgery token for state mutations, if provided.</param>
public sealed record ReadingCategoryAdminState(
    bool Allowed,
    ReadingCategory[] Categories,
    string? Token = null);
