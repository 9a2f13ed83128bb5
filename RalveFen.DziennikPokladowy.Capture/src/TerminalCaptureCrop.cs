/*
 * Describes a rectangle cut from a captured frame and says whether it is a usable crop.
 */
namespace RalveFen.DziennikPokladowy.Capture;

public readonly record struct TerminalCaptureCrop(
    int FrameWidth,
    int FrameHeight,
    int X,
    int Y,
    int Width,
    int Height)
{
    /// <summary>
    /// A crop that covers the whole frame fails the last clause. For example, 800x600 at 0,0 on an
    /// 800x600 frame is invalid.
    /// </summary>
    public bool IsValid =>
        FrameWidth is >= 64 and <= 4096 &&
        FrameHeight is >= 64 and <= 2160 &&
        X >= 0 && Y >= 0 && X < FrameWidth && Y < FrameHeight &&
        Width is > 0 and <= 1920 &&
        Height is > 0 and <= 1920 &&
        Width * Height <= 1_500_000 &&
        Width <= FrameWidth - X &&
        Height <= FrameHeight - Y &&
        (Width < FrameWidth || Height < FrameHeight);
}
