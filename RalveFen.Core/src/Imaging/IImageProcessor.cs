/*
 * Declares one asynchronous call that turns an image processing job into a processed image.
 */
namespace RalveFen.Core.Imaging;

public interface IImageProcessor
{
    Task<ProcessedImage> ProcessAsync(ImageProcessingJob job, CancellationToken ct = default);
}
