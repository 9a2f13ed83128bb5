/*
 * Holds an actor's crew role and balance, either of which may be unknown.
 */
using RalveFen.Core.GameRecording;

namespace RalveFen.DziennikPokladowy.Telemetry;

internal readonly record struct TelemetryActor(GameCrewRole? Role, long? Balance);
