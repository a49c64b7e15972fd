namespace RalvaNo.Core.Models;

/// <summary>One piece of the output picture after the visible window has been fitted to the
/// screen.</summary>
public readonly record struct SliceDraw(int SrcX, int SrcY, int SrcW, int SrcH,
    int X0, int Y0, int X1, int Y1, int Orient, bool Exact)
{
    /// <summary>Where the slice lands on the TV, in window coordinates.</summary>
    public int Width => X1 - X0;
    public int Height => Y1 - Y0;
}

/// <summary>Everything the screen needs to draw one frame: the fitted window, and the pieces.</summary>
public sealed record ScreenPlan(int Width, int Height, double Scale, bool Scaled,
    IReadOnlyList<SliceDraw> Draws)
{
    /// <summary>
    /// The draws are copied into a private array, so a later change to the caller's list cannot
    /// alter the plan or its hash.
    /// </summary>
    public IReadOnlyList<SliceDraw> Draws { get; } = Array.AsReadOnly(Draws.ToArray());

    /// <summary>
    /// Equality compares the draws element by element, because the record's default would compare
    /// only the list reference.
    /// </summary>
    public bool Equals(ScreenPlan? other)
        => other is not null && Width == other.Width && Height == other.Height
           && Scale.Equals(other.Scale) && Scaled == other.Scaled
           && Draws.SequenceEqual(other.Draws);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Width);
        hash.Add(Height);
        hash.Add(Scale);
        hash.Add(Scaled);
        foreach (var d in Draws)
            hash.Add(d);
        return hash.ToHashCode();
    }

    public override string ToString()
        => $"{Width}×{Height} k={Scale:R} scaled={Scaled} [{string.Join("; ", Draws)}]";
}

/// <summary>Pure geometry. No UI, no GPU.</summary>
public static class SliceMath
{
    // Bounds that keep corrupt or hostile input away from the blit.
    public const int MaxSlices = 64;
    public const int MinIn = 2;
    public const int MaxCoordinate = 1 << 20;

    // Keeps a far-off edge inside the int range: flooring an over-range double and casting it
    // would otherwise give int.MinValue on x86 and pin a blit to the edge.
    private const double EdgeLimit = 1 << 24;

    private static readonly SliceDraw[] NoDraws = Array.Empty<SliceDraw>();

    /// <summary>Rounds any angle to the nearest quarter turn, giving 0, 90, 180 or 270.</summary>
    public static int SnapRotation(int degrees)
        => (int)((long)Math.Floor(degrees / 90.0 + 0.5) % 4 + 4) % 4 * 90;

    /// <summary>One number for a slice's whole transform. Add it to the source card's orientation
    /// and the wire's existing rotate-then-flip falls out: <c>result = flip(rotate(src))</c>.</summary>
    public static int OrientOf(int rotation, bool flipH, bool flipV)
        => SnapRotation(rotation) / 90 + (flipV ? 2 : 0) & 3 | ((flipH ^ flipV) ? 4 : 0);

    /// <summary>Largest rectangle of the given size that fits the window, centred, keeping the
    /// aspect. Used when a slice didn't say where to go.</summary>
    public static (int X, int Y, int W, int H) Fit(int pictureW, int pictureH, int windowW, int windowH)
    {
        if (pictureW <= 0 || pictureH <= 0 || windowW <= 0 || windowH <= 0)
            return (0, 0, 0, 0);
        double s = Math.Min((double)windowW / pictureW, (double)windowH / pictureH);
        // Each side is clamped to at least 1 pixel and to the window, so rounding never overflows
        // the window and never shrinks a side to nothing.
        int w = Math.Clamp((int)Math.Round(pictureW * s), 1, windowW);
        int h = Math.Clamp((int)Math.Round(pictureH * s), 1, windowH);
        return ((windowW - w) / 2, (windowH - h) / 2, w, h);
    }

