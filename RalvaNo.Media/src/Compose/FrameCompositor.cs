using System.Runtime.InteropServices;
using RalvaNo.Core.Models;
using Flyleaf.FFmpeg;
using RalvaNo.Media.Video;
using static Flyleaf.FFmpeg.Raw;

namespace RalvaNo.Media.Compose;

/// <summary>
/// An immutable layer to composite: the resolved definition plus its frame (FrameSlot).
/// </summary>
public readonly record struct LayerInput(
    CompositeLayer Definition,
    FrameSlot? Frame,
    bool AutoFit = false,
    double Gain = 1.0,
    BlendMode Blend = BlendMode.Alpha);

/// <summary>
/// Paints the composite by z-order (ordered back → front) into a premultiplied-BGRA canvas,
/// cropping each source and baking in opacity + border, then darkening by the blackout
/// depth (black mixes toward black).
///
/// <para>The canvas maps the project's unit-space coordinate system onto pixels.
/// Resize reallocates it when the project canvas changes. Everything works in
/// premultiplied BGRA: a layer's premultiplied-alpha pixel `copied + ((1-α)·canvas)`
/// (premultiplied "over").</para>
///
/// <para><see cref="ComposeMix"/> renders the crossfaded mix (both scenes into buffers,
/// blended by progress, then darkened) and <see cref="ComposeGroups"/> is the per-layer
/// transitions primitive.</para>
/// </summary>
public sealed partial class FrameCompositor : IFrameCompositor, IDisposable
{
    internal const int SwsIdleComposes = 300;

    /// <summary>
    /// Null for the fixed-size constructor, which makes EnsureSize a no-op.
    /// </summary>
    private readonly Func<int, int, (int w, int h)>? _sizeForCanvas;

    // Reusable sws contexts for scaling + format conversion, keyed by layer Definition.Id.
    private readonly Dictionary<Guid, SwsEntry> _sws = new();
    private readonly List<Guid> _staleSws = new();
    private long _composes;
    private bool _clearPending;

    // Reusable buffers.
    private byte[] _scratch = Array.Empty<byte>();   // content pixels (others composited straight to the canvas)
    private byte[] _canvasB = null!;                 // mix incoming compose target (and offscreen side A)
    private byte[] _canvasC = null!;                 // offscreen side B
    private int _canvasVersion = -1;

    /// <summary>
    /// The premultiplied-BGRA canvas. Resizing replaces the array instead of mutating it in place.
    /// </summary>
    public byte[] Canvas { get; private set; } = Array.Empty<byte>();

    /// <summary>
    /// Self-sizing mode: the canvas is sized per compose. sizeForCanvas maps the unit-space
    /// (width x height) to the output pixel dimensions.
    /// </summary>
    public FrameCompositor(Func<int, int, (int w, int h)> sizeForCanvas)
    {
        _sizeForCanvas = sizeForCanvas;
        EnsureSize();
    }

    /// <summary>
    /// In fixed-size mode, project units map 1:1 onto pixels.
    /// </summary>
    public FrameCompositor(int width, int height) => Resize(width, height, width, height);

    public int Width { get; private set; }
    public int Height { get; private set; }
    public int Stride { get; private set; }
    public double UnitsWidth { get; private set; }
    public double UnitsHeight { get; private set; }

    /// <summary>Live sws contexts (idle entries are evicted every 32 composes) — for tests.</summary>
    internal int SwsContexts => _sws.Count;

    /// <summary>
    /// Self-sizing mode: ensure the canvas matches `CompositeCanvas.Current`, mapping the
    /// unit-space size through the output-pixel-dims callback. Returns true if it resized
    /// (consumers then drop any cache keyed off the old size). No-op without the callback or when
    /// the canvas version hasn't changed.
    /// </summary>
    public bool EnsureSize()
    {
        if (_sizeForCanvas == null) return false;
        var cs = CompositeCanvas.Current;
        if (cs.Version == _canvasVersion) return false;
        _canvasVersion = cs.Version;

        var (w, h) = _sizeForCanvas(cs.Width, cs.Height);
        // Each dimension is at least 2 px, even if the callback returns 0 or a negative size.
        Resize(Math.Max(2, w), Math.Max(2, h), cs.Width, cs.Height);
        return true;
    }

