/*
 * Draws test-card images for a screen and returns each one as an immutable 96-dpi Pbgra32 bitmap,
 * paired with a FrameSlot filled through StaticFrames.FromBitmap. Render takes one of two paths.
 * When the spec carries a Number, it draws an identification card with a large centered number.
 * Otherwise it draws the full card: a grid, seven color bars, slice outlines and names, white
 * edges, corner marks and the screen name. CardSize and IdentifySize compute dimensions a caller
 * can put in the spec. SliceName builds the strings that DrawCard pairs by index with the plan's
 * draws.
 */
using System.Globalization;
using RalvaNo.Core.Models;
using RalvaNo.Media.Video;
using System.Windows;
using System.Windows.Media;


namespace RalvaNo.App.Composite;

/// <summary>Cartão de teste: grade + barras de 7 cores + contornos e nomes das fatias + nome do screen.</summary>
public sealed class ScreenTestCard
{
    /// <summary>
    /// Seven full-intensity bar colors, drawn left to right in this order. DrawCard divides the bar
    /// strip width by this count.
    /// </summary>
    private static readonly Color[] Bars =
    [
        Colors.White, Color.FromRgb(255, 255, 0), Color.FromRgb(0, 255, 255), Color.FromRgb(0, 255, 0),
        Color.FromRgb(255, 0, 255), Color.FromRgb(255, 0, 0), Color.FromRgb(0, 0, 255),
    ];
    /// <summary>
    /// Slice outline palette, picked by draw index modulo its six entries, so the seventh draw
    /// reuses the first color.
    /// </summary>
    private static readonly Color[] Outlines =
    [
        Color.FromRgb(18, 196, 248), Color.FromRgb(255, 179, 0), Color.FromRgb(46, 204, 113),
        Color.FromRgb(229, 57, 53), Color.FromRgb(179, 136, 255), Color.FromRgb(255, 110, 199),
    ];

    /// <summary>Dimensão máxima do cartão de identificação (1920×1080).</summary>
    public const int IdentifyMaxWidth = 1920, IdentifyMaxHeight = 1080;
    private ScreenTestCard(int width, int height, FrameSlot slot, System.Windows.Media.Imaging.BitmapSource bitmap, bool identify)
    { Width = width; Height = height; Slot = slot; Bitmap = bitmap; IsIdentify = identify; }
    public int Width { get; }
    public int Height { get; }
    /// <summary>
    /// Filled from the same rendered pixels as Bitmap.
    /// </summary>
    public FrameSlot Slot { get; }
    public System.Windows.Media.Imaging.BitmapSource Bitmap { get; }
    /// <summary>
    /// True only when the spec had a Number, meaning the card came from DrawIdentify.
    /// </summary>
    public bool IsIdentify { get; }

    /// <summary>Dimensão do cartão: cada eixo limitado a 2..16384; acima de 32 Mpx reduz proporcionalmente.</summary>
    public static (int W, int H) CardSize(int screenWidth, int screenHeight)
    {
        // Zero or negative sizes become 2.
        int iw = Math.Clamp(screenWidth, 2, 16384);
        int ih = Math.Clamp(screenHeight, 2, 16384);
        // The cap is 33,554,432 pixels, and the product is taken in long.
        if ((long)iw * ih <= 32L * 1024 * 1024) return (iw, ih);
        // Truncating after the square-root scale keeps the area at or under the cap. Example:
        // 16384×16384 gives scale ≈ 0.3536 and a 5792×5792 card.
        double scale = Math.Sqrt(32.0 * 1024 * 1024 / ((long)iw * ih));
        return (Math.Max(2, (int)(iw * scale)), Math.Max(2, (int)(ih * scale)));
    }

    /// <summary>Dimensão do cartão de identificação: a do screen, reduzida proporcionalmente para caber em 1920×1080.</summary>
    public static (int W, int H) IdentifySize(int screenWidth, int screenHeight)
    {
        // A non-positive dimension falls back to the full 1920×1080.
        if (screenWidth <= 0 || screenHeight <= 0) return (IdentifyMaxWidth, IdentifyMaxHeight);
        // Screens that already fit keep their size and are never enlarged.
        if (screenWidth <= IdentifyMaxWidth && screenHeight <= IdentifyMaxHeight) return (screenWidth, screenHeight);
        // Reduz proporcionalmente para caber em 1920×1080, sem esticar.
        return CompositeCanvas.FitInto(IdentifyMaxWidth, IdentifyMaxHeight, screenWidth, screenHeight);
    }

    /// <summary>Nome da fatia no cartão: rótulo + endereço de entrada → colocação (+ rotação/espelho).</summary>
    public static string SliceName(OutputSlice slice, int number, int outX, int outY)
    {
        string label = string.IsNullOrWhiteSpace(slice.Name) ? $"Fatia {number}" : slice.Name.Trim();
        // Example: slice "A" with input 0,0 960×540 placed at 1920,0 gives "A · E 0,0 960×540 → S
        // 1920,0". The output size is not included.
        string text = $"{label} · E {slice.InX},{slice.InY} {slice.InW}×{slice.InH} → S {outX},{outY}";
        // The suffix is added only when the snapped rotation is nonzero.
        int rotation = SliceMath.SnapRotation(slice.Rotation);
        if (rotation != 0) text += $" · {rotation}°";
        if (slice.FlipH) text += " · espelho H";
        if (slice.FlipV) text += " · espelho V";
        return text;
    }

