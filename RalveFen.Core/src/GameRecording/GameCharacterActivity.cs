/*
 * Character life and seat events from the game, such as spawning, dying or entering a seat.
 */
namespace RalveFen.Core.GameRecording;

public enum GameCharacterActivity
{
  Spawned,
  Died,
  EnteredSeat,
  LeftSeat,
  Respawned,
  Downed,
}
