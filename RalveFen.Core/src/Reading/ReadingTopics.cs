/*
 * Normalizes free-text topic tags and checks game slugs against a fixed list of four games.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalveFen.Core.Reading;

public static class ReadingTopics
{
	/// <summary>
	/// An empty value counts as valid. Any other value must match a slug exactly and
	/// case-sensitively.
	/// </summary>
	public static bool ValidGame(string value) => value.Length is 0 || Games.Any(x => x.Slug == value);

	/// <summary>
	/// Splitting on a null separator breaks on any whitespace, so "  Deep   Space " becomes "deep
	/// space".
	/// </summary>
	public static string Tag(string value) =>
		string.Join(' ', value.Normalize().Trim().ToLowerInvariant().Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));

	/// <summary>
	/// Commas and line breaks separate tags. Blank results are dropped, and the rest are
	/// deduplicated and sorted ordinally.
	/// </summary>
	public static string[] Tags(string value) => value.Split([ ',', '\n', '\r' ], StringSplitOptions.RemoveEmptyEntries)
		.Select(Tag).Where(x => x.Length > 0).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();

	public static IReadOnlyList<(string Slug, string Title)> Games { get; } = Array.AsReadOnly([
		("sc", "Star Citizen"), ("elite", "Elite Dangerous"), ("nms", "No Man’s Sky"), ("x4", "X4") ]);
}
