using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using WinRT;
using global::Windows.Graphics.Capture;
using global::Windows.Graphics.DirectX.Direct3D11;

namespace RalveFen.DziennikPokladowy.Capture.Windows;

internal static partial class WgcFrame
{
    /// <summary>IGraphicsCaptureItemInterop, the desktop interop face of the item's activation factory.</summary>
    private static readonly Guid CaptureItemInterop = new("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356");
    /// <summary>IGraphicsCaptureItem, the interface CreateForWindow is asked for.</summary>
    private static readonly Guid CaptureItem = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");
    /// <summary>IDirect3DDxgiInterfaceAccess, which a WinRT Direct3D surface exposes over its DXGI resource.</summary>
    private static readonly Guid DxgiInterfaceAccess = new("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1");

    /// <summary>
    /// Calls IGraphicsCaptureItemInterop::CreateForWindow (vtable slot 3, after IUnknown's three).
    /// A failed HRESULT, e.g. for a closed window, throws.
    /// </summary>
    private static unsafe GraphicsCaptureItem ItemForWindow(nint hwnd)
    {
        var factory = ActivationFactory.Get("Windows.Graphics.Capture.GraphicsCaptureItem");
        Marshal.ThrowExceptionForHR(Marshal.QueryInterface(factory.ThisPtr, in CaptureItemInterop, out var interop));
        try
        {
            var iid = CaptureItem;
            nint raw;
            var create = (delegate* unmanaged[Stdcall]<nint, nint, Guid*, nint*, int>)(*(void***)interop)[3];
            Marshal.ThrowExceptionForHR(create(interop, hwnd, &iid, &raw));
            try { return GraphicsCaptureItem.FromAbi(raw); }
            finally { Marshal.Release(raw); }
        }
        finally { Marshal.Release(interop); }
    }

    /// <summary>
    /// Calls IDirect3DDxgiInterfaceAccess::GetInterface (slot 3) for ID3D11Texture2D. The returned
    /// reference is owned by the Vortice wrapper, which releases it on dispose.
    /// </summary>
    private static unsafe ID3D11Texture2D GetTexture(IDirect3DSurface surface)
    {
        var abi = MarshalInterface<IDirect3DSurface>.FromManaged(surface);
        try
        {
            Marshal.ThrowExceptionForHR(Marshal.QueryInterface(abi, in DxgiInterfaceAccess, out var access));
            try
            {
                var iid = typeof(ID3D11Texture2D).GUID;
                nint texture;
                var get = (delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)(*(void***)access)[3];
                Marshal.ThrowExceptionForHR(get(access, &iid, &texture));
                return new ID3D11Texture2D(texture);
            }
            finally { Marshal.Release(access); }
        }
        finally { Marshal.Release(abi); }
    }
}
