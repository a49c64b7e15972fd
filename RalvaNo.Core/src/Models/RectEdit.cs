namespace RalvaNo.Core.Models;

/// <summary>Pure rectangle math for the transform editor: resizing by handle (with
/// aspect lock), snapping edges onto targets, and the thirds guides.</summary>
public static class RectEdit
{
    /// <summary>Resizes <paramref name="rect"/> (within a <paramref name="min"/> of at
    /// least one pixel) by dragging <paramref name="handle"/> with a pointer delta.
    /// <paramref name="keepRatio"/> holds the rectangle's w/h ratio; corners scale
    /// from their opposite corner, or from the center when <paramref name="fromCenter"/>,
    /// which keeps the rectangle's center in place.</summary>
    public static PixelRect Resize(PixelRect rect, RectHandle handle, int dx, int dy,
        bool keepRatio, bool fromCenter, int min)
    {
        // Move moves the rectangle without resizing it.
        if (handle == RectHandle.Move)
            return rect with { X = rect.X + dx, Y = rect.Y + dy };
        min = Math.Max(1, min);

        bool left = handle is RectHandle.Left or RectHandle.TopLeft or RectHandle.BottomLeft;
        bool right = handle is RectHandle.Right or RectHandle.TopRight or RectHandle.BottomRight;
        bool top = handle is RectHandle.Top or RectHandle.TopLeft or RectHandle.TopRight;
        bool bottom = handle is RectHandle.Bottom or RectHandle.BottomLeft or RectHandle.BottomRight;

        // Edge dragged outward grows the rectangle; inward shrinks it. From the
        // center both sides move, so the delta counts double.
        int growW = (right ? dx : left ? -dx : 0) * (fromCenter ? 2 : 1);
        int growH = (bottom ? dy : top ? -dy : 0) * (fromCenter ? 2 : 1);
        int w = rect.W + growW;
        int h = rect.H + growH;

        // A side handle on x sets the width, one on y the height; corners set both.
        bool anchorLeft = left || right;
        bool anchorTop = top || bottom;
        // A zero-sized rectangle has no ratio, so it is resized freely.
        if (keepRatio && rect.W > 0 && rect.H > 0)
        {
            double ratio = (double)rect.W / rect.H;
            if (anchorLeft && anchorTop)
            {
                // Corners keep the larger relative change.
                if (Math.Abs(w / (double)rect.W - 1) >= Math.Abs(h / (double)rect.H - 1))
                    h = Round(w / ratio);
                else
                    w = Round(h * ratio);
            }
            else if (anchorLeft)
                h = Round(w / ratio);   // side handles follow the dragged width/height
            else
                w = Round(h * ratio);

            // Never below the minimum; raising the size keeps the ratio.
            int minW = Math.Max(min, Round(min * ratio));
            int minH = Math.Max(min, Round(min / ratio));
            if (w < minW || h < minH)
            {
                w = minW;
                h = minH;
            }
        }
        else
        {
            w = Math.Max(min, w);
            h = Math.Max(min, h);
        }

        // Centered or untouched axes keep the center; a left handle pins the right edge, a right
        // handle pins the left.
        int x = fromCenter || !anchorLeft ? rect.X + ((rect.W - w) >> 1) : left ? rect.Right - w : rect.X;
        int y = fromCenter || !anchorTop ? rect.Y + ((rect.H - h) >> 1) : top ? rect.Bottom - h : rect.Y;
        return new PixelRect(x, y, w, h);
    }

    /// <summary>The nearest pair of candidate edge and target edge, when one is within
    /// <paramref name="tolerance"/> pixels (ties keep the first pair found):
    /// the delta to add and the edge it lands on.</summary>
    public static (int Delta, int Edge)? Snap(
        IReadOnlyList<int> edges, IReadOnlyList<int> targets, double tolerance)
    {
        (int Delta, int Edge)? best = null;
        long bestDistance = long.MaxValue;
        foreach (int edge in edges)
            foreach (int target in targets)
            {
                // Differences are taken in long so distant int edges can't overflow.
                long delta = (long)target - edge;
                long distance = Math.Abs(delta);
                // The strict less-than keeps the first pair on ties.
                if (distance <= tolerance && distance < bestDistance)
                {
                    best = ((int)delta, target);
                    bestDistance = distance;
                }
            }
        return best;
    }

    /// <summary>The three lines of one axis over a span: its start (=
    /// <paramref name="start"/>), its center, and its far end (= start + length).</summary>
    public static int[] Lines(int start, int length) =>
        [start, start + (length >> 1), start + length];

    /// <summary>Arrow-key nudge: moves the rectangle by the delta, or resizes it from
    /// its bottom-right corner, never below the minimum.</summary>
    public static PixelRect Nudge(PixelRect rect, int dx, int dy, bool resize, int min = 1)
    {
        if (!resize)
            return rect with { X = rect.X + dx, Y = rect.Y + dy };
        min = Math.Max(1, min);
        return rect with { W = Math.Max(min, rect.W + dx), H = Math.Max(min, rect.H + dy) };
    }

    /// <summary>
    /// Rounds halves up and clamps to int range before the cast.
    /// </summary>
    private static int Round(double v) => (int)Math.Clamp(Math.Floor(v + 0.5), int.MinValue, int.MaxValue);
}
