/*
 * Landing gear states numbered 1 to 4, so a zero default names no state.
 */
namespace RalveFen.Core.GameRecording;

public enum GameLandingGearState
{
  Retracted = 1,
  Deploying = 2,
  Deployed = 3,
  Retracting = 4,
}