    private void Resize(int width, int height, double unitsWidth, double unitsHeight)
    {
        UnitsWidth = unitsWidth;
        UnitsHeight = unitsHeight;
        // The unit size is updated even when the pixel size is unchanged, so a unit-only change
        // keeps the old buffers.
        if (width == Width && height == Height && Canvas.Length != 0) return;
        Width = width;
        Height = height;
        Stride = width * 4;
        Canvas = new byte[Stride * height];
        // Mix buffers are size-dependent scratch; rebuild lazily at the next mix compose.
        _canvasB = null!;
        _canvasC = null!;
    }

    // ---- the plain compose path ----

    public void Compose(ReadOnlySpan<LayerInput> layers, double blackOpacity)
    {
        EnsureSize();
        ComposeInto(Canvas, layers);

        if (blackOpacity > 0)
        {
            unsafe
            {
                fixed (byte* c = Canvas)
                    Darken(c, Math.Min(1.0, blackOpacity));
            }
        }
    }

    /// <summary>
    /// The crossfaded mix: compose the outgoing layer set into the canvas and the incoming one
    /// into a second buffer, blend them per channel as
    /// `(outgoing·(256-m) + incoming·m) >> 8` with m = mix·256, then apply the black darken.
    /// mix&lt;=0/&gt;=1 short-circuit to a plain Compose of that set.
    /// </summary>
    /// <param name="mix">The crossfade progress, 0..1.</param>
    public unsafe void ComposeMix(ReadOnlySpan<LayerInput> outgoing, ReadOnlySpan<LayerInput> incoming,
        double mix, double blackOpacity)
    {
        mix = Math.Clamp(mix, 0.0, 1.0);
        EnsureSize();
        if (mix <= 0)
        {
            Compose(outgoing, blackOpacity);
            return;
        }
        if (mix >= 1)
        {
            Compose(incoming, blackOpacity);
            return;
        }

        _canvasB ??= new byte[Canvas.Length];
        ComposeInto(Canvas, outgoing);
        ComposeInto(_canvasB, incoming);

        // The weight m applied to the incoming buffer, with the outgoing buffer getting 256 - m;
        // for example, mix 0.25 gives m = 64 and 192, so each channel is (out·192 + in·64) >> 8.
        int outgoingMix = (int)Math.Round(mix * 256.0);
        int inverse = 256 - outgoingMix;
        fixed (byte* o = Canvas)
        fixed (byte* b = _canvasB)
        {
            int count = Width * Height;
            var a = (uint*)o;
            var src = (uint*)b;
            for (int i = 0; i < count; i++)
            {
                uint x = a[i], y = src[i];
                long blue = ((x & 255u) * inverse + (y & 255u) * outgoingMix) >> 8;
                long green = (((x >> 8) & 255u) * inverse + ((y >> 8) & 255u) * outgoingMix) >> 8;
                long red = (((x >> 16) & 255u) * inverse + ((y >> 16) & 255u) * outgoingMix) >> 8;
                // Alpha is forced to 255 because the blended result is treated as an opaque
                // picture, whatever alpha either buffer held.
                a[i] = 0xFF000000u | ((uint)red << 16) | ((uint)green << 8) | (uint)blue;
            }
            if (blackOpacity > 0) Darken(o, Math.Min(1.0, blackOpacity));
        }
    }

    // ---- the per-layer transitions primitive ----

    /// <summary>
    /// The per-layer transitions primitive: the canvas starts with a pending clear to black;
    /// each group then draws, back->front: a Dim group darkens the accumulated canvas directly;
    /// a content group draws one side directly or, when routed offscreen, composes both sides
    /// into intermediates and mixes them into the canvas. `blackOpacity` is the final blackout
    /// darken (same as Compose).
    /// </summary>
    /// <param name="groups">The contiguous same-shape z-order groups.</param>
    public unsafe void ComposeGroups(ReadOnlySpan<LayerInput> layers, ReadOnlySpan<LayerGroup> groups,
        double blackOpacity)
    {
        EnsureSize();
        CountCompose();

        // The first draw either clears the canvas or covers all of it, so a stale frame never
        // shows through.
        _clearPending = true; // every path clears (or fully covers) the canvas before drawing
        fixed (byte* canvas = Canvas)
        {
            foreach (ref readonly var g in groups)
                DrawGroup(canvas, layers, in g);

            // A pass that painted nothing still ends black.
            EnsureCleared(canvas);

            if (blackOpacity > 0)
                Darken(canvas, Math.Min(1.0, blackOpacity));
        }
    }

