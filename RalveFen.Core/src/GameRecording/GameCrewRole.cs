/*
 * A character's role aboard a ship, or on foot; OnFoot is the default.
 */
namespace RalveFen.Core.GameRecording;

public enum GameCrewRole
{
  OnFoot,
  Pilot,
  Crew,
  CoPilot,
  Passenger,
}
