/*
 * How a mission ended: completed or abandoned; Completed is the default.
 */
namespace RalveFen.Core.GameRecording;

public enum GameMissionOutcome
{
  Completed,
  Abandoned,
}
