using RalveFen.Core.GameRecording;

namespace RalveFen.Core.Trade;

/// <summary>A recorder-current observed per-SCU commodity price.</summary>
public sealed record TradeObservedPrice(decimal Value, GameCargoUnit Unit, GamePriceKind Kind, DateTimeOffset? At, bool Stale,
    GameEvidenceKind EvidenceKind = GameEvidenceKind.Unknown);

/// <summary>A recorder-current observed cargo quantity.</summary>
public sealed record TradeObservedQuantity(decimal Value, GameCargoUnit Unit, DateTimeOffset? At, bool Stale);

/// <summary>
/// A record view of one observed current recorder value. Its freshness is carried by
/// <c>Price.Stale</c>.
/// </summary>
public sealed record TradeRecorderEvidence(TradeObservedPrice Price, decimal? ExecutedScu, string? Nickname,
    bool Historical = false, TradeMarketScope? Scope = null, decimal? HourlyExecutedScu = null,
    int HourlyExecutionCount = 0, bool GroupRepresentative = true);