    private unsafe void DrawGroup(byte* canvas, ReadOnlySpan<LayerInput> layers, in LayerGroup g)
    {
        if (g.Kind == LayerGroupKind.Dim)
        {
            double dim = Math.Clamp(g.Opacity, 0.0, 1.0);
            // This also catches NaN, because Clamp passes NaN through.
            if (!(dim > 0)) return; // transparent dim group: a no-op
            // Darkening needs a black-based canvas, not the previous frame's pixels.
            EnsureCleared(canvas);
            Darken(canvas, dim);
            return;
        }

        switch (LayerGroup.Route(in g, layers, out var sideA, out var sideB, out double out2, out double gain))
        {
            case GroupPath.DirectA:
                // The group gain is split between the sides as 1 − out2 for side A and out2 for
                // side B.
                DrawSide(canvas, sideA, gain * (1.0 - out2), g.Blend, accumulate: false);
                break;
            case GroupPath.DirectB:
                DrawSide(canvas, sideB, gain * out2, g.Blend, accumulate: false);
                break;
            case GroupPath.Offscreen:
                DrawThroughFrames(canvas, sideA, sideB, out2, gain, g.Blend);
                break;
        }
    }

    /// <summary>Compose one z-ordered side into `target`, scaling each layer's gain by
    /// <paramref name="gainScale"/>.</summary>
    private unsafe void DrawSide(byte* target, ReadOnlySpan<LayerInput> side, double gainScale,
        BlendMode blend, bool accumulate)
    {
        foreach (var l in side)
        {
            var layer = l.Definition;
            // The layer's own gain is clamped to 0..1 before the side's scale is applied.
            double gain = Math.Clamp(l.Gain, 0.0, 1.0) * gainScale;
            if (!layer.Visible || layer.Opacity <= 0 || gain <= 0 || l.Frame == null)
                continue;

            var def = layer;
            bool auto = l.AutoFit;
            l.Frame.Read((data, w, h, stride, hasAlpha) =>
                DrawLayer(target, def, auto, gain, data, w, h, stride, hasAlpha, blend, accumulate));
        }
    }

    /// <summary>Intermediate-based compose+fade: opacity enters exactly once, after the
    /// group's internal blend stage.</summary>
    private unsafe void DrawThroughFrames(
        byte* canvas, ReadOnlySpan<LayerInput> a, ReadOnlySpan<LayerInput> b,
        double q, double opacity, BlendMode blend)
    {
        int size = Stride * Height;
        _canvasB ??= new byte[size];
        _canvasC ??= new byte[size];

        // DrawSide into B/C calls EnsureCleared on those buffers, which would consume the canvas's
        // pending clear and leave the real canvas uncleared; the flag is parked here and restored
        // before the canvas is touched.
        bool hadPendingClear = _clearPending;
        _clearPending = false; // B/C are cleared explicitly below

        fixed (byte* bp = _canvasB)
        fixed (byte* cp = _canvasC)
        {
            new Span<byte>(bp, size).Clear(); // base black, side A accumulates on it
            DrawSide(bp, a, 1.0, BlendMode.Alpha, accumulate: true);
            new Span<byte>(cp, size).Clear();
            DrawSide(cp, b, 1.0, BlendMode.Alpha, accumulate: true);

            // Restore the canvas's own pending clear so the mix below lands on black when nothing
            // was drawn to the canvas yet.
            _clearPending = hadPendingClear;
            EnsureCleared(canvas);
            // q·256 is the B-side weight in 1/256 steps; for example, q = 0.5 gives 128. Opacity
            // is applied only here, after the two sides are combined.
            PixelBlend.Mix(canvas, bp, cp, Width * Height,
                (int)Math.Round(q * 256.0), opacity, blend);
        }
    }

