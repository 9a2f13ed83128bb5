using System.Text.Json.Serialization;

namespace RalveFen.Core.Reading;

/// <summary>A revision format or rewrite request.</summary>
public sealed record ReadingFormattingRequest(
    Guid ArticleId, int Version, string Html, bool Rewrite = false);

/// <summary>One slice of formatted blocks.</summary>
public sealed record ReadingFormattingReplacement(int FirstBlock, int Count, string Html);

/// <summary>Relocation of an illustration block after another block.</summary>
public sealed record ReadingIllustrationMove(
    [property: JsonRequired] int Block, [property: JsonRequired] int AfterBlock);
