namespace RalveFen.DziennikPokladowy.Capture;

/// <summary>
/// The PNG bytes are zeroed after upload in CaptureAndSendAsync, so copy them before keeping them.
/// </summary>
public sealed record CapturedTerminalCrop(
    byte[] Png,
    int Width,
    int Height);
