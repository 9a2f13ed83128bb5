/*
 * Cargo handled manually or automatically; Manual is the zero default value.
 */
namespace RalveFen.Core.GameRecording;

public enum GameCargoHandling
{
  Manual,
  Automatic,
}