    /// <summary>The plain compose path's body: draw each layer in z-order into `target`.
    /// The canvas starts with a pending clear (`_clearPending`) that the first draw either
    /// performs or makes unnecessary by covering the whole canvas.</summary>
    private unsafe void ComposeInto(byte[] target, ReadOnlySpan<LayerInput> layers)
    {
        CountCompose();
        _clearPending = true;
        fixed (byte* canvas = target)
        {
            // The fixed `canvas` can't be used inside the lambda; copy it to a plain pointer local.
            for (int i = 0; i < layers.Length; i++)
            {
                var l = layers[i];
                var layer = l.Definition;
                double gain = Math.Clamp(l.Gain, 0.0, 1.0);
                if (!layer.Visible || layer.Opacity <= 0 || gain <= 0 || l.Frame == null)
                    continue;

                // A fixed pointer can't be captured by the lambda, so a plain pointer local
                // carries it.
                byte* canvasPtr = canvas;
                var defCopy = layer;
                bool auto = l.AutoFit;
                l.Frame.Read((data, w, h, stride, hasAlpha) =>
                    DrawLayer(canvasPtr, defCopy, auto, gain, data, w, h, stride, hasAlpha));
            }

            // A layerless frame leaves the clear pending: final canvas is black.
            EnsureCleared(canvas);
        }
    }

    /// <summary>Zero the full canvas once, if a clear is still pending.</summary>
    private unsafe void EnsureCleared(byte* canvas)
    {
        if (!_clearPending) return;
        _clearPending = false;
        new Span<byte>(canvas, Stride * Height).Clear();
    }

    // ---- per-layer compose (sws scale + format, chroma key, border) ----

    private unsafe void DrawLayer(byte* canvas, CompositeLayer d, bool autoFit, double gain,
        nint data, int srcW, int srcH, int srcStride, bool hasAlpha,
        BlendMode blend = BlendMode.Alpha, bool accumulate = false)
    {
        DrawContent(canvas, d, autoFit, gain, data, srcW, srcH, srcStride, hasAlpha, blend, accumulate);
        // AutoFit layers never get a border.
        if (d.HasBorder && !autoFit)
            DrawBorder(canvas, d, gain, blend, accumulate);
    }

    private unsafe void DrawBorder(byte* canvas, CompositeLayer d, double gain,
        BlendMode blend = BlendMode.Alpha, bool accumulate = false)
    {
        // An unparsable or fully transparent border color draws nothing.
        if (!HexColor.TryParse(d.BorderColor, out byte alpha, out byte r, out byte g, out byte b) || alpha == 0) return;
        double unitToX = Width / UnitsWidth, unitToY = Height / UnitsHeight;
        int bw = Math.Max(1, (int)Math.Round(d.BorderWidth * unitToX));   // vertical bar thickness
        int bh = Math.Max(1, (int)Math.Round(d.BorderWidth * unitToY));   // horizontal bar thickness
        int l = (int)Math.Round(d.X * unitToX), t = (int)Math.Round(d.Y * unitToY);
        int rr = (int)Math.Round((d.X + d.Width) * unitToX), bb = (int)Math.Round((d.Y + d.Height) * unitToY);
        // The border's effective weight in 1/256 units; for example, opacity 0.5, gain 1 and color
        // alpha 255 give 128. A result of 0 or less draws nothing.
        int op = (int)Math.Round(Math.Clamp(d.Opacity, 0.0, 1.0) * gain * alpha / 255.0 * 256);
        if (op <= 0) return;
        // Clamp the bar thickness to half the rect so opposite bars never overlap.
        EnsureCleared(canvas);
        // For example, a 10 px wide rect with a requested 8 px bar gets 5 px, so the left and
        // right bars meet but never overlap.
        bw = Math.Min(bw, Math.Max(1, (rr - l) / 2));
        bh = Math.Min(bh, Math.Max(1, (bb - t) / 2));
        FillRect(canvas, l, t, rr, t + bh, r, g, b, op, blend, accumulate);       // top bar
        FillRect(canvas, l, bb - bh, rr, bb, r, g, b, op, blend, accumulate);      // bottom bar
        FillRect(canvas, l, t + bh, l + bw, bb - bh, r, g, b, op, blend, accumulate);   // left bar
        FillRect(canvas, rr - bw, t + bh, rr, bb - bh, r, g, b, op, blend, accumulate);  // right bar
    }

