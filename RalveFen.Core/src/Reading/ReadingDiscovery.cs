namespace RalveFen.Core.Reading;

using System.ComponentModel.DataAnnotations;

/// <summary>
/// Defines one source category and its target category.
/// </summary>
/// <param name="SourceCategoryId">Source-forum category to discover.</param>
/// <param name="TargetCategoryId">Target category for generated drafts.</param>
/// <param name="Version">Optimistic-concurrency version of the rule.</param>
/// <param name="Enabled">Whether this category's scheduled refresh runs.</param>
/// <param name="IntervalMinutes">Minutes between background runs.</param>
/// <param name="Status">Latest-run outcome.</param>
/// <param name="NextAttemptAt">Earliest time the next scheduled run may start.</param>
/// <param name="AutoPublish">Whether received chapters are also published automatically.
/// Defaults to `false`.</param>
/// <param name="ReceiveUpdates">Whether already received chapters are watched for further
/// posts. Defaults to `false`.</param>
public sealed record ReadingDiscoverySetting(
    int SourceCategoryId,
    Guid? TargetCategoryId,
    long Version,
    bool Enabled,
    int IntervalMinutes,
    string Status,
    DateTimeOffset NextAttemptAt,
    bool AutoPublish = false,
    bool ReceiveUpdates = false);

/// <summary>
/// Holds member category rules and choices for bulk discovery.
/// </summary>
/// <param name="Allowed">Whether the current member may use discovery.</param>
/// <param name="Rules">Category settings.</param>
/// <param name="Sources">Source category choices.</param>
/// <param name="Categories">Target category choices.</param>
/// <param name="Token">Request token, or null.</param>
/// <param name="Error">Reason the remote snapshot could not be read.</param>
public sealed record ReadingDiscoveryState(
    bool Allowed,
    ReadingDiscoverySetting[]? Rules = null,
    ForumSourceCategory[]? Sources = null,
    ReadingCategoryOption[]? Categories = null,
    string? Token = null,
    string? Error = null);

/// <summary>
/// Saves one discovery rule.
/// </summary>
public sealed class ReadingDiscoveryInput
{
    /// <summary>Whether received chapters are published automatically.</summary>
    public bool AutoPublish { get; set; }

    /// <summary>
    /// Whether watched categories keep checking an already-received chapter for further
    /// forum posts.
    /// </summary>
    public bool ReceiveUpdates { get; set; }

    /// <summary>Source category.</summary>
    [Range(0, int.MaxValue)]
    public int SourceCategoryId { get; set; }

    /// <summary>Target category; blank means general content.</summary>
    public Guid? TargetCategoryId { get; set; }

    /// <summary>
    /// Optimistic-concurrency token from the matching `ReadingDiscoverySetting`.
    /// </summary>
    [Range(0, long.MaxValue)]
    public long Version { get; set; }

    /// <summary>
    /// Whether the category is watched.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>Minutes between this rule's runs, from 5 to 1440.</summary>
    [Range(5, 1440)]
    public int IntervalMinutes { get; set; } = 15;
}
