/*
 * Records describing one file of a reading work and, optionally, its stored image, with source
 * metadata, output size, and full and thumbnail variants.
 */
using System;

namespace RalveFen.Core.Reading;

public sealed record ReadingWorkFile(string Key, string Name, string State, string Stage, string Error, ReadingWorkImage? Image = null);

public sealed record ReadingWorkImage(Guid Id, Guid SourceId, string? SourceContentType, long? SourceBytes, int? SourceWidth, int? SourceHeight,
	string? ContentType, long? Bytes, int Width, int Height, bool UsesSource, string Decision, ReadingStoredImageVariant Full, ReadingStoredImageVariant Thumbnail)
{
}
