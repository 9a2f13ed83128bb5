namespace RalveFen.Core.Reading;

using System.ComponentModel.DataAnnotations;

/// <summary>
/// Defines automatic refresh from the forum source.
/// </summary>
/// <param name="Version">Optimistic-concurrency version of the setting.</param>
/// <param name="Enabled">Whether background refreshes may run.</param>
/// <param name="IntervalMinutes">Minutes between background refresh attempts.</param>
/// <param name="Status">Current synchronization status.</param>
/// <param name="LastAttemptAt">Last attempt time.</param>
/// <param name="NextAttemptAt">Next eligible automatic attempt time.</param>
/// <param name="AutoPublish">Whether a new forum version is also published automatically.
/// Defaults to `false`.</param>
public sealed record ReadingReceiveState(
    long Version,
    bool Enabled,
    int IntervalMinutes,
    string Status,
    DateTimeOffset? LastAttemptAt,
    DateTimeOffset? NextAttemptAt,
    bool AutoPublish = false);

/// <summary>
/// Changes the receive setting of an article.
/// </summary>
public sealed class ReadingReceiveInput
{
    /// <summary>
    /// Publishes the incoming forum version automatically.
    /// </summary>
    public bool AutoPublish { get; set; }

    /// <summary>
    /// The article whose receive setting is changed.
    /// </summary>
    public Guid ArticleId { get; set; }

    /// <summary>
    /// Optimistic-concurrency token from the previous read/write.
    /// </summary>
    [Range(0, long.MaxValue)]
    public long Version { get; set; }

    /// <summary>
    /// Turns automatic refresh on or off.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Interval in minutes, from 5 to 1440.
    /// </summary>
    [Range(5, 1440, ErrorMessage = "Wybierz odstęp od 5 do 1440 minut.")]
    public int IntervalMinutes { get; set; } = 15;
}
