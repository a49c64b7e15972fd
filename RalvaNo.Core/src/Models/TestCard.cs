/*
 * Computes the layout of a generated test card from the width and height given to the constructor:
 * rectangles, colors and label text for a renderer. The frame is split into Blocks equal columns,
 * and each per-block method places its element inside column i through Block. Vertical bands are
 * fixed fractions of Height, taken through Y. Tick-based methods give the moving sweeps and the
 * lit cadence box for a frame number at a given fps. All rounding uses one half-up helper, so
 * neighbouring edges land on the same integer.
 */
using System.Globalization;

namespace RalvaNo.Core.Models;

/// <summary>Cartão de teste gerado pela aplicação — nunca é carregado de imagens.</summary>
public sealed class TestCard
{
    /// <summary>
    /// Together with the Pattern kind, this value marks a layer as this card in IsCard.
    /// </summary>
    public const string Source = "card";
    public const string DefaultName = "Cartão de teste";
    /// <summary>
    /// Pixels the sweeps advance per second of ticks; see Distance.
    /// </summary>
    public const double SweepSpeed = 960d;
    public const int MinorGrid = 100;
    public const int MajorGrid = 500;
    public const int CadenceBoxes = 10;
    /// <summary>
    /// Gray patches from black to white; Steps divides by GraySteps - 1.
    /// </summary>
    public const int GraySteps = 11;

    public const uint Background = 0xFF232323;
    public const uint MinorLine = 0xFF3A3A3A;
    public const uint MajorLine = 0xFF8A8A8A;
    public const uint Plate = 0xFF101010;
    public const uint PlateBorder = 0xFF606060;
    public const uint Lit = 0xFFFFFFFF;
    public const uint Unlit = 0xFF404040;
    public const uint Sweep = 0xFFFFFFFF;

    // Barras de cor a 75%, em ARGB empacotado.
    public static readonly IReadOnlyList<uint> BarColors =
    [
        0xFFBFBFBF, 0xFFBFBF00, 0xFF00BFBF, 0xFF00BF00,
        0xFFBF00BF, 0xFFBF0000, 0xFF0000BF
    ];

    /// <summary>
    /// One ramp row per entry, top to bottom in this order.
    /// </summary>
    public static readonly IReadOnlyList<uint> RampColors = [0xFFFFFFFF, 0xFFFF0000, 0xFF00FF00, 0xFF0000FF];

    public TestCard(int width, int height)
    {
        // Sizes below 16 are raised to 16, so the divisions and minimum sizes below stay positive.
        Width = Math.Max(16, width);
        Height = Math.Max(16, height);
        // Columns follow the rounded aspect ratio, kept in 1..16. For example, 1920x1080 gives 2,
        // 3840x1080 gives 4 and 1080x1920 gives 1.
        Blocks = Math.Clamp(Round((double)Width / Height), 1, 16);
        // Sweep thickness is 8 px per 1080 of the short side, never below 4. A 480 px short side
        // gives 3.56, which becomes 4.
        SweepThickness = Math.Max(4, Round(8d * Math.Min(Width, Height) / 1080d));

        var glyph = Y(0.11);
        var blockWidth = Width / Blocks;
        // This is the widest timecode: eight digits and three colons. Past 90% of a block, glyph
        // is scaled down to fit, but not below 8. At 1080x1920, glyph 211 gives 1205 against 972,
        // so glyph becomes round(211*972/1205) = 170.
        var worst = 8 * Round(0.6 * glyph) + 3 * Round(0.3 * glyph);
        if (worst > 0.90 * blockWidth)
        {
            glyph = Math.Max(8, Round(glyph * 0.90 * blockWidth / worst));
        }

        GlyphHeight = glyph;
        DigitWidth = Round(0.6 * glyph);
        ColonWidth = Round(0.3 * glyph);
        CadenceSize = Math.Max(4, Round(glyph * 0.3));
    }

    public int Width { get; }
    public int Height { get; }
    public int Blocks { get; }
    public int SweepThickness { get; }
    public int GlyphHeight { get; }
    public int DigitWidth { get; }
    public int ColonWidth { get; }
    public int CadenceSize { get; }

    /// <summary>Camada que carrega o cartão interno.</summary>
    public static bool IsCard(CompositeLayer layer) =>
        layer.Kind == LayerSourceKind.Pattern && layer.Source == Source;

