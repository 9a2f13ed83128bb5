/*
 * Records for dashboard feature cards: playback settings, the shown presentation, a versioned
 * playlist of featured and regular sources, search pages, editor state and save outcomes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace RalveFen.Core.Dashboard
{
    public sealed record FeaturePlayback(
        int IntervalSeconds = 7,
        bool Autoplay = true,
        bool ArrowsOnHover = true)
    {
        /// <summary>
        /// The maximum is int.MaxValue divided by 1000, so seconds times 1000 still fits in an int.
        /// </summary>
        public const int MinIntervalSeconds = 1, MaxIntervalSeconds = 2_147_483;

        /// <summary>
        /// Null fails the check; 0 fails and 7 passes.
        /// </summary>
        public static bool IsValidInterval(int? seconds) =>
            seconds is int value && value is >= MinIntervalSeconds and <= MaxIntervalSeconds;
    }

    public sealed record FeaturePresentation(
        FeatureCard[] Items,
        FeaturePlayback Playback,
        string Revision = "");

    public sealed record FeaturePlaylist(Guid Version, FeatureSource[] Featured, FeatureSource[] Regular)
    {
        public FeaturePlayback Playback { get; init; } = new();

        /// <summary>
        /// Featured sources come before regular ones, and the sequence is left out of JSON because
        /// it is derived.
        /// </summary>
        [JsonIgnore]
        public IEnumerable<FeatureSource> Ordered => Featured.Concat(Regular);
    }

    public sealed record FeatureSearch(FeatureCard[] Items, bool HasMore);

    public sealed record FeatureEditorState(FeaturePlaylist Playlist, FeatureCard[] Items, string Token);

    public sealed record FeatureSaveResult(
        FeaturePlaylist Playlist,
        FeatureCard[] Items,
        string? Error = null,
        bool Conflict = false);
}
