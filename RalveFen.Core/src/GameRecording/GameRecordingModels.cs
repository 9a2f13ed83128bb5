/*
 * Defines shared records and rules for recorded game trading: lease snapshots, trade attribution
 * checks, prefixes for server-generated trade event ids, and the limits for terminal evidence
 * together with its capture policy. Evidence is tied to an anchor event, which is identified by a
 * SHA-256 digest of the serialized envelope. Cargo quantities and prices carry units.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace RalveFen.Core.GameRecording;

public sealed record GameSessionLeaseSnapshot(
	DateTimeOffset ReadAt,
	GameSessionLease[] Sessions);

public sealed record GameTradePublication(
	bool Anonymous,
	long Revision);

public static class GameTradeAttribution
{
	public const int MaximumLength = 24;

	/// <summary>
	/// Trims the input, then accepts 2 to 24 characters of ASCII letters, digits, '_' or '-' with
	/// at least one letter. It returns the trimmed text or null, so "  a1 " becomes "a1" but "12"
	/// is rejected.
	/// </summary>
	public static string? ValidatePseudonym(string? value)
	{
		var text = value?.Trim();

		if (text is null || text.Length is < 2 or > MaximumLength)
			return null;

		return text.Any(char.IsAsciiLetter) && text.All(character =>
			char.IsAsciiLetterOrDigit(character) || character is '_' or '-') ? text : null;
	}

	public static string? ValidateAccountName(string? value)
	{
		var text = value?.Trim();
		// Accepts 1 to 64 trimmed characters with no '@' and no control characters; null or
		// whitespace-only input yields null.
		return text is { Length: > 0 and <= 64 } && !text.Contains('@')
			&& !text.Any(char.IsControl) ? text : null;
	}
}

public static class GameTradeEventIds
{
	public const string ExecutedPricePrefix = "trade-executed-";
	public const string ConfirmationPrefix = "trade-settled-";

	/// <summary>
	/// The prefix match is ordinal, so an id that differs only in letter case is not treated as
	/// server-generated.
	/// </summary>
	public static bool IsServerGenerated(string id)
		=> id.StartsWith(ExecutedPricePrefix, StringComparison.Ordinal)
			|| id.StartsWith(ConfirmationPrefix, StringComparison.Ordinal);
}

public static class GameTerminalEvidenceProtocol
{
	public const int MaximumBytes = 512 * 1024;
	public const int MaximumSide = 1920;
	public const int MaximumPixels = 1_500_000;
	public const string ContextHeader = "X-RalveFen-Context-Event";
	public const string ContextDigestHeader = "X-RalveFen-Context-Digest";
	public const string CapturedAtHeader = "X-RalveFen-Captured-At";
	public const string PausableVisitHeader = "X-RalveFen-Pausable-Visit";
	public const int MaximumFramesPerVisit = 24;
	public const int MaximumVisitAgeSeconds = 900;
	public static readonly TimeSpan ClientVisitLifetime = TimeSpan.FromSeconds(10);

	/// <summary>
	/// An anchor must come from the game log, name a terminal with a non-empty key, and carry
	/// either a market layout or an observed or confirmed cargo order.
	/// </summary>
	public static bool IsAnchor(GameEventEnvelope item) => item is
		{ Source: GameEventSource.GameLog, Place.Terminal.Key.Length: > 0 }
		and ({ Payload: GameMarketLayoutObserved }
			or { Payload: GameCargoOperationObserved
			{
				Operation: GameCargoOperation.Order,
				Status: GameCargoOperationStatus.Observed or GameCargoOperationStatus.Confirmed
			} });

	/// <summary>
	/// InstallationId is blanked before hashing, so the same event recorded by different
	/// installations gives the same uppercase hex digest.
	/// </summary>
	public static string AnchorDigest(GameEventEnvelope source)
		=> Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
			System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
				source with { InstallationId = Guid.Empty },
				System.Text.Json.JsonSerializerOptions.Web)));
}

public sealed record GameTerminalCapturePolicy
{
	public int DurationSeconds { get; init; } = 120;
	public int IntervalSeconds { get; init; } = 5;
	public int QualityBits { get; init; } = 8;
	public bool SupportsPausableVisits { get; init; }

	/// <summary>
	/// The frame count is the ceiling of duration over interval. The defaults of 120 and 5 give 24,
	/// exactly the maximum, while an interval of 4 gives 30 and fails.
	/// </summary>
	public bool IsValid()
		=> DurationSeconds is >= 5 and <= GameTerminalEvidenceProtocol.MaximumVisitAgeSeconds
			&& IntervalSeconds >= 1 && IntervalSeconds <= DurationSeconds
			&& QualityBits is >= 4 and <= 8
			&& (DurationSeconds + IntervalSeconds - 1) / IntervalSeconds
				<= GameTerminalEvidenceProtocol.MaximumFramesPerVisit;
}

public sealed record GameCargoQuantity(
	decimal Amount,
	GameCargoUnit Unit)
{
	/// <summary>
	/// Centi-SCU divides by 100, so 250 gives 2.5; any other unit returns null instead of a
	/// converted amount.
	/// </summary>
	public decimal? ToScu() => Unit switch
	{
		GameCargoUnit.Scu => Amount,
		GameCargoUnit.CentiScu => Amount / 100m,
		_ => null
	};
}

public sealed record GameCargoBoxes(
	decimal SizeInScu,
	int Count);

public sealed record GamePrice(
	decimal Auec,
	GamePriceKind Kind,
	GameCargoUnit? PerUnit = null);