    /// <summary>
    /// Edges are rounded multiples of Width/Blocks, so columns share edges and the last ends at
    /// Width. At 1921 wide with 2 blocks, the columns are 0–961 and 961–1921.
    /// </summary>
    public PixelRect Block(int i)
    {
        var from = Round(i * (double)Width / Blocks);
        var to = Round((i + 1) * (double)Width / Blocks);
        return new PixelRect(from, 0, to - from, Height);
    }

    public IReadOnlyList<TestCardFill> Bars(int block) => Row(block, Y(0.10), Y(0.20), BarColors);

    public IReadOnlyList<TestCardFill> Steps(int block)
    {
        var grays = new uint[GraySteps];
        for (var i = 0; i < GraySteps; i++)
        {
            // Evenly spaced levels from 0 to 255. With 11 steps, step 1 is round(25.5) = 26.
            var gray = (uint)Round(i * 255d / (GraySteps - 1));
            // The same level goes in the red, green and blue bytes, with full alpha.
            grays[i] = 0xFF000000u | (gray << 16) | (gray << 8) | gray;
        }

        return Row(block, Y(0.20), Y(0.27), grays);
    }

    public IReadOnlyList<TestCardFill> Ramps(int block)
    {
        var (left, right) = Span(block);
        var y0 = Y(0.73);
        var y1 = Y(0.89);
        var list = new List<TestCardFill>(RampColors.Count);
        for (var i = 0; i < RampColors.Count; i++)
        {
            // Rows come from cumulative fractions of the 73%–89% band, so they touch with no gap
            // and the last ends at y1.
            var rowY = Round(y0 + (double)i * (y1 - y0) / RampColors.Count);
            var rowBottom = Round(y0 + (double)(i + 1) * (y1 - y0) / RampColors.Count);
            list.Add(new TestCardFill(
                new PixelRect(left, rowY, right - left, rowBottom - rowY),
                RampColors[i]));
        }

        return list;
    }

    /// <summary>Centro e raio do círculo centrado no bloco.</summary>
    public (double CenterX, double CenterY, double Radius) Circle(int block)
    {
        var b = Block(block);
        // Radius is 45% of the smaller of block width and card height, centred at mid-height.
        return (b.X + b.W / 2d, Height / 2d, 0.45 * Math.Min(b.W, Height));
    }

    public PixelRect Title(int block)
    {
        var b = Block(block);
        var width = Round(b.W * 0.8);
        // Centred box at 80% of the block width, from 30% to 43% of the height.
        return new PixelRect(b.X + (b.W - width) / 2, Y(0.30), width, Y(0.43) - Y(0.30));
    }

    /// <summary>Linhas do título: marca, resolução e fps; em mosaico, também o bloco.</summary>
    public IReadOnlyList<string> TitleLines(int block, double fps)
    {
        var lines = new List<string>
        {
            "PELDETEC STUDIO · CARTÃO DE TESTE",
            $"{Width} × {Height} px · {FpsText(fps)} fps"
        };
        // A third line naming the block and its x range is added only when the card has more than
        // one column.
        if (Blocks > 1)
        {
            var b = Block(block);
            lines.Add($"bloco {block + 1} de {Blocks} · x {b.X} a {b.X + b.W}");
        }

        return lines;
    }

    /// <summary>Rótulo de um canto: coordenadas x e y da borda.</summary>
    public string CornerLabel(bool right, bool bottom) =>
        $"{(right ? Width : 0)}, {(bottom ? Height : 0)}";

    public const string TopLabel = "▲ TOPO";
    public const string BottomLabel = "▼ BASE";
    public const string LeftLabel = "◀ ESQUERDA";
    public const string RightLabel = "DIREITA ▶";

    public PixelRect Time(int block)
    {
        var b = Block(block);
        // Sized for the widest timecode and centred in the block at 46% of the height.
        var width = 8 * DigitWidth + 3 * ColonWidth;
        return new PixelRect(b.X + (b.W - width) / 2, Y(0.46), width, GlyphHeight);
    }

    /// <summary>Caixa <paramref name="box"/> da linha de 10 caixas sob o tempo.</summary>
    public PixelRect Cadence(int block, int box)
    {
        var b = Block(block);
        var time = Time(block);
        // The gap is a third of a box, at least 2 px. With 36 px boxes the gap is 12 and the row
        // is 10*36 + 9*12 = 468 px, centred under the timecode at half a box below it.
        var gap = Math.Max(2, CadenceSize / 3);
        var rowWidth = CadenceBoxes * CadenceSize + (CadenceBoxes - 1) * gap;
        return new PixelRect(
            b.X + (b.W - rowWidth) / 2 + box * (CadenceSize + gap),
            time.Y + time.H + Math.Max(4, CadenceSize / 2),
            CadenceSize,
            CadenceSize);
    }