    private unsafe void FillRect(byte* canvas, int x0, int y0, int x1, int y1, byte r, byte g, byte b, int o,
        BlendMode blend = BlendMode.Alpha, bool accumulate = false)
    {
        // Clip to the canvas; an empty rect after clipping is a no-op.
        x0 = Math.Max(0, x0); y0 = Math.Max(0, y0); x1 = Math.Min(Width, x1); y1 = Math.Min(Height, y1);
        if (x1 <= x0 || y1 <= y0) return;

        // Blended/accumulating fills skip the in-place premultiplied-over fast path below.
        if (blend != BlendMode.Alpha || accumulate)
        {
            // The color is premultiplied with rounding, for example b = 200 at o = 128 gives 100.
            // Add fills are passed on as Normal.
            PixelBlend.Fill(canvas, Stride, x0, y0, x1, y1,
                b * o + 128 >> 8, g * o + 128 >> 8, r * o + 128 >> 8, Math.Min(255, (255 * o + 128) >> 8),
                blend == BlendMode.Add ? BlendMode.Alpha : blend,
                accumulate);
            return;
        }

        // The fast path writes straight into the canvas and leaves every touched pixel opaque.
        int inverse = 256 - o;
        for (int y = y0; y < y1; y++)
        {
            byte* row = canvas + y * Stride + x0 * 4;
            for (int x = x0; x < x1; x++, row += 4)
            {
                // premultiplied "over": copied + ((1-alpha)·canvas), with the border color's alpha times the layer's opacity.
                row[0] = (byte)((b * o + row[0] * inverse) >> 8);
                row[1] = (byte)((g * o + row[1] * inverse) >> 8);
                row[2] = (byte)((r * o + row[2] * inverse) >> 8);
                row[3] = 255;
            }
        }
    }

