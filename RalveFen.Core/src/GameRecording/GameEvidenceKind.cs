/*
 * Type of evidence behind a recorded fact; the zero default is Unknown.
 */
namespace RalveFen.Core.GameRecording;

public enum GameEvidenceKind
{
  Unknown,
  LogEvent,
  TelemetrySample,
  TerminalReading,
  CorrelatedTransaction,
  ProviderReport,
  ProviderEstimate,
  ManualObservation,
}
