/*
 * Status of a recorded cargo operation: observed, confirmed or rejected; default Observed.
 */
namespace RalveFen.Core.GameRecording;

public enum GameCargoOperationStatus
{
  Observed,
  Confirmed,
  Rejected,
}
