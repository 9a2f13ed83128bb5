/*
 * Turns one captured frame, either half-float RGBA or 8-bit BGRA, into an encoded image no larger
 * than 1600×900, keeping the aspect ratio. Both entry points share one validate, scale and retry
 * path, and they differ only in which span is filled. For half floats, a sparse scan at output
 * resolution first decides whether values above 1.0 exist, and that picks the plain or the
 * highlight-compressing lookup table. A null from Quantize shrinks both sides to three quarters
 * and tries again, until a side reaches zero.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.IO.Hashing;

namespace RalveFen.DziennikPokladowy.Capture.Windows;

// Encodes at bounded dimensions from the native WGC frame. SDR encodes BGRA; HDR half floats are tone-mapped per pixel.
// Highlight detection runs before conversion, so SDR costs no transform.
// An encoding failure encodes a smaller frame; never upscale or forward native 4K+ pixels.
internal static partial class TerminalPng
{
    internal static byte[]? Encode(ReadOnlySpan<ushort> rgbaHalf, int sourceWidth, int sourceHeight, int stride, int bits, CancellationToken ct) =>
        EncodeFrame(rgbaHalf, default, sourceWidth, sourceHeight, stride, bits, ct);
    internal static byte[]? EncodeBgra(ReadOnlySpan<byte> bgra, int sourceWidth, int sourceHeight, int stride, int bits, CancellationToken ct) =>
        EncodeFrame(default, bgra, sourceWidth, sourceHeight, stride, bits, ct);
    private static byte[]? EncodeFrame(ReadOnlySpan<ushort> rgbaHalf, ReadOnlySpan<byte> bgra, int sourceWidth, int sourceHeight, int stride, int bits, CancellationToken ct)
    {
        // Only one span is non-empty, so the larger length is the real buffer. Stride counts span
        // elements, which must be at least four per pixel.
        if (sourceWidth <= 0 || sourceHeight <= 0 || bits is < 4 or > 8 || stride < sourceWidth * 4L || (long)sourceHeight * stride > Math.Max(rgbaHalf.Length, bgra.Length)) return null;
        // A 3840×2160 source gives 0.4167 on both axes, so 1600×900. A source smaller than the box
        // keeps scale 1.
        var scale = Math.Min(1.0, Math.Min(1600d / sourceWidth, 900d / sourceHeight));
        var width = Math.Max(1, (int)(sourceWidth * scale));
        var height = Math.Max(1, (int)(sourceHeight * scale));
        byte[]? transfer = null;
        if (bgra.IsEmpty) transfer = HasHighlights(rgbaHalf, stride, sourceWidth, sourceHeight, width, height, ct) ? HdrToSrgb : Srgb;
        while (width > 0 && height > 0)
        {
            var image = Quantize(rgbaHalf, bgra, stride, sourceWidth, sourceHeight, width, height, bits, transfer, ct);
            if (image is not null) return image;
            // After 1600×900 come 1200×675 and then 900×506. Integer division ends the loop once a
            // side truncates to 0.
            width = width * 3 / 4;
            height = height * 3 / 4;
        }
        return null;
    }
    private static bool HasHighlights(ReadOnlySpan<ushort> rgba, int stride, int sourceWidth, int sourceHeight, int width, int height, CancellationToken ct)
    {
        for (var y = 0; y < height; y++)
        {
            ct.ThrowIfCancellationRequested();
            // Source rows and columns are sampled on the output grid, so the scan costs
            // width×height reads, not the full source.
            var row = rgba[(y * sourceHeight / height * stride)..];
            for (var x = 0; x < width; x++)
            {
                var offset = x * sourceWidth / width * 4;
                var channel = row[offset];
                // In IEEE half floats, 0x3c00 is 1.0 and 0x7c00 is infinity. This range is
                // positive finite values above 1.0, and sign-bit values are excluded. Alpha is not
                // checked.
                if (channel is > 0x3c00 and < 0x7c00) return true;
                channel = row[offset + 1];
                if (channel is > 0x3c00 and < 0x7c00) return true;
                channel = row[offset + 2];
                if (channel is > 0x3c00 and < 0x7c00) return true;
            }
        }
        return false;
    }
    private static byte[] MakeTransferTable(bool hdr)
    {
        var table = new byte[1 << 16];
        // Only positive finite halves get an entry. Infinity, NaN and all negative bit patterns
        // stay 0.
        for (ushort raw = 0; raw < 0x7c00; raw++)
        {
            var linear = (double)BitConverter.UInt16BitsToHalf(raw);
            if (hdr && linear > 0.75)
            {
                // roll excess highlights off asymptotically
                var over = linear - 0.75;
                // For linear 1.75, over is 1 and the result is 0.95. Output approaches 1.0 without
                // reaching it.
                linear = 0.75 + 0.25 * over / (0.25 + over);
            }
            var encoded = linear <= 0.0031308 ? 12.92 * linear : 1.055 * Math.Pow(linear, 1 / 2.4) - 0.055;
            table[raw] = (byte)Math.Round(Math.Min(1, encoded) * 255);
        }
        return table;
    }

    private static readonly byte[] Srgb = MakeTransferTable(false), HdrToSrgb = MakeTransferTable(true);
    /// <summary>
    /// The chunk is written as a big-endian length, a 4-byte type, the data, and a CRC-32 over type
    /// plus data. The caller's span must hold 12 + data.Length bytes, and it is then advanced past
    /// the chunk.
    /// </summary>
    private static void WriteChunk(ref Span<byte> output, ReadOnlySpan<byte> type, scoped ReadOnlySpan<byte> data)
    {
        BinaryPrimitives.WriteInt32BigEndian(output, data.Length);
        type.CopyTo(output[4..]);
        data.CopyTo(output[8..]);
        BinaryPrimitives.WriteUInt32BigEndian(output[(8 + data.Length)..], Crc32.HashToUInt32(output.Slice(4, 4 + data.Length)));
        output = output[(12 + data.Length)..];
    }
}
