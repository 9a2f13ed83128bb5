using System;
using System.Text.Json.Serialization;

namespace RalveFen.Core.Dashboard;

/// <summary>
/// What a feature card was built from, echoed back on a click. Of the
/// two id fields at most one may be set: the producer's kind is an
/// extensible string, so <see cref="Valid"/> pins the true pairing.
/// </summary>
public sealed record FeatureSource(
    string Kind,
    Guid ArticleId = default,
    int ShipId = 0)
{
    /// <summary>A card for a ship, keyed on the ship's id.</summary>
    public const string Ship = "ship";

    /// <summary>A card for an article, keyed on the article's stable id.</summary>
    public const string Article = "article";

    /// <summary>True when the kind matches a card it may carry.</summary>
    [JsonIgnore]
    public bool Valid => Kind switch
    {
        Ship => ShipId > 0 && ArticleId == Guid.Empty,
        Article => ArticleId != Guid.Empty && ShipId == 0,
        _ => false,
    };
}

/// <summary>
/// A dashboard feature card, ready for clients to draw. Producers
/// choose the text fields; <see cref="Image"/> and
/// <see cref="Thumbnail"/> are image paths.
/// </summary>
/// <remarks>
/// A card's own set end is the producer's to choose, through
/// <see cref="VisibleUntil"/>.
/// </remarks>
public sealed record FeatureCard(
    FeatureSource Source,
    string Title,
    string Byline,
    string Summary,
    string Url,
    string Image,
    string Thumbnail = null,
    DateTimeOffset? VisibleUntil = null);
