/*
 * Approve or reject decision on an observation, numbered from 1 so zero matches neither.
 */
namespace RalveFen.Core.GameRecording;

public enum GameObservationDecision
{
  Approve = 1,
  Reject = 2,
}
