/*
 * Pairing state of a game device: pending, linked or unavailable; Pending is the default.
 */
namespace RalveFen.Core.GameRecording;

public enum GameDevicePairingStatus
{
  Pending,
  Linked,
  Unavailable,
}
