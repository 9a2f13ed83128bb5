/*
 * Chooses which image variants to convert (display, full, thumbnail), each optionally with its own
 * transform.
 */
using RalveFen.Core.Imaging;

namespace RalveFen.Core.Reading;

public sealed record ReadingImageTargets(
    bool Display = true,
    ImageTransform? Full = null,
    ImageTransform? Thumbnail = null)
{
    public void Validate()
    {
        // The all-off case is rejected before any transform is checked, so an empty selection
        // fails first.
        if (!Display && Full is null && Thumbnail is null)
            throw new ArgumentException("Wybierz wariant do konwersji.");
        Full?.Validate();
        Thumbnail?.Validate();
    }
}
