/*
 * Immutable event for one observed freight elevator stage; each of the three counts defaults to
 * null when not supplied.
 */
using RalveFen.Core.GameRecording;

namespace RalveFen.DziennikPokladowy.Logs;

public sealed record FreightElevatorLogObserved(
	DateTimeOffset ObservedAt,
	GameFreightElevatorStage Stage,
	int? SplitCount = null,
	int? RemainingStackCount = null,
	int? RequestEntityCount = null) : GameEvent(ObservedAt);
