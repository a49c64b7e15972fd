/*
 * Produces the test card's frames in a slot that the compositor reads. A background STA thread
 * renders the static card for one frame rate into a tightly packed BGRA array, along with a glyph
 * for each digit and the colon and a downscaled preview. Each tick, Frame then rewrites only the
 * regions that change, under _lock: the timecode, the lit cadence cell and the two sweeps. Before
 * that, it restores the pixels under the previous tick's sweeps from the still. A frame-rate
 * change starts a new build while the old still stays in use, and installing the new still or a
 * failed in-place edit makes the next tick copy the whole still first.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RalvaNo.Core.Models;
using RalvaNo.Media.Compose;
using RalvaNo.Media.Video;

namespace RalvaNo.App.Composite;

/// <summary>
/// The test card. The card is a still image drawn once on a
/// background thread; each tick only the timecode, the cadence row and the two
/// sweeps are rewritten into the slot.
/// </summary>
public sealed class TestCardFrames : IDisposable
{
    private readonly Action<BitmapSource> _stillReady;
    private readonly object _lock = new();

    /// <summary>
    /// The installed still; null until the first build finishes, and while it is null Advance
    /// writes nothing and starts no rebuild.
    /// </summary>
    private Still? _still;
    /// <summary>
    /// True while a build thread is running, so a rate change seen on several ticks starts only one
    /// build.
    /// </summary>
    private bool _building;
    /// <summary>
    /// The last tick written; -1 means none, so a freshly installed still is written even if the
    /// clock has not moved.
    /// </summary>
    private long _lastTick = -1;

    /// <summary>The previous tick's sweeps, so they can be put back before the new ones exist.</summary>
    private PixelRect[] _sweeps = [];

    /// <summary>Set when the whole frame must be rewritten next tick.</summary>
    private bool _whole;

    /// <summary>A scratch row for solid fills.</summary>
    private readonly byte[] _row;

    public TestCardFrames(int width, int height, Action<BitmapSource>? stillReady = null)
    {
        Card = new TestCard(width, height);
        // One row of the full card width, so any fill clipped to the card fits in it.
        _row = new byte[Card.Width * 4];
        _stillReady = stillReady;

        // The build thread takes _lock before installing its result, so it waits here until the
        // constructor returns; the first still arrives asynchronously.
        lock (_lock)
            Build(ProgramClock.Current.Item2);
    }

    public TestCard Card { get; }

    /// <summary>The card's slot. Call once per tick, <b>before</b> composing.</summary>
    public FrameSlot Frame()
    {
        // Tick and rate are read once and used together, so the sweeps and title all match the
        // same rate.
        var (tick, fps) = ProgramClock.Current;

        lock (_lock)
            Advance(tick, fps);

        return Slot;
    }

    /// <summary>The slot itself, for the preview to hold on to without advancing a second time.</summary>
    public FrameSlot Slot { get; } = new();

    public void Dispose()
    {
        // Only sets the flag: Advance stops writing, and a build already running discards its
        // result instead of installing it.
        lock (_lock)
            _disposed = true;
    }

    private bool _disposed;

    private void Advance(long tick, double fps)
    {
        if (_disposed) return;

        // A failed build leaves the previous still in place and clears _building, so the next tick
        // whose rate still differs starts another.
        if (_still is { } current && Math.Abs(current.Fps - fps) > 0.001 && !_building)
            Build(fps);

        // A repeated tick returns here, so calling Frame twice in one tick edits the slot once.
        if (_still is not { } still || tick == _lastTick) return;

        if (_whole)
        {
            // The whole still replaces the slot, which also erases any sweep drawn before, so
            // there is nothing left to restore.
            Slot.Write(still.Pixels, Card.Width, Card.Height, Card.Width * 4, false);
            _sweeps = [];
            _whole = false;
        }

        // Built from wall time, not from the tick, so it shows the local clock moved by
        // ProgramClock.WallOffset.
        var timecode = TestCard.Timecode(SecondsOfDay(), fps);
        var lit = TestCard.CadenceIndex(tick);
        var sweeps = new[] { Card.VerticalSweep(tick, fps), Card.HorizontalSweep(tick, fps) };

        // A sweep only covers the pixels it passes over, so last tick's has to be
        // put back or it would never go away.
        var old = _sweeps;
        // Everything the callback may touch: last tick's sweeps to restore, each block's timecode
        // and cadence row, and the new sweeps.
        var dirty = new List<PixelRect>(old.Length + sweeps.Length + 2 * Card.Blocks);

        dirty.AddRange(old);

        for (var b = 0; b < Card.Blocks; b++)
        {
            dirty.Add(Card.Time(b));
            dirty.Add(Card.CadenceRow(b));
        }

        dirty.AddRange(sweeps);

        var card = Card;
        var row = _row;

        if (!Slot.EditBgra(card.Width, card.Height, dirty, (data, stride) =>
        {
            // Width and height are the card's, which bounds every clipped fill to the scratch
            // row's length.
            var px = new Pixels(data, stride, card.Width, card.Height, row);

            foreach (var r in old) px.Copy(r, still.Pixels);

            for (var b = 0; b < card.Blocks; b++)
            {
                var time = card.Time(b);

                var x = time.X;

                // Only the digits and the colon have glyphs; any other character is skipped
                // without moving x, so the following glyphs close up.
                foreach (var mark in timecode)
                    if (still.Glyphs.TryGetValue(mark, out var g))
                    {
                        px.Blit(g, x, time.Y);
                        x += g.Width;
                    }

                // Ten cells per block; the cell equal to lit is white and the rest match the grey
                // the still painted under them.
                for (var r = 0; r < 10; r++)
                    px.Fill(card.Cadence(b, r), r == lit ? 0xFFFFFFFF : 0xFF404040);
            }

            // Sweeps are drawn last, so one crossing the timecode or cadence row stays visible
            // over them.
            foreach (var s in sweeps) px.Fill(s, 0xFFFFFFFF);
        }))
        {
            // The slot could not be edited in place: rewrite the whole frame next tick.
            _whole = true;
            // _sweeps and _lastTick stay unchanged, so the next tick writes the whole still and
            // draws this tick's regions again.
            return;
        }

        _sweeps = sweeps;
        _lastTick = tick;
    }

    /// <summary>
    /// Local time of day, moved by the program clock's wall offset.
    /// </summary>
    private static double SecondsOfDay()
    {
        // Adding the offset to the date-time rather than to the seconds lets TimeOfDay wrap at
        // midnight, keeping the result in 0 to 86400.
        var now = DateTime.Now + ProgramClock.WallOffset;

        return now.TimeOfDay.TotalSeconds;
    }

    private void Build(double fps)
    {
        // Callers hold _lock here, so the flag and the check in Advance cannot interleave.
        _building = true;

        var card = Card;

        var thread = new Thread(() =>
        {
            Still? still = null;

            try
            {
                still = Still.Draw(card, fps);
            }
            catch (Exception ex)
            {
                // On failure still stays null, and the lock block below only clears _building.
                FrameErrors.Report("cartão de teste", ex);
            }

            lock (_lock)
            {
                _building = false;

                if (_disposed || still is null) return;

                _still = still;
                _whole = true;
                // Resetting _lastTick makes the next Frame write the new still even within the
                // same tick.
                _lastTick = -1;
            }

            var bmp = still?.Preview;

            // Called on the build thread, outside the lock; the preview is frozen, so the receiver
            // may use it from another thread.
            if (bmp is not null)
                _stillReady?.Invoke(bmp);
        })
        { IsBackground = true, Name = "Cartão de teste" };

        // WPF drawing visuals and RenderTargetBitmap need an STA thread.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>Writes into the composite, clipped to it.</summary>
    private readonly struct Pixels(nint data, int stride, int width, int height, byte[] row)
    {
        /// <summary>
        /// Intersects r with the frame; false when nothing remains. Example: X = -5, W = 20 on a
        /// 1920-wide frame gives x0 = 0, x1 = 15.
        /// </summary>
        private bool Clip(PixelRect r, out int x0, out int y0, out int x1, out int y1)
        {
            x0 = Math.Max(0, r.X);
            y0 = Math.Max(0, r.Y);
            x1 = Math.Min(width, r.Right);
            y1 = Math.Min(height, r.Bottom);

            return x1 > x0 && y1 > y0;
        }

        public void Copy(PixelRect r, byte[] still)
        {
            if (!Clip(r, out var x0, out var y0, out var x1, out var y1)) return;

            var bytes = (x1 - x0) * 4;

            for (var y = y0; y < y1; y++)
                Marshal.Copy(still, (y * width + x0) * 4, data + (y * stride + x0 * 4), bytes);
        }

        public void Fill(PixelRect r, uint argb)
        {
            if (!Clip(r, out var x0, out var y0, out var x1, out var y1)) return;

            var bytes = (x1 - x0) * 4;

            // On a little-endian machine each 0xAARRGGBB value is laid out as B, G, R, A, the byte
            // order of Pbgra32.
            MemoryMarshal.Cast<byte, uint>(row.AsSpan(0, bytes)).Fill(argb);

            for (var y = y0; y < y1; y++)
                Marshal.Copy(row, 0, data + (y * stride + x0 * 4), bytes);
        }

        public void Blit(Glyph g, int x, int y)
        {
            if (!Clip(new PixelRect(x, y, g.Width, g.Height), out var x0, out var y0, out var x1, out var y1)) return;

            var bytes = (x1 - x0) * 4;

            for (var yy = y0; yy < y1; yy++)
                Marshal.Copy(g.Bytes, ((yy - y) * g.Width + (x0 - x)) * 4, data + (yy * stride + x0 * 4), bytes);
        }
    }

    private sealed record Glyph(int Width, int Height, byte[] Bytes);

    /// <summary>
    /// The frame, drawn once, with the digit glyphs the timecode is blitted from.
    /// </summary>
    private sealed class Still
    {
        private Still(byte[] pixels, double fps, Dictionary<char, Glyph> glyphs, BitmapSource preview)
        {
            Pixels = pixels;
            Fps = fps;
            Glyphs = glyphs;
            Preview = preview;
        }

        public byte[] Pixels { get; }

        public double Fps { get; }

        public Dictionary<char, Glyph> Glyphs { get; }

        public BitmapSource Preview { get; }

        /// <summary>
        /// Rendered at 96 dpi, so one drawing unit is one pixel and the card's pixel rectangles
        /// land exactly.
        /// </summary>
        public static Still Draw(TestCard card, double fps)
        {
            var visual = new DrawingVisual();

            using (var dc = visual.RenderOpen())
                Paint(dc, card, fps);

            var target = new RenderTargetBitmap(card.Width, card.Height, 96, 96, PixelFormats.Pbgra32);

            target.Render(visual);

            var pixels = new byte[card.Width * 4 * card.Height];

            target.CopyPixels(pixels, card.Width * 4, 0);

            return new Still(pixels, fps, DrawGlyphs(card), MakePreview(pixels, card.Width, card.Height));
        }

        private static SolidColorBrush Brush(uint argb)
        {
            // Splits 0xAARRGGBB into its four bytes; the brush is frozen so it can be drawn off
            // the UI thread.
            var b = new SolidColorBrush(Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));

            b.Freeze();

            return b;
        }

        private static void Fill(DrawingContext dc, PixelRect r, uint argb)
            => dc.DrawRectangle(Brush(argb), null, new Rect(r.X, r.Y, r.W, r.H));

        private static readonly Typeface Text = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

        private static readonly Typeface Bold = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

        private static readonly Typeface Digits = new(new FontFamily("Consolas"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

        private static void Paint(DrawingContext dc, TestCard card, double fps)
        {
            var (w, h) = (card.Width, card.Height);
            // Scale relative to a 1080-pixel short side. Example: 3840×2160 gives 2.0, and
            // 1280×720 gives about 0.67.
            var unit = Math.Min(w, h) / 1080.0;

            Fill(dc, new PixelRect(0, 0, w, h), 0xFF232323);

            // A grid every 100 px, heavier every 500 — what tells the eye a seam moved.
            var grid = Brush(0xFF3A3A3A);

            // Multiples of 500 are skipped here because the major grid below draws them two pixels
            // wide, from x - 1 to x + 1.
            for (var x = 100; x < w; x += 100)
                if (x % 500 != 0)
                    dc.DrawRectangle(grid, null, new(x, 0, 1, h));

            for (var y = 100; y < h; y += 100)
                if (y % 500 != 0)
                    dc.DrawRectangle(grid, null, new(0, y, w, 1));

            var gridMajor = Brush(0xFF8A8A8A);

            for (var x = 500; x < w; x += 500)
                dc.DrawRectangle(gridMajor, null, new(x - 1, 0, 2, h));

            for (var y = 500; y < h; y += 500)
                dc.DrawRectangle(gridMajor, null, new(0, y - 1, w, 2));

            for (var b = 0; b < card.Blocks; b++)
            {
                foreach (var f in card.Bars(b).Concat(card.Steps(b)))
                    Fill(dc, f.Rect, f.Argb);

                foreach (var f in card.Ramps(b))
                    Ramp(dc, f);

                Circle(dc, card.Circle(b), unit);
                Title(dc, card, b, fps);

                var plate = card.Time(b);
                // The timecode plate is padded by at least two pixels, so its border stays outside
                // the region the glyphs are blitted into.
                var pad = Math.Max(2, (int)Math.Round(6 * unit));
                Plate(dc, new PixelRect(plate.X - pad, plate.Y - pad, plate.W + 2 * pad, plate.H + 2 * pad));

                // The same grey Advance uses for unlit cells, so restoring the still and drawing
                // unlit cells agree.
                for (var r = 0; r < 10; r++)
                    Fill(dc, card.Cadence(b, r), 0xFF404040);
            }

            Labels(dc, card, unit);
            Border(dc, card, unit);
        }

        private static void Ramp(DrawingContext dc, TestCardFill f)
        {
            // Only the RGB of the fill is used; the ramp always runs opaque from black at the left
            // to that colour at the right.
            var end = Color.FromArgb(0xFF, (byte)(f.Argb >> 16), (byte)(f.Argb >> 8), (byte)f.Argb);
            var brush = new LinearGradientBrush(Colors.Black, end, new(0, 0.5), new(1, 0.5));

            brush.Freeze();

            dc.DrawRectangle(brush, null, new(f.Rect.X, f.Rect.Y, f.Rect.W, f.Rect.H));
        }

        /// <summary>
        /// The tuple holds centre x, centre y and radius; the cross spans the full diameter through
        /// the centre.
        /// </summary>
        private static void Circle(DrawingContext dc, (double, double, double) c, double unit)
        {
            var ink = Brush(0xFFFFFFFF);
            var pen = new Pen(ink, Math.Max(2, Math.Round(3 * unit)));

            pen.Freeze();

            dc.DrawEllipse(null, pen, new(c.Item1, c.Item2), c.Item3, c.Item3);

            var cross = new Pen(ink, Math.Max(1, Math.Round(unit)));

            cross.Freeze();

            dc.DrawLine(cross, new(c.Item1 - c.Item3, c.Item2), new(c.Item1 + c.Item3, c.Item2));
            dc.DrawLine(cross, new(c.Item1, c.Item2 - c.Item3), new(c.Item1, c.Item2 + c.Item3));
        }

        private static void Plate(DrawingContext dc, PixelRect r)
        {
            // Filling a rectangle one pixel larger first leaves a one-pixel grey rim around the
            // dark plate.
            Fill(dc, new PixelRect(r.X - 1, r.Y - 1, r.W + 2, r.H + 2), 0xFF606060);
            Fill(dc, r, 0xFF101010);
        }

        private static FormattedText Format(string text, Typeface face, double size, uint argb)
            => new(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, face, Math.Max(1, size), Brush(argb), 1);

        private static void Title(DrawingContext dc, TestCard card, int b, double fps)
        {
            var r = card.Title(b);

            Plate(dc, r);

            // Three strata, measured to the block so neither clips.
            var lines = card.TitleLines(b, fps);
            // One size per line, so TitleLines must return at most three. Example: an 880×200
            // block gives min(40, 40) = 40, min(60, 48.9) = 48.9 and min(36, 51.8) = 36.
            var sizes = new[]
            {
                Math.Min(0.20 * r.H, r.W / 22.0),
                Math.Min(0.30 * r.H, r.W / 18.0),
                Math.Min(0.18 * r.H, r.W / 17.0),
            };

            // The first two lines are bold and the rest regular; only the middle line is pure
            // white.
            var formatted = lines.Select((line, i) => Format(line, i < 2 ? Bold : Text, sizes[i], i == 1 ? 0xFFFFFFFF : 0xFFC8C8C8)).ToList();

            // The lines are stacked by their measured heights, and the stack is centred vertically
            // in the block.
            var y = r.Y + (r.H - formatted.Sum(t => t.Height)) / 2;

            foreach (var t in formatted)
            {
                dc.DrawText(t, new Point(r.X + (r.W - t.Width) / 2, y));
                y += t.Height;
            }
        }

        private static void Labels(DrawingContext dc, TestCard card, double unit)
        {
            var (w, h) = (card.Width, card.Height);
            // Axis labels name each major grid line, placed just right of or below it.
            var font = Math.Max(12, 22 * unit);

            for (var x = 500; x < w; x += 500)
                dc.DrawText(Format(x.ToString(CultureInfo.InvariantCulture), Text, font, 0xFFB0B0B0), new(x + 6, 8 + 6 * unit));

            for (var y = 500; y < h; y += 500)
                dc.DrawText(Format(y.ToString(CultureInfo.InvariantCulture), Text, font, 0xFFB0B0B0), new(10 + 6 * unit, y + 4));

            var m = Math.Max(14, 34 * unit);
            var pad = 12 + 8 * unit;

            var tm = Format("▲ TOPO", Bold, m, 0xFFFFFFFF);
            var tb = Format("▼ BASE", Bold, m, 0xFFFFFFFF);
            var te = Format("◀ ESQUERDA", Bold, m, 0xFFFFFFFF);
            var td = Format("DIREITA ▶", Bold, m, 0xFFFFFFFF);

            LabelOnPlate(dc, tm, (w - tm.Width) / 2, h * 0.04);
            LabelOnPlate(dc, tb, (w - tb.Width) / 2, h * 0.96 - tb.Height);
            LabelOnPlate(dc, te, pad, h * 0.65);
            LabelOnPlate(dc, td, w - pad - td.Width, h * 0.65);

            // At unit 1 this gives 12, which keeps corner labels clear of the 4-pixel border arms.
            var off = Math.Max(4, Math.Round(4 * unit)) + 8;

            foreach (var (right, bottom) in new[] { (false, false), (true, false), (false, true), (true, true) })
            {
                var t = Format(card.CornerLabel(right, bottom), Text, font, 0xFFFFFFFF);

                dc.DrawText(t, new(right ? w - off - t.Width : off, bottom ? h - off - t.Height : off));
            }
        }

        private static void LabelOnPlate(DrawingContext dc, FormattedText t, double x, double y)
        {
            // The plate spans the text height exactly and is widened by a fifth of that height on
            // each side only.
            var pad = t.Height * 0.20;

            Plate(dc, new PixelRect((int)Math.Round(x - pad), (int)Math.Round(y), (int)Math.Round(t.Width + 2 * pad), (int)Math.Round(t.Height)));
            dc.DrawText(t, new(x, y));
        }

        /// <summary>
        /// A white two-pixel frame around the edge and white corner marks, so a crop
        /// or an offset shows at a glance.
        /// </summary>
        private static void Border(DrawingContext dc, TestCard card, double unit)
        {
            var (w, h) = (card.Width, card.Height);

            foreach (var r in new[] { new PixelRect(0, 0, w, 2), new PixelRect(0, h - 2, w, 2), new PixelRect(0, 0, 2, h), new PixelRect(w - 2, 0, 2, h) })
                Fill(dc, r, 0xFFFFFFFF);

            // Each corner gets a horizontal and a vertical arm, 5 % of the short side long.
            var iw = (int)Math.Round(0.05 * Math.Min(w, h));
            // Example at 1920×1080: the arms are 54 pixels long and 4 thick.
            var ih = Math.Max(4, (int)Math.Round(4 * unit));

            // The horizontal arms of the four corners; the loop below draws the vertical ones with
            // length and thickness swapped.
            foreach (var (x, y) in new[] { (0, 0), (w - iw, 0), (0, h - ih), (w - iw, h - ih) })
                Fill(dc, new(x, y, iw, ih), 0xFFFFFFFF);

            foreach (var (x, y) in new[] { (0, 0), (w - ih, 0), (0, h - iw), (w - ih, h - iw) })
                Fill(dc, new(x, y, ih, iw), 0xFFFFFFFF);
        }

        private static Dictionary<char, Glyph> DrawGlyphs(TestCard card)
        {
            var glyphs = new Dictionary<char, Glyph>();

            foreach (var c in "0123456789:")
            {
                var width = c == ':' ? card.ColonWidth : card.DigitWidth;
                var height = card.GlyphHeight;

                // White on the plate colour, so a blitted digit matches the plate under it.
                var visual = new DrawingVisual();

                using (var dc = visual.RenderOpen())
                {
                    // The same dark fill as the inner part of Plate.
                    Fill(dc, new PixelRect(0, 0, width, height), 0xFF101010);

                    // The text is sized to 85% of the cell height and centred in the cell.
                    var face = Format(c.ToString(), Digits, height * 0.85, 0xFFFFFFFF);

                    dc.DrawText(face, new((width - face.Width) / 2, (height - face.Height) / 2));
                }

                var target = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);

                target.Render(visual);

                var bytes = new byte[width * 4 * height];

                target.CopyPixels(bytes, width * 4, 0);

                glyphs[c] = new Glyph(width, height, bytes);
            }

            return glyphs;
        }

        private static BitmapSource MakePreview(byte[] pixels, int width, int height)
        {
            const int cap = 1920;

            // The width is capped at 1920 and never enlarged. Example: 3840×2160 gives scale 0.5,
            // a 1920×1080 preview, and source pixel (2x, 2y).
            var scale = Math.Min(1.0, cap / (double)width);

            var pw = Math.Max(1, (int)(width * scale));
            var ph = Math.Max(1, (int)(height * scale));

            var small = new byte[pw * 4 * ph];

            for (var y = 0; y < ph; y++)
            {
                // Nearest-neighbour sampling; the clamp keeps a rounded-up source index inside the
                // image.
                var sy = Math.Min(height - 1, (int)(y / scale));

                for (var x = 0; x < pw; x++)
                {
                    var sx = Math.Min(width - 1, (int)(x / scale));

                    Buffer.BlockCopy(pixels, (sy * width + sx) * 4, small, (y * pw + x) * 4, 4);
                }
            }

            var bmp = BitmapSource.Create(pw, ph, 96, 96, PixelFormats.Pbgra32, null, small, pw * 4);

            // Frozen so the build thread can hand it to another thread.
            bmp.Freeze();

            return bmp;
        }
    }
}
