/*
 * Declares two positional records with value equality: one holding admin-facing forum state, and
 * one describing an action requested for an article.
 */
using System;
using System.Text.Json;

namespace RalveFen.Core.Reading;

/// <summary>
/// Only Allowed is required; every other member defaults to null or false.
/// </summary>
public sealed record ReadingForumAdminState(
    bool Allowed,
    ReadingForumContent Content = null,
    ReadingForumOrigin Imported = null,
    ReadingForumOperation Publication = null,
    ReadingForumVisibility Visibility = null,
    ReadingForumCategory[] Categories = null,
    bool Enabled = false,
    bool CanSubmit = false,
    string Problem = null,
    string VisibilityProblem = null,
    string Token = null,
    ReadingForumAutomatic Automatic = null);

/// <summary>
/// Only ArticleId and Action are required; IntervalMinutes defaults to 15, and every other omitted
/// member defaults to zero, false or null.
/// </summary>
public sealed record ReadingForumAction(
    Guid ArticleId,
    string Action,
    int Version = 0,
    int CategoryId = 0,
    bool Excerpt = false,
    Guid? PreviousOperation = null,
    string StateHash = null,
    bool Visible = false,
    long RuleVersion = 0,
    bool AutomaticEnabled = false,
    int IntervalMinutes = 15);
