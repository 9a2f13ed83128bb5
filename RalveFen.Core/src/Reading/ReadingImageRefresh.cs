namespace RalveFen.Core.Reading;

/// <summary>Explicit identity-scoped request to replace one user's accepted
/// owner derivatives. One image failure is isolated in the application result;
/// the request shape itself never falls back to a second owner identity.</summary>
public sealed record ReadingImageRefresh(
    Guid ArticleId,
    int Version,
    Guid[] ImageIds,
    Guid RequestId,
    ReadingMediaPolicy Policy = null);
