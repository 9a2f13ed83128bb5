/*
 * Units a cargo quantity may be given in; the zero default is Unknown.
 */
namespace RalveFen.Core.GameRecording;

public enum GameCargoUnit
{
  Unknown,
  Scu,
  CentiScu,
  Entity,
  Box,
}
