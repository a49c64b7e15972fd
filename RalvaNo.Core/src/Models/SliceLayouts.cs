using System;
using System.Collections.Generic;

namespace RalvaNo.Core.Models;

/// <summary>How the output screens are cut out of the framing canvas, and where each one goes.
/// <para>Both ways turn the cuts into <see cref="OutputSlice"/>s the same way — every slice a cut, placed on the design
/// at its own size.</para></summary>
public static class SliceLayouts
{
    /// <summary>First mode: ONE screen, the whole frame — as much of the canvas as the design holds, never less than
    /// 2 × 2, at the design's corner and unscaled.</summary>
    public static OutputSlice First(int canvasW, int canvasH, int designW, int designH)
    {
        // For example, a 3840 canvas on a 1920 design gives 1920, and a canvas or design of 1 is
        // still raised to 2.
        var sliceW = Math.Max(2, Math.Min(canvasW, designW));
        var sliceH = Math.Max(2, Math.Min(canvasH, designH));

        return new OutputSlice
        {
            InX = 0,
            InY = 0,
            InW = sliceW,
            InH = sliceH,
            OutX = 0,
            OutY = 0,
            OutW = sliceW,
            OutH = sliceH,
        };
    }

    /// <summary>The canvas cut into <paramref name="cols"/> × <paramref name="rows"/> slices, each placed on the design at
    /// its own size.
    /// <para>They flow left to right, wrapping to a new row when the next slice would cross the design's <b>right</b> edge.</para></summary>
    public static List<OutputSlice> Flow(int canvasW, int canvasH, int cols, int rows, int designW)
    {
        var slices = SliceMath.Split(canvasW, canvasH, cols, rows);

        int flowX = 0, flowY = 0, flowH = 0;
        foreach (var s in slices)
        {
            // The flowX > 0 test means a slice wider than the design is still placed at the start
            // of its own row, instead of pushing an empty row first.
            if (flowX > 0 && flowX + s.InW > designW)
            {
                flowX = 0;
                // The next row starts below the tallest slice of the row just finished, so uneven
                // heights never overlap.
                flowY += flowH;
                flowH = 0;
            }

            s.OutX = flowX;
            s.OutY = flowY;
            s.OutW = s.InW;
            s.OutH = s.InH;

            flowX += s.InW;
            flowH = Math.Max(flowH, s.InH);
        }

        return slices;
    }

    /// <summary>A slice's size at 1:1 on its screen: its cut, the sides swapped when it's turned a quarter.</summary>
    public static (int W, int H) OneToOne(OutputSlice slice)
    {
        // The rotation is snapped first, so only exact quarter turns swap the sides.
        var r = SliceMath.SnapRotation(slice.Rotation);
        return r is 90 or 270 ? (slice.InH, slice.InW) : (slice.InW, slice.InH);
    }
}