    /// <summary>Desenha o cartão no tamanho do spec: com <c>Number</c>, o de identificação.</summary>
    public static ScreenTestCard Render(TestCardSpec spec)
    {
        // Only a lower bound of 2 applies here; no upper limit is enforced.
        int w = Math.Max(2, spec.Width), h = Math.Max(2, spec.Height);
        var visual = new DrawingVisual();
        // The DrawingContext must be closed by the using block before the visual is rendered,
        // because WPF commits the drawing only on close.
        using (var dc = visual.RenderOpen())
        {
            if (spec.Number is { } number) DrawIdentify(dc, w, h, number, spec.Label);
            else DrawCard(dc, w, h, spec);
        }
        // At 96 dpi, one drawing unit equals one pixel, so the coordinates below are pixel
        // positions.
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        // The bitmap is already Pbgra32, so FromBitmap copies it without conversion and marks it
        // as having alpha.
        return new ScreenTestCard(w, h, StaticFrames.FromBitmap(bitmap), bitmap, spec.Number is not null);
    }

    private static void DrawCard(DrawingContext dc, int w, int h, TestCardSpec spec)
    {
        // Grade primeiro; barras por cima.
        dc.DrawRectangle(System.Windows.Media.Brushes.Black, null, new Rect(0, 0, w, h));
        var minorLine = Frozen(Color.FromRgb(56, 56, 56));
        var majorLine = Frozen(Color.FromRgb(144, 144, 144));
        // Lines start at 100 and repeat every 100 px, so no line is drawn at the edge. Every 500th
        // line is 2 px wide and centered on x. At 1920 wide, the heavy lines fall at 500, 1000 and
        // 1500.
        for (int x = 100; x < w; x += 100)
        {
            bool heavy = x % 500 == 0;
            dc.DrawRectangle(heavy ? majorLine : minorLine, null,
                heavy ? new Rect(x - 1, 0, 2, h) : new Rect(x, 0, 1, h));
        }
        for (int y = 100; y < h; y += 100)
        {
            bool heavy = y % 500 == 0;
            dc.DrawRectangle(heavy ? majorLine : minorLine, null,
                heavy ? new Rect(0, y - 1, w, 2) : new Rect(0, y, w, 1));
        }
        // Barras: largura total múltipla do número de cores (todas as barras com a mesma largura).
        int barsWidth = Math.Max(Bars.Length, (int)(w * 0.6)) / Bars.Length * Bars.Length;
        int barHeight = Math.Max(4, h / 8);
        int barsX = (w - barsWidth) / 2;
        // Keeps the strip inside the card. At h=1080, barHeight is 135 and barsY is 669.
        int barsY = Math.Min(h - barHeight, (int)(h * 0.62));
        int slot = barsWidth / Bars.Length;
        for (int i = 0; i < Bars.Length; i++)
            dc.DrawRectangle(Frozen(Bars[i]), null, new Rect(barsX + i * slot, barsY, slot, barHeight));
        // Contornos e nomes das fatias.
        var plan = spec.Plan;
        if (plan != null)
        {
            // 24 at 1080 high.
            double fontSize = Math.Clamp(h / 45.0, 12, 48);
            for (int i = 0; i < plan.Draws.Count; i++)
            {
                var draw = plan.Draws[i];
                var outline = Frozen(Outlines[i % Outlines.Length]);
                // Zero-sized draws are widened to 1 px so they stay visible.
                var bounds = new Rect(draw.X0, draw.Y0, Math.Max(1, draw.Width), Math.Max(1, draw.Height));
                // The thickness is a quarter of the smaller side, kept between 1 and 2: a 6-px
                // draw gets 1, and 8 px or more gets 2.
                Outline(dc, bounds, outline, Math.Min(2, Math.Max(1, Math.Min(draw.Width, draw.Height) / 4)));
                // Names pair with draws by index, so draws beyond the name list get an outline
                // only.
                if (i < spec.SliceNames.Count)
                    Label(dc, spec.SliceNames[i], new Point(draw.X0 + 6, draw.Y0 + 6), fontSize, outline, w, h);
            }
        }
        // Linha branca de 1 px nas quatro bordas
        var brush = Brushes.White;
        dc.DrawRectangle(brush, null, new Rect(0, 0, w, 1));
        dc.DrawRectangle(brush, null, new Rect(0, h - 1, w, 1));
        dc.DrawRectangle(brush, null, new Rect(0, 0, 1, h));
        dc.DrawRectangle(brush, null, new Rect(w - 1, 0, 1, h));
        // Marca em L em cada canto
        int mark = Math.Max(8, Math.Min(w, h) / 12);
        // Each entry is a corner plus the x and y signs that point inward from it.
        var corners = new (int X, int Y, int Step, int Peak)[] { (0, 0, 1, 1), (w, 0, -1, 1), (0, h, 1, -1), (w, h, -1, -1) };
        foreach (var (x, y, sx, sy) in corners)
        {
            // Horizontal arm, mark long and 4 px thick. At 1920×1080, mark is 90.
            dc.DrawRectangle(brush, null, Span(x, y, sx * mark, sy * 4));
            dc.DrawRectangle(brush, null, Span(x, y, sx * 4, sy * mark));
        }
        // Nome do screen, em etiqueta negra para ler sobre qualquer faixa
        double nameSize = Math.Clamp(h / 16.0, 14, 200);
        var text = Text(spec.Label, nameSize, Brushes.White, FontWeights.Bold);
        // Centered horizontally, with its middle at 30% of the height and its top kept at least 2
        // px down.
        var origin = new Point((w - text.Width) / 2, Math.Max(2, h * 0.3 - text.Height / 2));
        // A translucent backing pads the text by a third of nameSize on each side and a sixth
        // above and below.
        dc.DrawRectangle(Frozen(Color.FromArgb(192, 0, 0, 0)), null,
            new Rect(origin.X - nameSize / 3, origin.Y - nameSize / 6,
                     text.Width + nameSize * 2 / 3, text.Height + nameSize / 3));
        dc.DrawText(text, origin);
    }

