namespace RalveFen.Core.GameRecording;

/// <summary>
/// Parsed is zero, so an unset read status reads as Parsed.
/// </summary>
public enum GameEventReadStatus
{
  Parsed,
  InvalidEnvelope,
  UnsupportedVersion,
  UnrecognizedPayload,
}
