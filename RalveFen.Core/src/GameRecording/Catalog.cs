/*
 * Maps a game catalog key to a catalog id using a fixed set of approved mappings, which are
 * grouped by key when the resolver is built. Resolve keeps the key's mappings that fit the given
 * build and parent place, prefers Direct matches, and returns Unknown, Ambiguous or Resolved.
 * Every result carries the resolver's revision.
 */
namespace RalveFen.Core.GameRecording;

public sealed record GameCatalogMapping(
    GameCatalogKey Key,
    int CatalogId,
    GameCatalogMatch Match)
{
    /// <summary>
    /// Each optional property below acts as a wildcard when null. When set, Applies requires it to
    /// match the build or parent place.
    /// </summary>
    public int? ParentPlaceId { get; init; }

    public string? Channel { get; init; }

    public string? Patch { get; init; }

    public int? FromBuild { get; init; }

    public int? ThroughBuild { get; init; }
}

public sealed record GameCatalogResolution(
    GameCatalogResolutionStatus Status,
    GameEntityReference Reference,
    long Revision,
    GameCatalogMatch? Match = null);

public sealed class GameCatalogResolver
{
    private readonly ILookup<GameCatalogKey, GameCatalogMapping> mappings;

    public GameCatalogResolver(
        long revision,
        IEnumerable<GameCatalogMapping> approvedMappings)
    {
        this.Revision = revision;
        this.mappings = approvedMappings.ToLookup(mapping => mapping.Key);
    }

    private long Revision { get; }

    public GameCatalogResolution Resolve(
        GameCatalogKey key,
        GameBuild build,
        int? parentPlaceId = null)
    {
        // A lookup gives an empty sequence for a key it lacks, so an unmapped key ends as Unknown
        // and does not throw.
        var candidates = this.mappings[key]
            .Where(mapping => Applies(mapping, build, parentPlaceId))
            .ToArray();
        var reference = new GameEntityReference(key.KeyNamespace, key.Value);

        if (candidates.Length == 0)
        {
            return new GameCatalogResolution(
                GameCatalogResolutionStatus.Unknown,
                reference,
                this.Revision);
        }

        var direct = candidates
            .Where(mapping => mapping.Match == GameCatalogMatch.Direct)
            .ToArray();
        // If any Direct mapping applies, every other mapping is ignored, even one that names a
        // different catalog id.
        var matches = direct.Length > 0 ? direct : candidates;

        var first = matches[0];
        // Several mappings resolve when they share one catalog id, and the first one's Match is
        // reported.
        if (matches.Any(mapping => mapping.CatalogId != first.CatalogId))
        {
            return new GameCatalogResolution(
                GameCatalogResolutionStatus.Ambiguous,
                reference,
                this.Revision);
        }

        return new GameCatalogResolution(
            GameCatalogResolutionStatus.Resolved,
            reference with
            {
                CatalogId = first.CatalogId,
                MappingRevision = this.Revision,
            },
            this.Revision,
            first.Match);
    }

    private static bool Applies(
        GameCatalogMapping mapping,
        GameBuild build,
        int? parentPlaceId)
    {
        // The build range is inclusive: FromBuild 100 with ThroughBuild 120 accepts builds 100 and
        // 120. A mapping with ParentPlaceId set fails when none is passed.
        return (mapping.ParentPlaceId is null || mapping.ParentPlaceId == parentPlaceId)
            && (mapping.Channel is null || string.Equals(
                mapping.Channel,
                build.Channel,
                StringComparison.OrdinalIgnoreCase))
            && (mapping.Patch is null || string.Equals(
                mapping.Patch,
                build.Patch,
                StringComparison.Ordinal))
            && (mapping.FromBuild is null || build.ClientBuild >= mapping.FromBuild)
            && (mapping.ThroughBuild is null || build.ClientBuild <= mapping.ThroughBuild);
    }
}
