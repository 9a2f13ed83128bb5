/*
 * Bit flags for device permissions that combine with OR; All sets each of the four defined bits.
 */
namespace RalveFen.Core.GameRecording;

[Flags]
public enum GameDeviceScopes
{
  None = 0,
  PrivateHistory = 1 << 0,
  ActiveShip = 1 << 1,
  MarketReports = 1 << 2,
  TerminalCapture = 1 << 3,
  All = PrivateHistory | ActiveShip | MarketReports | TerminalCapture,
}
