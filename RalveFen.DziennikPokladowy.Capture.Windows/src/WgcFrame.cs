using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using WinRT;
using global::Windows.Foundation;
using global::Windows.Graphics;
using global::Windows.Graphics.Capture;
using global::Windows.Graphics.DirectX;
using global::Windows.Graphics.DirectX.Direct3D11;

namespace RalveFen.DziennikPokladowy.Capture.Windows;

internal static partial class WgcFrame
{
    [LibraryImport("d3d11.dll")]
    private static partial int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);

    internal static async Task<(DateTimeOffset Moment, byte[] Png)?> CaptureAsync(nint hwnd, int paletteBits, Func<bool> canAcquire, CancellationToken token)
    {
        var item = ItemForWindow(hwnd);
        var size = item.Size;
        // The pixel-count cap is tighter than the 8192x4320 side limits.
        if (size.Width < 64 || size.Height < 64 || size.Width > 8192 || size.Height > 4320 || (long)size.Width * size.Height > 8847360)
            return null;
        // canAcquire is polled before device setup, before start, after arrival and after
        // encoding; any false drops the frame.
        if (!canAcquire())
            return null;
        // Read per capture: a window can move to an HDR monitor without recreating it.
        var display = WindowCaptureDisplay.Read(hwnd);
        var pixel = display.IsSdr ? DirectXPixelFormat.B8G8R8A8UIntNormalized : DirectXPixelFormat.R16G16B16A16Float;
        // The device is created per capture, because the pixel format follows the display read
        // just above.
        using var direct = D3D11.D3D11CreateDevice(DriverType.Hardware, DeviceCreationFlags.BgraSupport, [FeatureLevel.Level_11_0]);
        using var winrt = ProjectDevice(direct);
        // The free-threaded pool raises FrameArrived off the caller's thread, so closed is written
        // with Interlocked and read with Volatile.
        using var pool = Direct3D11CaptureFramePool.CreateFreeThreaded(winrt, pixel, 1, size);
        using var session = pool.CreateCaptureSession(item);
        session.IsCursorCaptureEnabled = false;
        // Continuations run asynchronously so the awaiting code never runs inside a capture event
        // handler.
        var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var closed = 0;
        void Arrived(Direct3D11CaptureFramePool _, object __) => ready.TrySetResult();
        void ItemClosed(GraphicsCaptureItem _, object __) { Interlocked.Exchange(ref closed, 1); ready.TrySetResult(); }
        item.Closed += ItemClosed; pool.FrameArrived += Arrived;
        try
        {
            if (!canAcquire())
                return null;
            // The timestamp is taken before capture starts.
            var moment = DateTimeOffset.UtcNow;
            session.StartCapture();
            await ready.Task.WaitAsync(token).ConfigureAwait(false);
            if (Volatile.Read(in closed) != 0 || !canAcquire())
                return null;
            using var frame = pool.TryGetNextFrame();
            // A content size differing from the starting item size means the window resized.
            if (frame is null || frame.ContentSize.Width != size.Width || frame.ContentSize.Height != size.Height)
                return null;
            using var surface = frame.Surface;
            using var source = GetTexture(surface);
            var description = source.Description;
            if (description.Width != (uint)size.Width ||
                description.Height != (uint)size.Height ||
                description.Format != (display.IsSdr ? Vortice.DXGI.Format.B8G8R8A8_UNorm : Vortice.DXGI.Format.R16G16B16A16_Float))
                return null;
            description.BindFlags = BindFlags.None;
            description.Usage = ResourceUsage.Staging;
            description.CPUAccessFlags = CpuAccessFlags.Read;
            description.MiscFlags = ResourceOptionFlags.None;
            using var staging = direct.CreateTexture2D(description);
            using var context = direct.ImmediateContext;
            context.CopyResource(staging, source);
            var mapped = context.Map(staging, 0, MapMode.Read, 0);
            byte[]? png;
            // Unmap runs even when encoding throws on cancellation.
            try { png = EncodeMapped(mapped, size.Width, size.Height, display.IsSdr, paletteBits, token); }
            finally { context.Unmap(staging, 0); }
            if (png is null)
                return null;
            var handedOver = false;
            try
            {
                // A close, resize or change of monitor or colour space during encoding discards
                // the result.
                if (Volatile.Read(in closed) != 0 || item.Size.Width != size.Width || item.Size.Height != size.Height || !canAcquire() || WindowCaptureDisplay.Read(hwnd) != display)
                    return null;
                handedOver = true;
                return (moment, png);
            }
            finally { if (!handedOver) CryptographicOperations.ZeroMemory(png); }
        }
        finally { pool.FrameArrived -= Arrived; item.Closed -= ItemClosed; }
    }
    private static unsafe byte[]? EncodeMapped(MappedSubresource mapped, int width, int height, bool sdr, int bits, CancellationToken ct)
    {
        var rowPitch = checked((int)mapped.RowPitch);
        if (sdr)
        {
            if (rowPitch < width * 4) return null;
            return TerminalPng.EncodeBgra(new((byte*)mapped.DataPointer, checked(rowPitch * height)), width, height, rowPitch, bits, ct);
        }
        // Half-float rows need 8 bytes per pixel and an even pitch, because stride is passed in
        // ushort units.
        if (rowPitch < width * 8 || rowPitch % 2 != 0) return null;
        return TerminalPng.Encode(new((ushort*)mapped.DataPointer, checked(rowPitch / 2 * height)), width, height, rowPitch / 2, bits, ct);
    }
    private static IDirect3DDevice ProjectDevice(ID3D11Device device)
    {
        using var dxgi = device.QueryInterface<Vortice.DXGI.IDXGIDevice>();
        Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgi.NativePointer, out var raw));
        try { return MarshalInterface<IDirect3DDevice>.FromAbi(raw); }
        finally { Marshal.Release(raw); }
    }
}