    /// <summary>The whole screen as the layout lays it out: fit the declared design into it, and put
    /// each slice where the operator placed it. The slices stay in design space, so the centring is
    /// the same on every TV — a pasted label does not wander with the panel's resolution.
    /// Screen geometry, so it is immutable: two equal plans compare equal and hash the same.</summary>
    public static ScreenPlan Plan(IReadOnlyList<OutputSlice> slices, int canvasW, int canvasH,
        int? designW, int? designH, int screenW, int screenH)
        => Plan(ScreenLayout.From(slices, designW, designH), canvasW, canvasH, screenW, screenH);

    /// <summary>The same, from a layout already built. Without a layout the whole canvas is
    /// fitted to the screen as one slice.</summary>
    public static ScreenPlan Plan(ScreenLayout? layout, int canvasW, int canvasH, int screenW, int screenH)
    {
        // Over-range sizes are cut to MaxCoordinate before any multiplication, which keeps the
        // products well inside double precision and the int range.
        canvasW = Math.Min(canvasW, MaxCoordinate);
        canvasH = Math.Min(canvasH, MaxCoordinate);
        screenW = Math.Clamp(screenW, 0, MaxCoordinate);
        screenH = Math.Clamp(screenH, 0, MaxCoordinate);
        // With nothing to show, the plan has the screen's size, a scale of 1 and no draws.
        if (canvasW <= 0 || canvasH <= 0 || screenW == 0 || screenH == 0)
            return new ScreenPlan(screenW, screenH, 1, false, NoDraws);

        if (layout is null)
        {
            var (x, y, w, h) = Fit(canvasW, canvasH, screenW, screenH);
            // Fit clamps and rounds, so the scale is computed again here from the raw ratio.
            double s = Math.Min((double)screenW / canvasW, (double)screenH / canvasH);
            return new ScreenPlan(screenW, screenH, s, canvasW != screenW || canvasH != screenH,
                [new SliceDraw(0, 0, canvasW, canvasH, x, y, x + w, y + h, 0, w == canvasW && h == canvasH)]);
        }

        // A layout without a design size uses the screen's own size, so k becomes 1 and the
        // offsets become 0.
        int dw = layout.DesignWidth ?? screenW, dh = layout.DesignHeight ?? screenH;
        double k = Math.Min((double)screenW / dw, (double)screenH / dh);
        // Letterbox offsets centre the scaled design. For a 1920×1080 design on a 1280×1024
        // screen, k = 2/3, ox = 0 and oy = 152.
        double ox = (screenW - dw * k) / 2, oy = (screenH - dh * k) / 2;

        var draws = new List<SliceDraw>(layout.Slices.Count);
        foreach (var s in layout.Slices)
            if (Draw(s, canvasW, canvasH, dw, dh, k, ox, oy) is { } d)
                draws.Add(d);
        return new ScreenPlan(screenW, screenH, k, dw != screenW || dh != screenH, draws.ToArray());
    }

    // ───────────────────────────── the geometry, once ──────────────────────────