    private unsafe void DrawContent(byte* canvas, CompositeLayer d, bool autoFit, double gain,
        nint data, int srcW, int srcH, int srcStride, bool hasAlpha,
        BlendMode blend = BlendMode.Alpha, bool accumulate = false)
    {
        if (srcW <= 0 || srcH <= 0) return;

        // Each crop edge is capped at 95%, and the kept span is never less than 5% of the source,
        // so the crop size stays positive. For example, srcW 1920 with left 0.2 and right 0.3
        // gives srcX0 384 and sw 960.
        double c1 = Math.Clamp(d.CropLeft, 0, 0.95), c2 = Math.Clamp(d.CropRight, 0, 0.95);
        double v1 = Math.Clamp(d.CropTop, 0, 0.95), v2 = Math.Clamp(d.CropBottom, 0, 0.95);
        double srcX0 = c1 * srcW, srcY0 = v1 * srcH;                    // crop origin (source px)
        double sw = srcW * Math.Max(0.05, 1 - c1 - c2), sh = srcH * Math.Max(0.05, 1 - v1 - v2); // crop size

        double unitW = UnitsWidth, unitH = UnitsHeight;                 // canvas in project units
        double unitToX = Width / unitW, unitToY = Height / unitH;       // units -> canvas pixels

        // Destination rect in units: fitted and centered inside the canvas (autoFit) or the layer's own rect.
        double dx, dy, dw, dh;
        if (autoFit)
        {
            // AutoFit letterboxes the cropped aspect inside the canvas. For example, a 16:9 source
            // on a 100x100 unit canvas gets dw 100, dh 56.25 and dy 21.875.
            double forceAspect = sw / sh;
            dw = unitW;
            dh = dw / forceAspect;
            if (dh > unitH) { dh = unitH; dw = dh * forceAspect; }
            dx = (unitW - dw) / 2; dy = (unitH - dh) / 2;
        }
        else
        {
            dx = d.X; dy = d.Y; dw = d.Width; dh = d.Height;
        }

        // Convert to canvas pixels before clipping so the rounding is consistent across
        // siblings — two layers whose edges meet must get exactly the same clip boundaries,
        // or a 1-2 px strip leaks between them.
        dx *= unitToX; dy *= unitToY; dw *= unitToX; dh *= unitToY;
        // Destinations smaller than one canvas pixel, or clipped to under one pixel, are skipped.
        if (dw < 1 || dh < 1) return;
        double ocx = Math.Max(0, dx), ocy = Math.Max(0, dy);
        double ocx2 = Math.Min(Width, dx + dw), ocy2 = Math.Min(Height, dy + dh);
        if (ocx2 - ocx < 1 || ocy2 - ocy < 1) return;
        // The fraction of the destination rect that stays on canvas, reused to take the matching
        // fraction of the cropped source.
        double mapX0 = (ocx - dx) / dw, mapX1 = (ocx2 - dx) / dw;       // visible portion -> source fraction
        double mapY0 = (ocy - dy) / dh, mapY1 = (ocy2 - dy) / dh;

        // Integer pixel rect shared by every sws call.
        const int sdy = 0;                                              // source slice start
        int cx = (int)Math.Round(ocx), cy = (int)Math.Round(ocy);

        int scw = Math.Max(1, (int)Math.Round((mapX1 - mapX0) * sw));
        int sch = Math.Max(1, (int)Math.Round((mapY1 - mapY0) * sh));
        // The source rect is clamped to the frame so sws never reads past the last row or column.
        int rsx = (int)Math.Round(srcX0 + mapX0 * sw);
        int rsy = (int)Math.Round(srcY0 + mapY0 * sh);
        rsx = Math.Clamp(rsx, 0, srcW - 1);
        rsy = Math.Clamp(rsy, 0, srcH - 1);
        scw = Math.Min(scw, srcW - rsx);
        sch = Math.Min(sch, srcH - rsy);

        // Width and height come from the rounded edges, not the rounded size, so adjacent layers
        // share edges exactly.
        int cw = Math.Max(1, (int)Math.Round(ocx2) - cx);
        int ch = Math.Max(1, (int)Math.Round(ocy2) - cy);
        cw = Math.Min(cw, Width - cx);
        ch = Math.Min(ch, Height - cy);
        if (cw <= 0 || ch <= 0) return;

        // Convert+scale the visible source rect to the destination rect (BGRA).
        var ctx = (SwsContext*)GetSws(d.Id, scw, sch, cw, ch);
        // A layer whose scaler can't be obtained is drawn as nothing.
        if (ctx == null) return;

        byte* srcStart = (byte*)data + rsy * srcStride + rsx * 4;
        byte** rs = stackalloc byte*[4]; rs[0] = srcStart;
        int* rsStride = stackalloc int[4]; rsStride[0] = srcStride;

        int* outStride = stackalloc int[4];
        byte** rd = stackalloc byte*[4];

        double opacity = Math.Clamp(d.Opacity, 0.0, 1.0) * gain;        // gain = the fade envelope

        bool chroma = d.ChromaKey && d.CanChromaKey;

        // The direct path applies only to an opaque, fully visible, unkeyed, normally blended
        // layer. Every other case goes through scratch and per-pixel blending.
        if (!hasAlpha && opacity >= 0.999 && !chroma && blend == BlendMode.Alpha)
        {
            // Write straight into the canvas. Unless the layer covers the whole canvas,
            // clear first so the unpainted gutter is black.
            if (!(cx == 0 && cy == 0 && cw == Width && ch == Height))
                EnsureCleared(canvas);

            rd[0] = canvas + cy * Stride + cx * 4; outStride[0] = Stride;
            int scanned = sws_scale(ctx, rs, rsStride, sdy, sch, rd, outStride);
            // A successful scale replaces the pixels it covers, so a layer covering the canvas
            // needs no prior clear. A failed scale still leaves the canvas black.
            if (scanned > 0) _clearPending = false; // the scaled layer has covered the (possibly partial) canvas
            else EnsureCleared(canvas);

            if (accumulate && scanned > 0)
                // An accumulating canvas is opaque: the just-scaled rect must not keep stale alpha.
                PixelBlend.MakeOpaque(canvas, Stride, cx, cy, cw, ch);
        }
        else
        {
            // semi-transparent or needs color transforms: scale into a scratch (tighter stride), then blend by alpha.
            int scratchStride = cw * 4; int need = scratchStride * ch;
            // Scratch only grows and is reused across layers and frames.
            if (_scratch.Length < need) _scratch = new byte[need];

            fixed (byte* sPtr = _scratch)
            {
                rd[0] = sPtr; outStride[0] = scratchStride;
                sws_scale(ctx, rs, rsStride, sdy, sch, rd, outStride);

                if (chroma) { ApplyChromaKey(sPtr, cw, ch, scratchStride, hasAlpha, d); hasAlpha = true; }

                // This runs after the scale into scratch, so a still-pending clear is applied to
                // the canvas just before blending.
                EnsureCleared(canvas); // blending must see the black base, not stale pixels
                if (blend == BlendMode.Alpha && !accumulate)
                    Blend(canvas, cx, cy, sPtr, cw, ch, scratchStride, hasAlpha, (float)opacity);
                else
                {
                    PixelBlend.Layer(canvas + cy * Stride + cx * 4, Stride, sPtr, scratchStride, cw, ch,
                        hasAlpha, opacity, blend, accumulate);
                }
            }
        }
    }

