/*
 * Records for per-source rule settings: explicitly set values where null means unset, effective
 * values, an origin string for each rule, plus title, source type, optional version and token.
 */
namespace RalveFen.Core.Reading;

/// <summary>Optional per-source rules; null means the rule is not set.</summary>
public sealed record ReadingSourceRuleValues(
    bool? LocalComments = null,
    bool? Receive = null,
    bool? Send = null,
    bool? FollowSource = null);

public sealed record ReadingSourceRuleOrigins(
    string LocalComments,
    string Receive,
    string Send,
    string FollowSource);

public sealed record ReadingSourceRuleState(
    string Title,
    string SourceType,
    Guid? Version,
    ReadingSourceRuleValues Values,
    ReadingSourceRuleValues Effective,
    ReadingSourceRuleOrigins Origins,
    string? Token = null);
