/*
 * Holds the GPU textures and shader views for one slot's picture. Views is what drawing samples
 * from. It either points at views of textures this object creates itself, through EnsureOwned then
 * UseOwned, or is filled by the caller with views of a frame already on the GPU. The owned
 * textures are made for one pixel layout and size and are released when either changes or on
 * Dispose.
 */
using System;
using Vortice.Direct3D11;
using RalvaNo.Media.Video;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace RalvaNo.Media.Gpu;

/// <summary>One slot's current picture on one device.</summary>
internal sealed class SlotTexture : IDisposable
{
    public SlotKind Kind;
    /// <summary>
    /// For uploaded frames, the picture size and the texture size are set equal. For GPU frames,
    /// the caller copies both sizes from the frame separately.
    /// </summary>
    public int Width, Height;       // the picture
    public int TextureWidth, TextureHeight;
    public bool HasAlpha;
    public YuvColor Color;
    public GpuFrameKind GpuKind;

    /// <summary>
    /// Up to three planes: I420 uses all three, NV12 two, and BGRA and the packed layouts one.
    /// </summary>
    private readonly ID3D11Texture2D?[] _owned = new ID3D11Texture2D?[3];
    private readonly ID3D11ShaderResourceView?[] _ownedViews = new ID3D11ShaderResourceView?[3];
    public readonly ID3D11ShaderResourceView?[] Views = new ID3D11ShaderResourceView?[3];
    /// <summary>
    /// The slot version last taken in. It starts at long.MinValue before anything has been read.
    /// </summary>
    public long Version = long.MinValue;
    private int _ownedW = -1, _ownedH = -1;
    private FramePixels _ownedPixels;

    /// <summary>(Re)creates the textures a raw frame's layout needs. Called once per format
    /// change, not per frame.</summary>
    public void EnsureOwned(global::Vortice.Direct3D11.ID3D11Device device, FramePixels pixels, int width, int height)
    {
        // Textures are kept when the layout and size match. ReleaseOwned resets the size to -1, so
        // a released set always fails this check.
        if (_ownedPixels == pixels && _ownedW == width && _ownedH == height && _owned[0] is not null) return;
        ReleaseOwned();
        _ownedPixels = pixels; _ownedW = width; _ownedH = height;
        uint w = (uint)width, h = (uint)height;
        // Chroma planes round up. Example: a width of 1921 gives cw = 961.
        uint cw = (uint)((width + 1) / 2), ch = (uint)((height + 1) / 2);
        switch (pixels)
        {
            case FramePixels.Bgra: Make(device, 0, Format.B8G8R8A8_UNorm, w, h); break;
            case FramePixels.Uyvy: Make(device, 0, Format.R8G8_B8G8_UNorm, w, h); break;          // YCbCr 4:2:2
            case FramePixels.Yuyv: Make(device, 0, Format.G8R8_G8B8_UNorm, w, h); break;          // YCbCr 4:2:2
            // I420 uses a full-size luma plane and two half-size single-channel chroma planes.
            // NV12 interleaves both chroma channels in one two-channel half-size plane.
            case FramePixels.I420: Make(device, 0, Format.R8_UNorm, w, h); Make(device, 1, Format.R8_UNorm, cw, ch); Make(device, 2, Format.R8_UNorm, cw, ch); break;
            case FramePixels.Nv12: Make(device, 0, Format.R8_UNorm, w, h); Make(device, 1, Format.R8G8_UNorm, cw, ch); break;
        }
    }

    private void Make(Vortice.Direct3D11.ID3D11Device device, int i, Format format, uint w, uint h)
    {
        // Textures are bound only as shader resources. Their contents come later through
        // UpdateSubresource.
        _owned[i] = device.CreateTexture2D(format, w, h, 1, 1, null, BindFlags.ShaderResource);
        _ownedViews[i] = device.CreateShaderResourceView(_owned[i]!);
    }

    public ID3D11Texture2D Owned(int i) => _owned[i]!;

    /// <summary>Whether this texture already shows a BGRA picture of this size from its own
    /// textures, so only the changed parts need sending.</summary>
    public bool HoldsBgra(int width, int height)
        => _ownedPixels == FramePixels.Bgra && _ownedW == width && _ownedH == height
           && _owned[0] is not null && Kind == SlotKind.Bgra && Views[0] == _ownedViews[0];

    public void UseOwned()
    {
        // Null entries are copied too, so planes the current layout does not use stop being
        // sampled.
        for (int i = 0; i < 3; i++) Views[i] = _ownedViews[i];
    }

    private void ReleaseOwned()
    {
        for (int i = 0; i < 3; i++)
        {
            _ownedViews[i]?.Dispose(); _owned[i]?.Dispose();
            _ownedViews[i] = null; _owned[i] = null;
        }
        _ownedW = _ownedH = -1;
    }

    public void Dispose()
    {
        ReleaseOwned();
        // Views entries may belong to a frame borrowed from elsewhere, so they are dropped rather
        // than disposed.
        Array.Clear(Views, 0, 3);
    }
}