    private static unsafe void ApplyChromaKey(byte* px, int w, int h, int stride, bool hasAlpha, CompositeLayer d)
    {
        if (!HexColor.TryParse(d.ChromaColor, out _, out byte kr, out byte kg, out byte kb)) { kr = 0; kg = 255; kb = 0; }
        // BT.601 Cb/Cr of the key (full range, BGRA memory order).
        int kcb = 128 + ((-38 * kr - 74 * kg + 112 * kb) >> 8);
        int kcr = 128 + ((112 * kr - 94 * kg - 18 * kb) >> 8);

        double sim = Math.Clamp(d.ChromaSimilarity, 0.0, 1.0);
        double smooth = Math.Clamp(d.ChromaSmoothness, 0.0, 1.0);
        // Squared-distance thresholds (Cb/Cr units 0..255): keyed below lo, opaque above hi,
        // linear ramp between — smoothness=0 is a hard matte.
        double lo = sim * sim * 255.0 * 255.0;
        double hi = (sim + smooth) * (sim + smooth) * 255.0 * 255.0;
        bool spill = d.ChromaSpill;
        // Ties favor green, then blue.
        int dominant = kg >= kr && kg >= kb ? 1 : (kb >= kr ? 0 : 2); // dominant key channel: 0=B, 1=G, 2=R

        for (int y = 0; y < h; y++)
        {
            byte* row = px + y * stride;
            for (int x = 0; x < w; x++, row += 4)
            {
                int B = row[0], G = row[1], R = row[2];
                int A = hasAlpha ? row[3] : 255;
                if (A == 0) continue;
                // Un-premultiply for the distance test only (rows with hasAlpha arrive premultiplied).
                if (hasAlpha && A < 255)
                {
                    // Integer division truncates here; the raw premultiplied values are rescaled
                    // again below.
                    B = B * 255 / A; G = G * 255 / A; R = R * 255 / A;
                }

                int cb = 128 + ((-38 * R - 74 * G + 112 * B) >> 8);
                int cr = 128 + ((112 * R - 94 * G - 18 * B) >> 8);
                int dcb = cb - kcb, dcr = cr - kcr;
                double d2 = (double)dcb * dcb + (double)dcr * dcr;

                double k;
                if (d2 <= lo) k = 0;
                else if (d2 >= hi || smooth <= 0.0001) k = 1;
                else k = (Math.Sqrt(d2) - sim * 255.0) / (smooth * 255.0);

                // A fully keyed pixel becomes transparent black, which stays valid premultiplied.
                if (k <= 0) { row[0] = row[1] = row[2] = row[3] = 0; continue; } // keyed out entirely

                if (spill)
                {
                    // Clamp the dominant key channel toward the average of the other two.
                    if (dominant == 1) { int m = (R + B) >> 1; if (G > m) G = m; }
                    else if (dominant == 0) { int m = (G + R) >> 1; if (B > m) B = m; }
                    else { int m = (B + G) >> 1; if (R > m) R = m; }
                }

                // Result stays premultiplied: alpha = A·k (antialiased edge).
                int na = (int)Math.Round(A * k);
                row[0] = (byte)(B * na / 255);
                row[1] = (byte)(G * na / 255);
                row[2] = (byte)(R * na / 255);
                row[3] = (byte)na;
            }
        }
    }

