/*
 * Route path and message method names for the companion device status channel.
 */
namespace RalveFen.Core.GameRecording;

public static class GameDeviceStatusChannel
{
  public const string Route = "/hubs/companion/status";
  public const string RevokedMethod = "DeviceRevoked";
  public const string UpdateRequestedMethod = "CheckRecorderUpdate";
}