    /// <summary>Cartão de identificação: número grande centralizado + rótulo, com contorno.</summary>
    private static void DrawIdentify(DrawingContext dc, int w, int h, int number, string label)
    {
        dc.DrawRectangle(Frozen(Color.FromRgb(11, 15, 30)), null, new Rect(0, 0, w, h));
        // At 1080 high, the border is 18 px.
        int border = Math.Max(2, Math.Min(w, h) / 60);
        Outline(dc, new Rect(0, 0, w, h), Frozen(Color.FromRgb(18, 196, 248)), border);
        var big = Text(number.ToString(CultureInfo.InvariantCulture), Math.Max(10, h * 0.55), Brushes.White, FontWeights.Bold);
        // The number is 55% of the height and sits 6% of the height above true center.
        dc.DrawText(big, new Point((w - big.Width) / 2, (h - big.Height) / 2 - h * 0.06));
        var small = Text(label, Math.Clamp(h / 18.0, 10, 120), Frozen(Color.FromRgb(18, 196, 248)), FontWeights.SemiBold);
        // Placed at 80% of the height, but raised when needed to stay two border widths above the
        // bottom.
        dc.DrawText(small, new Point((w - small.Width) / 2, Math.Min(h - small.Height - border * 2, h * 0.8)));
    }

    /// <summary>
    /// Turns a point and signed extents into a Rect with non-negative size. Example:
    /// Span(1920,1080,-90,-4) gives (1830,1076,90,4).
    /// </summary>
    private static Rect Span(int x, int y, int dx, int dy) =>
        new(Math.Min(x, x + dx), Math.Min(y, y + dy), Math.Abs(dx), Math.Abs(dy));

    /// <summary>Contorno interno: quatro barras de espessura fixa dentro do retângulo.</summary>
    private static void Outline(DrawingContext dc, Rect r, Brush brush, int thickness)
    {
        // Each bar is capped at the rect's size, and the bottom and right bars are inset, so the
        // outline never goes outside r.
        int t = Math.Max(1, thickness);
        dc.DrawRectangle(brush, null, new Rect(r.X, r.Y, r.Width, Math.Min(t, r.Height)));
        dc.DrawRectangle(brush, null, new Rect(r.X, Math.Max(r.Y, r.Bottom - t), r.Width, Math.Min(t, r.Height)));
        dc.DrawRectangle(brush, null, new Rect(r.X, r.Y, Math.Min(t, r.Width), r.Height));
        dc.DrawRectangle(brush, null, new Rect(Math.Max(r.X, r.Right - t), r.Y, Math.Min(t, r.Width), r.Height));
    }

    private static void Label(DrawingContext dc, string text, Point at, double size, Brush brush, int w, int h)
    {
        var ft = Text(text, size, brush, FontWeights.SemiBold);
        // Keeps the label 2 px inside the card. Text wider than the card stays pinned at x=2.
        double x = Math.Clamp(at.X, 2, Math.Max(2, w - ft.Width - 2));
        double y = Math.Clamp(at.Y, 2, Math.Max(2, h - ft.Height - 2));
        dc.DrawRectangle(Frozen(Color.FromArgb(176, 0, 0, 0)), null, new Rect(x - 3, y - 1, ft.Width + 6, ft.Height + 2));
        dc.DrawText(ft, new Point(x, y));
    }

    /// <summary>
    /// The culture and font are fixed, and the pixels-per-dip value of 1 matches the 96-dpi bitmap.
    /// </summary>
    private static FormattedText Text(string text, double size, Brush brush, FontWeight weight) =>
        new(text, CultureInfo.GetCultureInfo("pt-BR"), FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, weight, FontStretches.Normal),
            size, brush, 1);

    private static SolidColorBrush Frozen(Color color)
    {
        // A new frozen brush is created on each call; nothing is cached.
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