    /// <summary>
    /// Age the compositor's sws cache, amortized: every 32nd compose, evict contexts idle for
    /// more than `SwsIdleComposes` compose calls and free their native context, so contexts
    /// for sizes no longer in use don't linger until Dispose.
    /// </summary>
    private unsafe void CountCompose()
    {
        // Eviction runs only on every 32nd compose, so the idle limit is exceeded by up to 31
        // composes before a context is freed.
        if (++_composes % 32 != 0) return;

        foreach (var (key, e) in _sws)
            if (_composes - e.LastUsed > SwsIdleComposes) _staleSws.Add(key);

        foreach (var key in _staleSws)
        {
            // The stale keys were collected first because the dictionary can't be modified while
            // it is being enumerated.
            if (_sws.Remove(key, out var e) && e.Context != IntPtr.Zero)
                sws_freeContext((SwsContext*)e.Context);
        }
        _staleSws.Clear();
    }

    private sealed class SwsEntry { public IntPtr Context; public long LastUsed; }

    /// <summary>The layer's BGRA→BGRA scaler for this size pair: reused while the sizes hold,
    /// replaced (the old one freed by sws_getCachedContext) when they change. Null when sws refuses.</summary>
    private unsafe IntPtr GetSws(Guid layerId, int srcW, int srcH, int dstW, int dstH)
    {
        if (!_sws.TryGetValue(layerId, out var e)) _sws[layerId] = e = new SwsEntry();
        e.Context = (IntPtr)sws_getCachedContext((SwsContext*)e.Context, srcW, srcH, AVPixelFormat.Bgra,
            dstW, dstH, AVPixelFormat.Bgra, SwsFlags.Bilinear, null, null, null);
        e.LastUsed = _composes;
        return e.Context;
    }

    /// <summary>Alpha-blend the processed (premultiplied) source into the canvas at a uniform opacity.</summary>
    private unsafe void Blend(byte* canvas, int outX, int outY, byte* src, int w, int h, int srcStride, bool hasAlpha, float opacity)
    {
        // Opacity in 1/256 steps; 0.5 gives 128. Each color channel is weighted by o256 (it is
        // already premultiplied), while the canvas keeps 256 − a·o256/256.
        int o256 = (int)(opacity * 256f);
        for (int y = 0; y < h; y++)
        {
            byte* s = src + y * srcStride;
            byte* d = canvas + (outY + y) * Stride + outX * 4;
            for (int x = 0; x < w; x++, s += 4, d += 4)
            {
                int a = hasAlpha ? s[3] : 255;
                if (a == 0) continue;
                int aa = a * o256 >> 8; int inv = 256 - aa;
                // src premultiplied: just scale by opacity; dst alpha stays opaque (we composite onto a solid black canvas).
                d[0] = (byte)Math.Min(255, (s[0] * o256 + d[0] * inv) >> 8);
                d[1] = (byte)Math.Min(255, (s[1] * o256 + d[1] * inv) >> 8);
                d[2] = (byte)Math.Min(255, (s[2] * o256 + d[2] * inv) >> 8);
                d[3] = 255;
            }
        }
    }

    /// <summary>Black transition effect: multiply each channel by ((1 - black)*256)/256 using fixed-point math (eliminates per-pixel float overhead).</summary>
    private unsafe void Darken(byte* canvas, double black)
    {
        // The kept fraction in 1/256 steps; for example, black 0.25 gives 192, so 200 becomes 150.
        // 256 means no change and 0 or less means a full clear.
        int decPt = (int)Math.Round((1 - black) * 256);
        if (decPt >= 256) return; // no change

        int count = Width * Height;
        var px = (uint*)canvas;

        if (decPt <= 0)
        {
            new Span<byte>(canvas, count * 4).Clear();
            return;
        }

        for (int i = 0; i < count; i++)
        {
            uint v = px[i];
            long rb = (v & 0xFF) * decPt >> 8;
            long gb = ((v >> 8) & 0xFF) * decPt >> 8;
            long reb = ((v >> 16) & 0xFF) * decPt >> 8;
            // Darkened pixels are always written back opaque.
            px[i] = 0xFF000000u | ((uint)reb << 16) | ((uint)gb << 8) | (uint)rb;
        }
    }

    public unsafe void Dispose()
    {
        // Native contexts are freed here; entries with a zero pointer are skipped.
        foreach (var e in _sws.Values)
            if (e.Context != IntPtr.Zero) sws_freeContext((SwsContext*)e.Context);
        _sws.Clear();
    }
}
