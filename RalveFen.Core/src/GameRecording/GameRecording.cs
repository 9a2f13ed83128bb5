/*
 * Defines records for reviewing intake-held game observations and submitting a decision on them, a
 * pilot boarding state, and session liveness timing constants with lease records. The pilot state
 * reports an active ship only while a pilot or co-pilot claim is unexpired. The liveness helper
 * accepts a session id only if it is exactly 64 lowercase hex characters.
 */
using System.Diagnostics.CodeAnalysis;

namespace RalveFen.Core.GameRecording;

/// <summary>Fresh read-side view of one intake-held Game observation which may be approved.</summary>
public sealed record GameObservationReviewItem(
    Guid AccountId,
    string EventId,
    string Revision,
    DateTimeOffset ReceivedAt,
    string Reason,
    GameEventEnvelope Observation,
    bool CanApprove,
    string? TerminalName = null,
    string? CommodityName = null);

/// <summary>The single human review authority action the recorder may submit.</summary>
public sealed record GameObservationReviewDecision(
    Guid AccountId,
    string EventId,
    string Revision,
    GameObservationDecision Decision);

/// <summary>Exact verified pilot boarding state; this is never player or account status.</summary>
public sealed record GamePilotPresence(
    int? ShipId,
    GameCrewRole? Role,
    DateTimeOffset? ObservedAt,
    DateTimeOffset? ExpiresAt)
{
    public const string NoBoarding = "none";

    /// <summary>
    /// Read only by SelectionKey while a ship is active; if it is null there, the selection falls
    /// back to NoBoarding.
    /// </summary>
    public string? BoardingKey { get; init; }

    /// <summary>
    /// Needs all three: a Pilot or CoPilot role, a positive ShipId, and ExpiresAt strictly later
    /// than now. With ExpiresAt equal to now, or ShipId 0, the result is null.
    /// </summary>
    public int? ActiveShipId(DateTimeOffset now) =>
        Role is GameCrewRole.Pilot or GameCrewRole.CoPilot &&
        ShipId is > 0 &&
        ExpiresAt is { } expiresAt &&
        expiresAt > now
        ? ShipId
        : null;

    /// <summary>The distinct vessel this vantage will send, or one exact non-submit state.</summary>
    public string SelectionKey(DateTimeOffset now) =>
        ActiveShipId(now) is null ? NoBoarding : BoardingKey ?? NoBoarding;

    /// <summary>
    /// Every field is null, so ActiveShipId is always null and SelectionKey returns NoBoarding.
    /// </summary>
    public static GamePilotPresence Unknown { get; } = new(null, null, null, null);
}

public static class GameSessionLiveness
{
    public const string UpdateMethod = "UpdateSessionLiveness";
    public const string SubscribeMethod = "SubscribeGameSessionLiveness";
    public const string ChangedEvent = "GameSessionLivenessChanged";

    public static readonly TimeSpan ProofInterval = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan MaximumProofAge = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan MaximumClockLead = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(40);

    /// <summary>
    /// A null id fails because null?.Length is not 64, and uppercase hex digits are rejected.
    /// </summary>
    public static bool IsProcessSession(string? sessionId) =>
        sessionId?.Length == 64 && sessionId.All(static character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');
}

public sealed record GameSessionLeaseUpdate(
    string SessionId,
    DateTimeOffset? ProcessObservedAt)
{
}

public sealed record GameSessionLease(
    Guid InstallationId,
    string SessionId,
    DateTimeOffset ExpiresAt)
{
}
