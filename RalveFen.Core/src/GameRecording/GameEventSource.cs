/*
 * Where a recorded game event came from; Unknown is the zero default.
 */
namespace RalveFen.Core.GameRecording;

public enum GameEventSource
{
  Unknown,
  GameLog,
  LocalTelemetry,
  TerminalCapture,
  ManualReport,
  Uex,
  ScTradeTools,
  LocalProcess,
  StarCitizenWiki,
}
