using System.Buffers.Binary;
using System.IO.Compression;
using System.IO.Hashing;
using RalveFen.DziennikPokladowy.Capture.Windows;

namespace RalveFen.DziennikPokladowy.Capture.Tests;

public class TerminalPngTests
{
    /// <summary>Reads an indexed PNG, checking every chunk's CRC; returns size, depth, palette and rows of indices.</summary>
    internal static (int Width, int Height, int Depth, byte[] Palette, byte[][] Rows) Decode(byte[] png)
    {
        // The fixed eight-byte PNG signature.
        Assert.Equal(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, png[..8]);
        var chunks = new List<(string Type, byte[] Data)>();
        for (var at = 8; at < png.Length;)
        {
            // Each chunk is a 4-byte length, a 4-byte type, the data and a CRC over type plus
            // data, so the next chunk starts 12 + length bytes on.
            var length = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(at));
            var body = png.AsSpan(at + 4, 4 + length);
            Assert.Equal(Crc32.HashToUInt32(body), BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(at + 8 + length)));
            chunks.Add((System.Text.Encoding.ASCII.GetString(body[..4]), body[4..].ToArray()));
            at += 12 + length;
        }
        // Ancillary chunks (lower-case first letter) are skipped; IDAT may be split.
        chunks.RemoveAll(chunk => char.IsLower(chunk.Type[0]));
        // Distinct keeps first appearance, so this checks the order IHDR, PLTE, IDAT, IEND and
        // that no other critical chunk appears.
        Assert.Equal(["IHDR", "PLTE", "IDAT", "IEND"], chunks.Select(chunk => chunk.Type).Distinct());
        var header = chunks[0].Data;
        int width = BinaryPrimitives.ReadInt32BigEndian(header), height = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(4)), depth = header[8];
        // Colour type 3 is indexed colour.
        Assert.Equal(3, header[9]);
        using var inflated = new MemoryStream();
        var idat = chunks.Where(chunk => chunk.Type == "IDAT").SelectMany(chunk => chunk.Data).ToArray();
        using (var zlib = new ZLibStream(new MemoryStream(idat), CompressionMode.Decompress)) zlib.CopyTo(inflated);
        // At 4 bits two pixels share a byte, so 1500 px take 750 bytes. Each row is also prefixed
        // by one filter byte.
        var rowBytes = (width * depth + 7) / 8;
        var data = inflated.ToArray();
        Assert.Equal((rowBytes + 1) * height, data.Length);
        var rows = new byte[height][];
        for (var y = 0; y < height; y++)
        {
            // Filter type 0 must be used, so the indices can be read directly.
            Assert.Equal(0, data[y * (rowBytes + 1)]);
            // At 4 bits the high nibble holds the left pixel.
            rows[y] = Enumerable.Range(0, width).Select(x => depth == 8
                ? data[y * (rowBytes + 1) + 1 + x]
                : (byte)(data[y * (rowBytes + 1) + 1 + x / 2] >> (x % 2 == 0 ? 4 : 0) & 15)).ToArray();
        }
        // With ancillary chunks removed, chunks[1] is PLTE.
        return (width, height, depth, chunks[1].Data, rows);
    }

    /// <summary>
    /// Builds an opaque BGRA frame, 4 bytes per pixel, packed with no row padding.
    /// </summary>
    static byte[] Frame(int width, int height, Func<int, int, (byte R, byte G, byte B)> pixel)
    {
        var bgra = new byte[width * height * 4];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var (r, g, b) = pixel(x, y);
                new[] { b, g, r, (byte)255 }.CopyTo(bgra, (y * width + x) * 4);
            }
        return bgra;
    }

    /// <summary>
    /// Bits 6 gives depth 8, since PNG has no 6-bit depth.
    /// </summary>
    [Theory]
    [InlineData(4, false, 4)]
    [InlineData(6, false, 8)]
    [InlineData(8, true, 8)]
    public void Encode_scales_a_frame_into_an_indexed_png_within_the_policy_bits(int bits, bool halfFloats, int depth)
    {
        // A 2000x1200 gradient fits 1600x900 at scale 0.75: 1500x900.
        const int width = 2000, height = 1200;
        var bgra = Frame(width, height, (x, y) => ((byte)(x * 255 / width), (byte)(y * 255 / height), (byte)((x + y) % 256)));
        byte[]? png;
        if (halfFloats)
        {
            // Linear values up to 2.0 carry highlights, so the HDR roll-off table is chosen.
            var half = bgra.Chunk(4).SelectMany(p => new[] { p[2], p[1], p[0], (byte)255 })
                .Select(value => BitConverter.HalfToUInt16Bits((Half)(value / 127.5))).ToArray();
            png = TerminalPng.Encode(half, width, height, width * 4, bits, CancellationToken.None);
        }
        else png = TerminalPng.EncodeBgra(bgra, width, height, width * 4, bits, CancellationToken.None);

        var image = Decode(png!);
        Assert.Equal((1500, 900, depth), (image.Width, image.Height, image.Depth));
        // The gradient must keep at least two colours.
        Assert.InRange(image.Palette.Length / 3, 2, 1 << bits);
        Assert.All(image.Rows, row => Assert.All(row, index => Assert.True(index < image.Palette.Length / 3)));
        // 512 KiB is the largest PNG the encoder may return.
        Assert.True(png!.Length <= 512 * 1024);
    }

    [Fact]
    public void Encode_keeps_flat_colours_exactly_and_does_not_upscale()
    {
        // Two flat colours must survive quantization unchanged. At 100x64 the frame is below the
        // box, so it is not rescaled.
        var bgra = Frame(100, 64, (x, _) => x < 50 ? ((byte)200, (byte)30, (byte)10) : ((byte)5, (byte)90, (byte)250));
        var image = Decode(TerminalPng.EncodeBgra(bgra, 100, 64, 400, 4, CancellationToken.None)!);
        Assert.Equal((100, 64), (image.Width, image.Height));
        byte[] Colour(int x) => image.Palette.AsSpan(image.Rows[10][x] * 3, 3).ToArray();
        Assert.Equal(new byte[] { 200, 30, 10 }, Colour(0));
        Assert.Equal(new byte[] { 5, 90, 250 }, Colour(99));
    }

    [Fact]
    public void Encode_retries_at_three_quarters_until_the_png_fits_the_protocol()
    {
        // Noise does not compress: 1600x900 and 1200x675 at 256 colours exceed 512 KiB.
        var random = new Random(7);
        var bgra = Frame(1600, 900, (_, _) => ((byte)random.Next(256), (byte)random.Next(256), (byte)random.Next(256)));
        var png = TerminalPng.EncodeBgra(bgra, 1600, 900, 6400, 8, CancellationToken.None)!;
        var image = Decode(png);
        // 1200x675 at 0.75 gives 900x506.25, stored as 900x506.
        Assert.Equal((900, 506), (image.Width, image.Height));
        Assert.True(png.Length <= 512 * 1024);
    }

    /// <summary>
    /// Refused: 3 bits, a stride of 255 below 64 × 4 = 256, and a height of 65 that needs more
    /// bytes than the buffer holds.
    /// </summary>
    [Theory]
    [InlineData(64, 64, 256, 3)]
    [InlineData(64, 64, 255, 8)]
    [InlineData(64, 65, 256, 8)]
    public void Encode_refuses_bits_or_sizes_outside_the_frame(int width, int height, int stride, int bits) =>
        Assert.Null(TerminalPng.EncodeBgra(new byte[64 * 64 * 4], width, height, stride, bits, CancellationToken.None));
}
