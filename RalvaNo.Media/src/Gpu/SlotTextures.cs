/*
 * Keeps one SlotTexture per FrameSlot and brings it up to date when the slot's version moves. Get
 * either borrows the views of a frame already on this device, or reads the raw pixels through
 * ReadRaw and uploads them into the SlotTexture's own textures. When a same-size BGRA picture is
 * already held and changed rectangles are reported, only those rectangles are sent. A parallel
 * list of weak references lets Sweep, run every 500 calls to Get, dispose textures whose slots
 * were collected.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RalvaNo.Core.Models;
using RalvaNo.Media.Video;
using Vortice.Direct3D11;
using Vortice.Mathematics;
using VMap = Vortice.Mathematics;

namespace RalvaNo.Media.Gpu;

/// <summary>
/// One texture set per slot, refreshed as the slot's version moves. Kept in a weak table so a
/// slot freed by the controller frees its GPU memory too.
/// </summary>
internal sealed class SlotTextures
{
    private readonly GpuDevice _gpu;
    private readonly ConditionalWeakTable<FrameSlot, SlotTexture> _map = new();
    /// <summary>
    /// The weak table does not dispose its values, so this list is what finds a collected slot's
    /// texture and frees it.
    /// </summary>
    private readonly List<(WeakReference<FrameSlot> Key, SlotTexture Tex)> _all = new();
    private int _sinceSweep;

    public SlotTextures(GpuDevice gpu) => _gpu = gpu;

    /// <summary>Uploads that sent only the changed rectangles.</summary>
    internal int PartialUploads { get; private set; }

    public SlotTexture? Get(FrameSlot slot)
    {
        // Sweep runs on every 500th call, whatever slot is asked for.
        if (++_sinceSweep >= 500) Sweep();
        if (!_map.TryGetValue(slot, out var st))
        {
            st = new SlotTexture();
            _map.Add(slot, st);
            _all.Add((new WeakReference<FrameSlot>(slot), st));
        }

        long version = slot.Version;
        // An unchanged version returns the cached texture, or null if no view was ever bound.
        if (version == st.Version) return st.Views[0] is null ? null : st;

        var gpu = slot.GpuFrame;
        if (gpu is not null)
        {
            // A frame on another device returns null without recording its version. The same check
            // therefore runs again on the next call.
            if (!ReferenceEquals(gpu.Device, _gpu)) return null; // a frame on another device
            // Any YUV frame is treated as NV12, a BGRA frame as Bgra, and anything else as Gpu.
            st.Kind = gpu.IsYuv ? SlotKind.Nv12 : gpu.Kind == GpuFrameKind.Bgra ? SlotKind.Bgra : SlotKind.Gpu;
            st.GpuKind = gpu.Kind;
            st.Color = gpu.Color;
            for (int i = 0; i < 3; i++) st.Views[i] = i < gpu.Views.Length ? gpu.Views[i] : null;
            st.Width = gpu.Width; st.Height = gpu.Height;
            st.TextureWidth = gpu.TextureWidth; st.TextureHeight = gpu.TextureHeight;
            st.HasAlpha = gpu.HasAlpha;
        }
        else
        {
            long uploaded = version;
            // ReadRaw gets the last version taken in. A false result returns null with Version
            // unchanged, so the read is retried on the next call.
            if (!slot.ReadRaw(st.Version, delegate(FramePixels pixels, IntPtr data, int width, int height,
                    int stride, int chromaStride, YuvColor color, bool hasAlpha, long v, IReadOnlyList<PixelRect>? changed)
                {
                    uploaded = v;
                    // A partial upload needs a changed list, BGRA pixels, and owned textures
                    // already showing a BGRA picture of this size. Otherwise the whole frame is
                    // sent.
                    if (changed is not null && pixels == FramePixels.Bgra && st.HoldsBgra(width, height))
                    { UploadChanged(st, data, width, height, stride, changed); return; }
                    Upload(st, pixels, data, width, height, stride, chromaStride, color, hasAlpha);
                }))
                return null;
            // The version the callback was handed is stored, which can be newer than the one read
            // before the call.
            version = uploaded;
        }
        st.Version = version;
        return st.Views[0] is null ? null : st;
    }

    private void Upload(SlotTexture st, FramePixels pixels, IntPtr data, int width, int height,
        int stride, int chromaStride, YuvColor color, bool hasAlpha)
    {
        // A source can report no size between starts; there is nothing to upload then.
        if (width <= 0 || height <= 0) return;
        // EnsureOwned recreates textures only on a layout or size change, so most frames reuse
        // them.
        st.EnsureOwned(_gpu.Device, pixels, width, height);
        var ctx = _gpu.Context;
        // Chroma rows round up. Example: a height of 1081 gives 541 rows.
        int ch = (height + 1) / 2;
        switch (pixels)
        {
            case FramePixels.Bgra:
                ctx.UpdateSubresource(st.Owned(0), 0, null, data, (uint)stride, 0);
                st.Kind = SlotKind.Bgra;
                break;
            case FramePixels.I420:
                ctx.UpdateSubresource(st.Owned(0), 0, null, data, (uint)stride, 0);
                // Planes lie back to back. Example: 1920x1080 with stride 1920 and chroma stride
                // 960 puts U at byte 2,073,600 and V at 2,592,000.
                ctx.UpdateSubresource(st.Owned(1), 0, null, data + stride * height, (uint)chromaStride, 0);
                ctx.UpdateSubresource(st.Owned(2), 0, null, data + stride * height + chromaStride * ch, (uint)chromaStride, 0);
                st.Kind = SlotKind.I420;
                break;
            case FramePixels.Nv12:
                ctx.UpdateSubresource(st.Owned(0), 0, null, data, (uint)stride, 0);
                // The interleaved chroma plane starts right after the luma rows.
                ctx.UpdateSubresource(st.Owned(1), 0, null, data + stride * height, (uint)chromaStride, 0);
                st.Kind = SlotKind.Nv12;
                break;
            case FramePixels.Uyvy:
            case FramePixels.Yuyv:
                ctx.UpdateSubresource(st.Owned(0), 0, null, data, (uint)stride, 0);
                st.Kind = SlotKind.Packed;
                break;
        }
        // Views are pointed at the owned textures only after they are filled.
        st.UseOwned();
        st.Width = st.TextureWidth = width;
        st.Height = st.TextureHeight = height;
        st.HasAlpha = hasAlpha;
        st.Color = color;
    }

    /// <summary>
    /// A BGRA picture that only changed in places does not need the whole of it sent: only the
    /// changed rectangles, clipped to the picture, go up.
    /// </summary>
    private void UploadChanged(SlotTexture st, IntPtr data, int width, int height, int stride,
        IReadOnlyList<PixelRect> changed)
    {
        var ctx = _gpu.Context;
        foreach (var r in changed)
        {
            int x = Math.Max(0, r.X), y = Math.Max(0, r.Y);
            // Each rectangle is clipped to the picture. One that lies wholly outside is skipped.
            int right = Math.Min(width, r.Right), bottom = Math.Min(height, r.Bottom);
            if (right <= x || bottom <= y) continue;
            // The source pointer is moved to the rectangle's first pixel at 4 bytes per BGRA
            // pixel, and rows still step by the full stride. Example: x 10, y 20, stride 7680
            // gives offset 153,640.
            ctx.UpdateSubresource(st.Owned(0), 0, new VMap.Box(x, y, 0, right, bottom, 1),
                data + y * stride + x * 4, (uint)stride, 0);
        }
        // The counter rises once per partial frame, not once per rectangle.
        PartialUploads++;
    }

    private void Sweep()
    {
        _sinceSweep = 0;
        // Walking backwards keeps RemoveAt from shifting entries not yet visited.
        for (int i = _all.Count - 1; i >= 0; i--)
            if (!_all[i].Key.TryGetTarget(out _)) { _all[i].Tex.Dispose(); _all.RemoveAt(i); }
    }
}
