/*
 * Checks compositing on hand-made BGRA bytes: single-pixel blends per mode, a layer row drawn by
 * opacity or luma key, a crossfade of two sources, and the path LayerGroup.Route picks for a
 * group. The expected bytes are rounded results of the arithmetic, so any change to rounding or
 * clamping shows up here.
 */
using RalvaNo.Core.Models;
using RalvaNo.Media.Compose;
using RalvaNo.Media.Video;

namespace RalvaNo.Media.Tests;

public unsafe class ComposeTests
{
    // Premultiplied source (100, 100, 100, a 128) over the destination (B 200, G 100, R 50).
    [Theory]
    [InlineData(BlendMode.Alpha, false, 200, 150, 125, 255)]
    [InlineData(BlendMode.Alpha, true, 200, 150, 125, 128)]
    [InlineData(BlendMode.Add, false, 255, 200, 150, 255)]
    [InlineData(BlendMode.Screen, false, 222, 161, 130, 255)]
    [InlineData(BlendMode.Multiply, false, 178, 89, 45, 255)]
    public void EachBlendModeMixesOnePixel(BlendMode mode, bool accumulate, int b, int g, int r, int a)
    {
        // Worked for Alpha: B = 100 + 200·127/255 ≈ 200 and G = 100 + 100·127/255 ≈ 150. Add
        // clamps 100 + 200 to 255. Screen gives 100 + 200 − 100·200/255 ≈ 222. Multiply gives
        // 100·200/255 + 200·127/255 ≈ 178. Only with accumulate does alpha 128 land in A;
        // otherwise A ends at 255.
        var d = new byte[] { 200, 100, 50, 0 };
        fixed (byte* p = d) PixelBlend.Put(p, 100, 100, 100, 128, mode, accumulate);
        Assert.Equal(new byte[] { (byte)b, (byte)g, (byte)r, (byte)a }, d);
    }

    // Opaque black, mid grey and white over a grey 50 canvas.
    [Theory]
    [InlineData(BlendMode.Alpha, 1.0, 0, 128, 255)]
    [InlineData(BlendMode.Alpha, 0.5, 25, 89, 153)]
    [InlineData(BlendMode.LumaKey, 1.0, 50, 89, 255)]
    [InlineData(BlendMode.Alpha, 0.0, 50, 50, 50)]
    public void LayerDrawsByOpacityAndLumaKeyDropsTheDark(BlendMode mode, double opacity, int black, int grey, int white)
    {
        byte[] src = [0, 0, 0, 255, 128, 128, 128, 255, 255, 255, 255, 255];
        var dst = Enumerable.Repeat<byte>(50, 12).ToArray();
        // Rows are 12 bytes wide, with 3 pixels in 1 row. At opacity 0.5, grey gives 64 + 25 ≈ 89.
        // The luma key gives grey that same 89, while black leaves the 50 as it was.
        fixed (byte* s = src, d = dst) PixelBlend.Layer(d, 12, s, 12, 3, 1, true, opacity, mode, false);
        Assert.Equal([black, grey, white], new[] { dst[0], dst[4], dst[8] }.Select(v => (int)v));
    }

    [Theory]
    [InlineData(0, 200, 0)]
    [InlineData(128, 100, 100)]
    [InlineData(256, 0, 200)]
    public void MixCrossfadesTheTwoSidesAndLeavesEmptyPixels(int q8, int blue, int green)
    {
        byte[] a = [200, 0, 0, 255, 0, 0, 0, 0], b = [0, 200, 0, 255, 0, 0, 0, 0];
        var canvas = Enumerable.Repeat<byte>(10, 8).ToArray();
        // q8 is b's share out of 256, so 128 gives 100 of each colour; the second pixel is
        // transparent on both sides, so the canvas keeps its 10s there.
        fixed (byte* c = canvas, pa = a, pb = b) PixelBlend.Mix(c, pa, pb, 2, q8, 1.0, BlendMode.Alpha);
        Assert.Equal(new byte[] { (byte)blue, (byte)green, 0, 255, 10, 10, 10, 10 }, canvas);
    }

    // Layers: 0 and 1 drawable, 2 hidden, 3 without a frame, 4 muted, 5 bordered.
    [Theory]
    [InlineData(LayerGroupKind.Dim, 0, 2, 0, 0, 0.0, 1.0, BlendMode.Alpha, GroupPath.None)]
    [InlineData(LayerGroupKind.Layers, 0, 2, 0, 0, 0.0, 0.0, BlendMode.Alpha, GroupPath.None)]
    [InlineData(LayerGroupKind.Layers, 2, 3, 0, 0, 0.0, 1.0, BlendMode.Alpha, GroupPath.None)]
    [InlineData(LayerGroupKind.Layers, 1, 3, 0, 0, 0.0, 0.5, BlendMode.Add, GroupPath.DirectA)]
    [InlineData(LayerGroupKind.Layers, 0, 2, 0, 0, 0.0, 1.0, BlendMode.Alpha, GroupPath.DirectA)]
    [InlineData(LayerGroupKind.Layers, 0, 2, 0, 0, 0.0, 0.5, BlendMode.Alpha, GroupPath.Offscreen)]
    [InlineData(LayerGroupKind.Layers, 0, 2, 0, 0, 0.0, 1.0, BlendMode.Add, GroupPath.Offscreen)]
    [InlineData(LayerGroupKind.Layers, 5, 1, 0, 0, 0.0, 1.0, BlendMode.Add, GroupPath.Offscreen)]
    [InlineData(LayerGroupKind.Layers, 0, 1, 1, 1, 0.5, 1.0, BlendMode.Alpha, GroupPath.Offscreen)]
    [InlineData(LayerGroupKind.Layers, 0, 1, 1, 1, 0.999, 1.0, BlendMode.Alpha, GroupPath.DirectB)]
    public void GroupsRouteToTheCheapestPathThatDrawsThemRight(LayerGroupKind kind, int start, int count,
        int inStart, int inCount, double mix, double opacity, BlendMode blend, GroupPath expected)
    {
        LayerInput Layer(bool frame = true, bool visible = true, double gain = 1, double border = 0)
        {
            var slot = new FrameSlot();
            if (frame) slot.Write(new byte[4], 1, 1, 4);
            return new(new CompositeLayer { Visible = visible, BorderWidth = border }, slot, Gain: gain);
        }
        // start and count index this array; the third case shows that muted (gain 0), hidden and
        // frameless layers all count as not drawable.
        LayerInput[] layers = [Layer(), Layer(), Layer(visible: false), Layer(frame: false), Layer(gain: 0), Layer(border: 4)];
        var g = new LayerGroup(kind, start, count, inStart, inCount, mix, opacity, blend);
        // A lone drawable layer goes direct even at half opacity with Add, while two layers need
        // offscreen for opacity or Add, and a border forces offscreen.
        Assert.Equal(expected, LayerGroup.Route(g, layers, out _, out _, out _, out _));
    }
}
