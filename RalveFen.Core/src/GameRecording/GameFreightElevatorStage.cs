/*
 * Stages of a freight elevator operation, from a stack split request to an open idle platform.
 */
namespace RalveFen.Core.GameRecording;

public enum GameFreightElevatorStage
{
  StackSplitRequested,
  StackSplitSucceeded,
  UnstowRequested,
  PlatformRaising,
  PlatformOpenIdle,
}
