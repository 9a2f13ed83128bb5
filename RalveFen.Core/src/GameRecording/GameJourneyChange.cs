/*
 * Travel milestones: route planned, quantum arrival and landing.
 */
namespace RalveFen.Core.GameRecording;

public enum GameJourneyChange
{
  RoutePlanned,
  QuantumArrived,
  Landed,
}
