/*
 * Data shapes for image processing: a job names the source file, output folder, kind and phase; a
 * result lists the produced variants; a response carries either an image or an error code.
 */
namespace RalveFen.Core.Imaging;

public sealed record ImageProcessingJob(
    string SourcePath,
    string OutputDirectory,
    string SourceSha256,
    string Kind,
    string Phase,
    bool LargestOnly = false,
    ImageTransform? Transform = null);

public sealed record ProcessedImage(
    string Recipe,
    string SourceSha256,
    string SourceFormat,
    int Width,
    int Height,
    bool HasAlpha,
    IReadOnlyList<ProcessedVariant> Variants,
    int Frames = 1,
    bool UsesSource = false,
    string? Decision = null);

public sealed record ProcessedVariant(string FileName, string Format, int Width, int Height, long Bytes, string Sha256);
public sealed record ImageProcessingResponse(ProcessedImage? Image, string? ErrorCode);
/// <summary>
/// Code holds the same string passed as the message, so callers can read the error code without
/// parsing Message.
/// </summary>
public sealed class ImageProcessingException : Exception { public ImageProcessingException(string code) : base(code) => Code = code; public string Code { get; } }
