using System;
using System.Buffers;
using System.Collections.Generic;

namespace RalvaNo.Core.Models;

/// <summary>Cuts a RalvaNo frame apart, one screen at a time.
/// <para>The spot a slice doesn't cover is opaque <b>black</b>; the screen is never left with what was in it before.</para></summary>
public static class SliceBlit
{
    /// <summary><paramref name="src"/> — the copy it leaves from — into <paramref name="dst"/>, the pixels the screen will
    /// be sent: its frame of each slice and the black around them (<see cref="ScreenPlan"/>).</summary>
    /// <param name="src">BGRA, <paramref name="srcStride"/> bytes a row.</param>
    /// <param name="dst">BGRA, <paramref name="dstStride"/> bytes a row; everything in it is written — the screen is
    /// never left with what was in it before.</param>
    public static void Render(ScreenPlan plan, ReadOnlySpan<byte> src, int srcWidth, int srcHeight, int srcStride, int canvasWidth, int canvasHeight, Span<byte> dst, int dstStride)
    {
        var w = plan.Width;
        var h = plan.Height;
        if (w <= 0 || h <= 0)
            return;
        // Widened to long so large strides don't overflow. The last row only needs w * 4 bytes,
        // not a full stride.
        if (dstStride < w * 4 || (long)dst.Length < (long)(h - 1) * dstStride + (long)w * 4)
            throw new ArgumentException("destination smaller than the screen", nameof(dst));

        // Opaque black everywhere first: the holes are black and the screen is never left with what it had before.
        for (var y = 0; y < h; y++)
        {
            var row = dst.Slice(y * dstStride, w * 4);
            for (var i = 0; i < row.Length; i += 4)
            {
                row[i] = 0;
                row[i + 1] = 0;
                row[i + 2] = 0;
                row[i + 3] = 255;
            }
        }

        // Checked after the black fill, so an empty or zero-sized source still leaves a fully
        // black screen.
        if (srcWidth <= 0 || srcHeight <= 0 || canvasWidth <= 0 || canvasHeight <= 0)
            return;
        if (srcStride < srcWidth * 4 || (long)src.Length < (long)(srcHeight - 1) * srcStride + (long)srcWidth * 4)
            throw new ArgumentException("source smaller than its size", nameof(src));

        foreach (var draw in plan.Draws)
            Draw(draw, w, h, src, srcWidth, srcHeight, srcStride, canvasWidth, canvasHeight, dst, dstStride);
    }

    /// <summary>The same, in a buffer the operator's window holds: a preview is one screen of any number of slices.</summary>
    public static byte[] Render(ScreenPlan plan, byte[] src, int width, int height)
    {
        // Math.Max keeps a zero or negative plan size from giving a negative array length; Render
        // then returns at once.
        var dst = new byte[Math.Max(0, plan.Width) * Math.Max(0, plan.Height) * 4];
        Render(plan, src, width, height, width * 4, width, height, dst, Math.Max(0, plan.Width) * 4);
        return dst;
    }

    private static void Draw(SliceDraw d, int w, int h, ReadOnlySpan<byte> src, int srcWidth, int srcHeight, int srcStride, int canvasWidth, int canvasHeight, Span<byte> dst, int dstStride)
    {
        var slotWidth = d.X1 - d.X0;
        var slotHeight = d.Y1 - d.Y0;
        if (slotWidth <= 0 || slotHeight <= 0 || d.SrcW <= 0 || d.SrcH <= 0)
            return;

        // The low two bits count quarter turns, and an Orient of 4 or more also means mirrored.
        var rotated = (d.Orient & 3);
        var fetchX = (rotated & 1) == 1; // 90°/270° read the source down its own lines
        // A turn of 1 or 2 inverts the mirror flag, so horizontal reading reverses for those turns
        // unless the slice is also mirrored.
        var mirrored = (d.Orient >= 4) ^ (rotated == 1 || rotated == 2);
        var vertical = rotated >= 2; // 180°/270° read the slice bottom-up

        // Only the part of the slot that lands on the screen is drawn.
        var xLo = Math.Max(d.X0, 0);
        var xHi = Math.Min(d.X1, w);
        var yLo = Math.Max(d.Y0, 0);
        var yHi = Math.Min(d.Y1, h);
        if (xHi <= xLo || yHi <= yLo)
            return;

        // Pooled arrays can be longer than asked for; only the first xHi - xLo and yHi - yLo
        // entries are used.
        var fetch = ArrayPool<int>.Shared.Rent(xHi - xLo);
        var lay = ArrayPool<int>.Shared.Rent(yHi - yLo);
        try
        {
            for (var x = xLo; x < xHi; x++)
            {
                // k is measured from the slot's own edge, not the clipped one, so a slot partly
                // off screen still samples the right part of the source.
                var k = mirrored ? d.X1 - 1 - x : x - d.X0;
                fetch[x - xLo] = fetchX ? Source(k, slotWidth, d.SrcY, d.SrcH, srcHeight, canvasHeight) : Source(k, slotWidth, d.SrcX, d.SrcW, srcWidth, canvasWidth);
            }
            for (var y = yLo; y < yHi; y++)
            {
                var yk = vertical ? d.Y1 - 1 - y : y - d.Y0;
                lay[y - yLo] = fetchX ? Source(yk, slotHeight, d.SrcX, d.SrcW, srcWidth, canvasWidth) : Source(yk, slotHeight, d.SrcY, d.SrcH, srcHeight, canvasHeight);
            }

            // Unturned, unmirrored and unscaled across: each row is one straight run of the source.
            var straight = rotated == 0 && !mirrored && slotWidth == d.SrcW && srcWidth == canvasWidth;

            for (var y = yLo; y < yHi; y++)
            {
                var row = dst.Slice(y * dstStride);
                if (straight)
                {
                    src.Slice(lay[y - yLo] * srcStride + fetch[0] * 4, (xHi - xLo) * 4).CopyTo(row.Slice(xLo * 4));
                }
                else
                {
                    for (var x = xLo; x < xHi; x++)
                    {
                        var column = fetchX ? lay[y - yLo] : fetch[x - xLo];
                        var line = fetchX ? fetch[x - xLo] : lay[y - yLo];
                        src.Slice(line * srcStride + column * 4, 4).CopyTo(row.Slice(x * 4, 4));
                    }
                }
            }
        }
        finally
        {
            ArrayPool<int>.Shared.Return(fetch);
            ArrayPool<int>.Shared.Return(lay);
        }
    }

    /// <summary>The source pixel that pixel <paramref name="k"/> of a strip <paramref name="d"/> long samples: the centre of
    /// its share of the band, carried from the canvas into the picture when the two differ. Where slice and band are the
    /// same size, <c>k</c> comes out as itself.</summary>
    private static int Source(int k, int d, int start, int length, int picture, int canvas)
    {
        // The centre of this pixel's share of the band, on the canvas.
        var s = start + ((2L * k + 1) * length / (2 * d));

        // A picture of another size than the canvas is sampled at that centre too.
        if (picture != canvas)
            s = ((2 * s + 1) * picture / (2 * canvas));

        // The clamp keeps bands that reach past the picture on its edge pixel, never outside the
        // buffer.
        return (int)Math.Clamp(s, 0, picture - 1);
    }
}
