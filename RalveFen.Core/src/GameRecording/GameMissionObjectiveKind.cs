/*
 * Kinds of mission objective: pickup, dropoff, phase, or any other.
 */
namespace RalveFen.Core.GameRecording;

public enum GameMissionObjectiveKind
{
  Pickup,
  Dropoff,
  Phase,
  Other,
}
