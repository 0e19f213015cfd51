using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace RemoteDesk.Client.Session.Capture;

/// <summary>
/// Desktop Duplication setup and the frame copy. Slot numbers, structs and imports are in
/// DxgiScreenCapturer.cs.
/// </summary>
public sealed partial class DxgiScreenCapturer
{
    const int DXGI_ERROR_UNSUPPORTED = unchecked((int)0x887A0004);
    const int DXGI_MODE_ROTATION_IDENTITY = 1;

    /// <summary>Top-left corner of _bounds inside the duplicated output's image.</summary>
    private Point _origin;

    private unsafe bool InitDxgi(out string reason)
    {
        nint factory = 0, adapter = 0, output = 0;
        try
        {
            int hr = CreateDXGIFactory1(IID_IDXGIFactory1, out factory);
            if (hr < 0) { reason = $"CreateDXGIFactory1: 0x{hr:X8}"; return false; }

            // The output whose desktop rectangle holds _bounds; its adapter is kept for the device.
            for (uint a = 0; _output1 == 0; a++)
            {
                hr = ((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)Slot(factory, Factory1_EnumAdapters1))(factory, a, &adapter);
                if (hr == DXGI_ERROR_NOT_FOUND) break;
                if (hr < 0) { reason = $"EnumAdapters1: 0x{hr:X8}"; return false; }

                for (uint o = 0; _output1 == 0; o++)
                {
                    hr = ((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)Slot(adapter, Adapter_EnumOutputs))(adapter, o, &output);
                    if (hr < 0) break; // DXGI_ERROR_NOT_FOUND: no more outputs on this adapter

                    DXGI_OUTPUT_DESC desc;
                    hr = ((delegate* unmanaged[Stdcall]<nint, DXGI_OUTPUT_DESC*, int>)Slot(output, Output_GetDesc))(output, &desc);
                    var r = desc.DesktopCoordinates;
                    if (hr >= 0 && desc.AttachedToDesktop != 0
                        && Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom).Contains(_bounds))
                    {
                        // A rotated output delivers its image unrotated; GDI handles that case.
                        if (desc.Rotation > DXGI_MODE_ROTATION_IDENTITY) { reason = "rotated output"; return false; }
                        hr = Marshal.QueryInterface(output, IID_IDXGIOutput1, out _output1);
                        if (hr < 0) { reason = $"IDXGIOutput1: 0x{hr:X8}"; return false; }
                        _origin = new Point(_bounds.X - r.Left, _bounds.Y - r.Top);
                    }
                    Release(ref output);
                }
                if (_output1 == 0) Release(ref adapter);
            }
            if (_output1 == 0) { reason = "no output for bounds"; return false; }

            // The device must come from the output's adapter; with an adapter given the driver type is UNKNOWN.
            hr = D3D11CreateDevice(adapter, D3D_DRIVER_TYPE_UNKNOWN, 0, D3D11_CREATE_DEVICE_BGRA_SUPPORT,
                null, 0, D3D11_SDK_VERSION, out _device, out _, out _context);
            if (hr < 0) { reason = $"D3D11CreateDevice: 0x{hr:X8}"; return false; }

            return CreateDuplication(out reason);
        }
        finally
        {
            Release(ref output);
            Release(ref adapter);
            Release(ref factory);
        }
    }

    private unsafe bool CreateDuplication(out string reason)
    {
        // A new duplication follows a mode or desktop change, so the old staging size may not fit.
        Release(ref _staging);
        nint dupl = 0;
        int hr = ((delegate* unmanaged[Stdcall]<nint, nint, nint*, int>)Slot(_output1, Output1_DuplicateOutput))(_output1, _device, &dupl);
        if (hr < 0)
        {
            _dupl = 0;
            // E_ACCESSDENIED (secure desktop) and NOT_CURRENTLY_AVAILABLE pass; UNSUPPORTED
            // (8 bpp, no DWM) keeps this capturer on GDI.
            if (hr == DXGI_ERROR_UNSUPPORTED) _gdiOnly = true;
            reason = $"DuplicateOutput: 0x{hr:X8}";
            return false;
        }
        _dupl = dupl;
        reason = "";
        return true;
    }

    private unsafe bool AcquireInto()
    {
        DXGI_OUTDUPL_FRAME_INFO info;
        nint resource = 0, texture = 0;
        // Zero timeout: take a frame if one is ready; otherwise _full keeps the last one.
        int hr = ((delegate* unmanaged[Stdcall]<nint, uint, DXGI_OUTDUPL_FRAME_INFO*, nint*, int>)Slot(_dupl, Dupl_AcquireNextFrame))(_dupl, 0, &info, &resource);
        if (hr == DXGI_ERROR_WAIT_TIMEOUT) return false;
        if (hr == DXGI_ERROR_ACCESS_LOST) { Release(ref _dupl); return false; }
        Marshal.ThrowExceptionForHR(hr);
        try
        {
            // Zero LastPresentTime: only the pointer moved, the desktop image is unchanged.
            if (info.LastPresentTime == 0) return false;

            Marshal.ThrowExceptionForHR(Marshal.QueryInterface(resource, IID_ID3D11Texture2D, out texture));
            D3D11_TEXTURE2D_DESC desc;
            ((delegate* unmanaged[Stdcall]<nint, D3D11_TEXTURE2D_DESC*, void>)Slot(texture, Texture2D_GetDesc))(texture, &desc);

            if (_staging == 0)
            {
                var sd = desc;
                sd.MipLevels = 1; sd.ArraySize = 1; sd.SampleCount = 1; sd.SampleQuality = 0;
                sd.Usage = D3D11_USAGE_STAGING; sd.BindFlags = 0; sd.CPUAccessFlags = D3D11_CPU_ACCESS_READ; sd.MiscFlags = 0;
                nint staging = 0;
                Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, D3D11_TEXTURE2D_DESC*, nint, nint*, int>)Slot(_device, Device_CreateTexture2D))(_device, &sd, 0, &staging));
                _staging = staging;
            }

            ((delegate* unmanaged[Stdcall]<nint, nint, nint, void>)Slot(_context, Ctx_CopyResource))(_context, _staging, texture);

            D3D11_MAPPED_SUBRESOURCE map;
            Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, nint, uint, uint, uint, D3D11_MAPPED_SUBRESOURCE*, int>)Slot(_context, Ctx_Map))(_context, _staging, 0, D3D11_MAP_READ, 0, &map));
            try
            {
                // The image is B8G8R8A8, the same byte order as Format32bppRgb.
                int w = Math.Min(_bounds.Width, (int)desc.Width - _origin.X);
                int h = Math.Min(_bounds.Height, (int)desc.Height - _origin.Y);
                var bd = _full.LockBits(new Rectangle(0, 0, _bounds.Width, _bounds.Height), ImageLockMode.WriteOnly, BufferFormat);
                try
                {
                    for (int y = 0; y < h && w > 0; y++)
                    {
                        var src = (byte*)map.pData + (long)(y + _origin.Y) * map.RowPitch + _origin.X * 4L;
                        var dst = (byte*)bd.Scan0 + (long)y * bd.Stride;
                        Buffer.MemoryCopy(src, dst, bd.Stride, w * 4L);
                    }
                }
                finally { _full.UnlockBits(bd); }
            }
            finally
            {
                ((delegate* unmanaged[Stdcall]<nint, nint, uint, void>)Slot(_context, Ctx_Unmap))(_context, _staging, 0);
            }

            _hasImage = true;
            return true;
        }
        finally
        {
            Release(ref texture);
            Release(ref resource);
            hr = ((delegate* unmanaged[Stdcall]<nint, int>)Slot(_dupl, Dupl_ReleaseFrame))(_dupl);
            if (hr == DXGI_ERROR_ACCESS_LOST) Release(ref _dupl);
        }
    }
}
