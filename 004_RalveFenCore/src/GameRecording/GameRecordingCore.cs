namespace RalveFen.Core.GameRecording;

/// <summary>Generic aggregate kind protected by catalog reference checks.</summary>
public enum GameCatalogEntity { Icon, DifficultyRange, Genre, Campaign, Intermission }

/// <summary>A local unique identity within one aggregate namespace.</summary>
public sealed record GameCatalogKey(
    GameCatalogEntity Entity,
    string KeyNamespace,
    string Value);
