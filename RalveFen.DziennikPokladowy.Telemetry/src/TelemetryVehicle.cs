/*
 * Immutable snapshot of one ship's telemetry state, with null where a value is absent.
 */
using RalveFen.Core.GameRecording;

namespace RalveFen.DziennikPokladowy.Telemetry;

internal readonly record struct TelemetryVehicle(GameEntityReference Ship, bool IsSpaceship, bool? Engines, bool? Landed, GameLandingGearState? Gear, double? Speed, double? RadarAltitude);