    public PixelRect CadenceRow(int block)
    {
        // Spans from the first box's left edge to the last box's right edge.
        var first = Cadence(block, 0);
        var last = Cadence(block, CadenceBoxes - 1);
        return new PixelRect(first.X, first.Y, last.Right - first.X, first.H);
    }

    /// <summary>
    /// The double modulo keeps negative ticks in 0..9. Tick -3 gives (-3 + 10) % 10 = 7.
    /// </summary>
    public static int CadenceIndex(long tick) =>
        (int)(((tick % CadenceBoxes) + CadenceBoxes) % CadenceBoxes);

    /// <summary>Cortina vertical no instante <paramref name="tick"/> (da borda esquerda para a direita).</summary>
    public PixelRect VerticalSweep(long tick, double fps)
    {
        // Position wraps at Width, and the strip is clipped at the right edge. Tick 30 at 30 fps
        // moves 960 px; 3 px before the edge, the strip is 3 px wide.
        var x = (int)(Distance(tick, fps) % Width);
        return new PixelRect(x, 0, Math.Min(SweepThickness, Width - x), Height);
    }

    /// <summary>Cortina horizontal no instante <paramref name="tick"/> (da borda de cima para a de baixo).</summary>
    public PixelRect HorizontalSweep(long tick, double fps)
    {
        // Same as the vertical sweep, wrapping at Height and clipped at the bottom edge.
        var y = (int)(Distance(tick, fps) % Height);
        return new PixelRect(0, y, Width, Math.Min(SweepThickness, Height - y));
    }

    /// <summary>Timecode do quadro (hh:mm:ss:qq) a partir dos segundos do dia.</summary>
    public static string Timecode(double secondsOfDay, double fps)
    {
        // The frame field uses the rounded fps, so 29.97 counts 30 frames. Negative input becomes
        // 0, hours wrap at 24 and the frame is capped at frames - 1. For example, 3725.5 s at 25
        // fps gives 01:02:05:12.
        var frames = Math.Max(1, Round(fps));
        var clamped = Math.Max(0d, secondsOfDay);
        var whole = (long)Math.Floor(clamped);
        var frame = Math.Min(frames - 1, (int)Math.Floor((clamped - whole) * frames));
        return string.Create(
            CultureInfo.InvariantCulture,
            $"{whole / 3600 % 24:00}:{whole / 60 % 60:00}:{whole % 60:00}:{frame:00}");
    }

    /// <summary>Taxa para o título: sem casa quando for 25, 30, 50, 60, ... e duas nas taxas NTSC.</summary>
    public static string FpsText(double fps) =>
        Math.Abs(fps - Round(fps)) < 0.005
            ? Round(fps).ToString(CultureInfo.InvariantCulture)
            : fps.ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',');

    private (int Left, int Right) Span(int block)
    {
        var b = Block(block);
        // Margin is 4% of the block width on each side. A 960 px block gives 38, spanning X+38 to
        // X+922.
        var margin = Round(b.W * 0.04);
        return (b.X + margin, b.X + b.W - margin);
    }

    private IReadOnlyList<TestCardFill> Row(int block, int y0, int y1, IReadOnlyList<uint> colors)
    {
        var (left, right) = Span(block);
        var list = new List<TestCardFill>(colors.Count);
        for (var i = 0; i < colors.Count; i++)
        {
            // Edges come from cumulative fractions of the span, so seven bars over 884 px are 126
            // or 127 px wide and no error builds up.
            var x0 = Round(left + (double)i * (right - left) / colors.Count);
            var x1 = Round(left + (double)(i + 1) * (right - left) / colors.Count);
            list.Add(new TestCardFill(new PixelRect(x0, y0, x1 - x0, y1 - y0), colors[i]));
        }

        return list;
    }

    /// <summary>
    /// Seconds elapsed (tick/fps) times SweepSpeed, floored. Negative ticks count as 0, and fps of
    /// 0 or less holds the sweep at 0.
    /// </summary>
    private static long Distance(long tick, double fps) =>
        fps > 0d ? (long)Math.Floor(Math.Max(0L, tick) / fps * SweepSpeed) : 0L;

    /// <summary>
    /// Returns a row at a fraction of Height. For example, 0.46 of 1080 is round(496.8) = 497.
    /// </summary>
    private int Y(double fraction) => Round(Height * fraction);

    // Arredonda meio para cima, como int(x + 0.5).
    private static int Round(double v) => (int)Math.Floor(v + 0.5);
}
