namespace RalveFen.Core.GameRecording;

/// <summary>A local unique identity within one aggregate namespace.</summary>
public sealed record GameCatalogKey(
    GameCatalogEntity Entity,
    string KeyNamespace,
    string Value);
