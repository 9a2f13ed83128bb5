namespace RalveFen.Core.Reading;

/// <summary>
/// Fixed identity of the legacy guide article.
/// </summary>
public static class ReadingLegacyGuide
{
    /// <summary>
    /// Slug and Id are fixed values identifying the same single guide article.
    /// </summary>
    public const string Slug = "od-profesji-do-wlasnej-floty";
    public static readonly Guid Id = new("27d5f852-c7f0-4bde-92b2-b8909ef1857a");
}
