using System.Buffers.Binary;
using System.IO.Compression;

namespace RalveFen.DziennikPokladowy.Capture.Windows;

internal static partial class TerminalPng
{
    /// <summary>
    /// The protocol's byte cap (GameTerminalEvidenceProtocol.MaximumBytes): a larger PNG counts as
    /// an encoding failure, so EncodeFrame retries smaller.
    /// </summary>
    private const int MaximumBytes = 512 * 1024;

    /// <summary>
    /// Samples the source at output size (as HasHighlights does), cuts the 5:5:5 colour histogram
    /// into at most 2^bits boxes along their widest channel at the pixel median, and writes an
    /// indexed PNG: 4-bit indices for 16 colours, 8-bit otherwise. Returns null when the PNG
    /// would exceed the protocol's size.
    /// </summary>
    private static byte[]? Quantize(ReadOnlySpan<ushort> rgbaHalf, ReadOnlySpan<byte> bgra, int stride, int sourceWidth, int sourceHeight, int width, int height, int bits, byte[]? transfer, CancellationToken ct)
    {
        var bins = new ushort[width * height];
        var counts = new int[1 << 15];
        var sums = new long[3 << 15];
        for (var y = 0; y < height; y++)
        {
            ct.ThrowIfCancellationRequested();
            var start = y * sourceHeight / height * stride;
            for (var x = 0; x < width; x++)
            {
                var offset = start + x * sourceWidth / width * 4;
                int r, g, b;
                if (transfer is null) { b = bgra[offset]; g = bgra[offset + 1]; r = bgra[offset + 2]; }
                else { r = transfer[rgbaHalf[offset]]; g = transfer[rgbaHalf[offset + 1]]; b = transfer[rgbaHalf[offset + 2]]; }
                var bin = (r >> 3) << 10 | (g >> 3) << 5 | b >> 3;
                bins[y * width + x] = (ushort)bin;
                counts[bin]++;
                sums[bin * 3] += r; sums[bin * 3 + 1] += g; sums[bin * 3 + 2] += b;
            }
        }
        var used = new List<int>();
        for (var bin = 0; bin < counts.Length; bin++) if (counts[bin] > 0) used.Add(bin);
        var order = used.ToArray();
        var boxes = new List<(int Start, int End)> { (0, order.Length) };
        while (boxes.Count < 1 << bits)
        {
            // The box holding the most pixels among those with two or more colours is cut next.
            var pick = -1;
            long most = 0;
            for (var i = 0; i < boxes.Count; i++)
            {
                if (boxes[i].End - boxes[i].Start < 2) continue;
                long pixels = 0;
                for (var j = boxes[i].Start; j < boxes[i].End; j++) pixels += counts[order[j]];
                if (pixels > most) { most = pixels; pick = i; }
            }
            if (pick < 0) break;
            var (first, end) = boxes[pick];
            var shift = 0;
            var widest = -1;
            foreach (var channel in (ReadOnlySpan<int>)[10, 5, 0])
            {
                int low = 31, high = 0;
                for (var j = first; j < end; j++) { var value = order[j] >> channel & 31; low = Math.Min(low, value); high = Math.Max(high, value); }
                if (high - low > widest) { widest = high - low; shift = channel; }
            }
            order.AsSpan(first, end - first).Sort((a, b) => (a >> shift & 31).CompareTo(b >> shift & 31));
            var cut = first + 1;
            for (long seen = counts[order[first]]; cut < end - 1 && seen * 2 < most; cut++) seen += counts[order[cut]];
            boxes[pick] = (first, cut);
            boxes.Add((cut, end));
        }
        var palette = new byte[boxes.Count * 3];
        var index = new byte[1 << 15];
        for (var i = 0; i < boxes.Count; i++)
        {
            long pixels = 0, r = 0, g = 0, b = 0;
            for (var j = boxes[i].Start; j < boxes[i].End; j++)
            {
                var bin = order[j];
                index[bin] = (byte)i;
                pixels += counts[bin]; r += sums[bin * 3]; g += sums[bin * 3 + 1]; b += sums[bin * 3 + 2];
            }
            palette[i * 3] = (byte)(r / pixels); palette[i * 3 + 1] = (byte)(g / pixels); palette[i * 3 + 2] = (byte)(b / pixels);
        }
        var depth = bits <= 4 ? 4 : 8;
        var rowBytes = (width * depth + 7) / 8;
        using var compressed = new MemoryStream();
        using (var zlib = new ZLibStream(compressed, CompressionLevel.SmallestSize, leaveOpen: true))
        {
            var row = new byte[rowBytes + 1];
            for (var y = 0; y < height; y++)
            {
                ct.ThrowIfCancellationRequested();
                // Filter type 0 (None) leads each row; 4-bit indices fill the high nibble first.
                Array.Clear(row);
                for (var x = 0; x < width; x++)
                {
                    var entry = index[bins[y * width + x]];
                    if (depth == 8) row[1 + x] = entry;
                    else row[1 + x / 2] |= (byte)(x % 2 == 0 ? entry << 4 : entry);
                }
                zlib.Write(row);
            }
        }
        var total = 8 + 12 + 13 + 12 + palette.Length + 12 + compressed.Length + 12;
        if (total > MaximumBytes) return null;
        var png = new byte[total];
        var output = png.AsSpan();
        ReadOnlySpan<byte> signature = [137, 80, 78, 71, 13, 10, 26, 10];
        signature.CopyTo(output);
        output = output[8..];
        Span<byte> header = stackalloc byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header[4..], height);
        // Bit depth, colour type 3 (indexed), then compression, filter and interlace methods 0.
        header[8] = (byte)depth;
        header[9] = 3;
        header[10] = header[11] = header[12] = 0;
        WriteChunk(ref output, "IHDR"u8, header);
        WriteChunk(ref output, "PLTE"u8, palette);
        WriteChunk(ref output, "IDAT"u8, compressed.GetBuffer().AsSpan(0, (int)compressed.Length));
        WriteChunk(ref output, "IEND"u8, default);
        return png;
    }
}
