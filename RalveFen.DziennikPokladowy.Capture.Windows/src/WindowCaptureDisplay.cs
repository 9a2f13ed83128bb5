/*
 * Finds the monitor a window is on and matches its handle against every DXGI output on every
 * adapter to read that output's colour space. A window on no monitor gives default, with Monitor
 * 0. An unmatched monitor, an output without IDXGIOutput6, or a caught DXGI failure gives the
 * monitor with a null colour space.
 */
using System.Runtime.InteropServices;
using System.Threading;
using Vortice.DXGI;
using SharpGen.Runtime;

namespace RalveFen.DziennikPokladowy.Capture.Windows;
internal readonly record struct WindowCaptureDisplay(nint Monitor, ColorSpaceType? ColorSpace)
{
    /// <summary>
    /// A null colour space compares unequal, so an unknown display is not reported as SDR.
    /// </summary>
    internal bool IsSdr => ColorSpace == ColorSpaceType.RgbFullG22NoneP709;
    [DllImport("user32.dll")] private static extern nint MonitorFromWindow(nint hwnd, uint flags);
    internal static WindowCaptureDisplay Read(nint window)
    {
        var monitor = MonitorFromWindow(window, 0); // MONITOR_DEFAULTTONULL
        if (monitor == 0)
            return default;
        try
        {
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            // Enumeration stops at the first index that fails, which ends the scan once adapters
            // run out.
            for (uint adapterIndex = 0; factory.EnumAdapters1(adapterIndex, out var adapter).Success; adapterIndex++)
            using (adapter)
            {
                for (uint outputIndex = 0; adapter.EnumOutputs(outputIndex, out var output).Success; outputIndex++)
                using (output)
                {
                    if (output.Description.Monitor != monitor)
                        continue;
                    // Null when the output lacks this interface, which leaves ColorSpace null.
                    using var extended = output.QueryInterfaceOrNull<IDXGIOutput6>();
                    return new(monitor, extended?.Description1.ColorSpace);
                }
            }
        }
        catch (Exception ex) when (ex is SharpGenException or COMException) { }
        // No readable colour space.
        return new(monitor, null);
    }
}
