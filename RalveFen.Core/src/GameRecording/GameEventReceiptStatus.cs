/*
 * Result given for a received game event: stored, duplicate, needs review, not permitted or
 * invalid.
 */
namespace RalveFen.Core.GameRecording;

public enum GameEventReceiptStatus
{
  Stored,
  Duplicate,
  NeedsReview,
  NotPermitted,
  Invalid,
}