    /// <summary>Cuts where the visible window meets this slice, and shows those cuts at their
    /// configured place on the screen.</summary>
    static SliceDraw? Draw(SliceSpec s, int cw, int ch, int dw, int dh, double k, double ox, double oy)
    {
        // What part of the visible window this slice can show.
        int sx0 = Math.Max(0, -s.InX), sx1 = Math.Min(s.InW, cw - s.InX);
        // The visible crop is in slice-local coordinates, clipped to the canvas. A slice lying
        // wholly outside the canvas gives an empty range and draws nothing.
        int sy0 = Math.Max(0, -s.InY), sy1 = Math.Min(s.InH, ch - s.InY);
        if (sx1 <= sx0 || sy1 <= sy0) return null;

        // The whole slice after the card's own rotation, at the size it will land on.
        bool turned = (s.Orient & 1) == 1;
        var (dx, dy, dW, dH) = s.HasOut
            ? (s.OutX!.Value, s.OutY!.Value, s.OutW!.Value, s.OutH!.Value)
            : Fit(turned ? s.InH : s.InW, turned ? s.InW : s.InH, dw, dh);

        // The visible crop carried into the turned frame: x along its width tw, y along its height th.
        (int cx, int cx2, int tw, int cy, int cy2, int th) = (s.Orient & 3) switch
        {
            0 => (sx0, sx1, s.InW, sy0, sy1, s.InH),
            1 => (s.InH - sy1, s.InH - sy0, s.InH, sx0, sx1, s.InW),
            2 => (s.InW - sx1, s.InW - sx0, s.InW, s.InH - sy1, s.InH - sy0, s.InH),
            _ => (sy0, sy1, s.InH, s.InW - sx1, s.InW - sx0, s.InW),
        };
        // Orient values 4 and up carry the mirror bit, so the turned crop is reflected across the
        // turned width: with tw = 100 and the crop 10..30, it becomes 70..90.
        if (s.Orient >= 4)
            (cx, cx2) = (tw - cx2, tw - cx);   // mirrored across the turned width

        // The edges draw to OUR rounding — neighbours meet with nothing between them on any TV.
        int x0 = Edge(dx + (double)dW * cx / tw, k, ox), x1 = Edge(dx + (double)dW * cx2 / tw, k, ox);
        int y0 = Edge(dy + (double)dH * cy / th, k, oy), y1 = Edge(dy + (double)dH * cy2 / th, k, oy);
        // An edge can round to the same pixel as its partner when the scale is tiny, and then the
        // piece is dropped.
        if (x1 <= x0 || y1 <= y0) return null;

        // Exact only at 1:1, when the landed size is the source size, turned if the slice is.
        int srcW = sx1 - sx0, srcH = sy1 - sy0;
        // Exact needs k == 1 and a landed size equal to the source crop, swapped when the
        // orientation is a quarter turn, so the blit can copy pixels unscaled.
        bool exact = k == 1 && x1 - x0 == (turned ? srcH : srcW) && y1 - y0 == (turned ? srcW : srcH);
        return new SliceDraw(s.InX + sx0, s.InY + sy0, srcW, srcH, x0, y0, x1, y1, s.Orient, exact);
    }

    /// <summary>
    /// Each edge is rounded on its own, so two neighbours that share a design edge land on the same
    /// pixel and leave no gap or overlap.
    /// </summary>
    static int Edge(double v, double k, double o)
        => (int)Math.Clamp(Math.Floor(v * k + o + 0.5), -EdgeLimit, EdgeLimit);

    /// <summary>Evenly divides the canvas into cols×rows tiles, each shown at its own size at the
    /// origin.</summary>
    public static List<OutputSlice> Split(int canvasW, int canvasH, int cols, int rows)
    {
        var list = new List<OutputSlice>();
        // Tile counts are clamped to 1..MaxSlices, so zero or negative counts still give at least
        // one tile.
        if (canvasW <= 0 || canvasH <= 0) return list;
        cols = Math.Clamp(cols, 1, MaxSlices);
        rows = Math.Clamp(rows, 1, MaxSlices);
        for (int r = 0; r < rows; r++)
        {
            // A long product keeps r * canvasH from overflowing. Rows that are split unevenly
            // differ by at most one pixel, and their edges meet exactly: 10 rows of 3 give
            // 0,0,0,1,1,1,2,2,2,3.
            int y0 = (int)((long)r * canvasH / rows), y1 = (int)((long)(r + 1) * canvasH / rows);
            for (int c = 0; c < cols; c++)
            {
                int x0 = (int)((long)c * canvasW / cols), x1 = (int)((long)(c + 1) * canvasW / cols);
                list.Add(new OutputSlice
                {
                    InX = x0, InY = y0, InW = x1 - x0, InH = y1 - y0,
                    OutX = 0, OutY = 0, OutW = x1 - x0, OutH = y1 - y0,
                });
            }
        }
        return list;
    }
}
