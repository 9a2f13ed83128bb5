/*
 * Flight state changes of a ship: taking off or landing.
 */
namespace RalveFen.Core.GameRecording;

public enum GameFlightChange
{
  TookOff,
  Landed,
}
