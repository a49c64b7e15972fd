using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using RalvaNo.Core.Models;

namespace RalvaNo.App.Views;

/// <summary>
/// Mira de teste: barras de cor + escala de cinza + retícula + círculo central com o nome e a
/// resolução ao vivo. Desenhada no código.
/// </summary>
internal static class TestPattern
{
    // v1 BAR_COLORS — silver/yellow/cyan/green/magenta/red/blue.
    private static readonly string[] Bars =
        ["#FFC0C0C0", "#FFC0C000", "#FF00C0C0", "#FF00C000", "#FFC000C0", "#FFC00000", "#FF0000C0"];

    /// <summary>Mira com o tamanho da composição exportada.</summary>
    public static FrameworkElement Create() => Create(CompositeCanvas.Width, CompositeCanvas.Height);

    /// <summary>Mira num canvas do tamanho dado.</summary>
    public static FrameworkElement Create(double w, double h)
    {
        // Detail sizes are designed for a 1080 px short side; for 1280 x 720 the scale is 720 /
        // 1080 ≈ 0.667.
        var s = Math.Min(w, h) / 1080d;          // escala dos detalhes (1080 px = 1)
        var root = new Canvas { Width = w, Height = h, Background = Brushes.Black };

        // Sete barras: a fatia de cima (~62 % da altura) em cores cheias.
        var barH = h * 0.62;
        // Bars share the width evenly; for 1920 px each is about 274.3 px.
        var barW = w / Bars.Length;
        for (var i = 0; i < Bars.Length; i++)
        {
            // One extra pixel of width overlaps the neighbour so fractional widths leave no seam.
            var bar = new Rectangle { Width = barW + 1, Height = barH, Fill = Brush(Bars[i]) };
            Canvas.SetLeft(bar, i * barW);
            root.Children.Add(bar);
        }

        // Escala de cinza (16 degraus).
        double strip = barH, stripH = h * 0.12, cellW = w / 16.0;
        for (var i = 0; i < 16; i++)
        {
            // Spreads 0..255 over 16 steps: step 0 is 0, step 15 is 255, step 8 is 136.
            var v = (byte)(i * 255 / 15);
            // Cells also overlap by one pixel to hide seams between fractional widths.
            var cell = new Rectangle { Width = cellW + 1, Height = stripH, Fill = new SolidColorBrush(Color.FromRgb(v, v, v)) };
            Canvas.SetLeft(cell, i * cellW);
            Canvas.SetTop(cell, strip);
            root.Children.Add(cell);
        }

        // Miolo preto com a retícula.
        var restTop = strip + stripH;
        // The grid area fills what remains below the bars and gray strip, about 26 % of the
        // height.
        var restH = h - restTop;
        var inner = new Canvas { Width = w, Height = restH, Background = Brushes.Black };
        Canvas.SetTop(inner, restTop);
        root.Children.Add(inner);

        // Grid spacing follows the scale: 120 px at 1080, 80 px at 720.
        var pitch = 120 * s;                     // v1 pitch = 120, escalado
        var gridStroke = Brush("#FF606060");
        // The pitch > 0 check stops the loop from never ending when the size is zero.
        for (double x = 0; pitch > 0 && x <= w; x += pitch)
            inner.Children.Add(new Line { X1 = x, Y1 = 0, X2 = x, Y2 = restH, Stroke = gridStroke, StrokeThickness = 2 });
        for (double y = 0; pitch > 0 && y <= restH; y += pitch)
            inner.Children.Add(new Line { X1 = 0, Y1 = y, X2 = w, Y2 = y, Stroke = gridStroke, StrokeThickness = 2 });

        // Moldura branca na borda do canvas.
        var border = Math.Max(2, 8 * s);
        // The stroke is centred on the edge, so shrinking by the thickness and offsetting by half
        // keeps it fully inside the canvas.
        root.Children.Add(new Rectangle
        {
            Width = w - border,
            Height = h - border,
            Stroke = Brushes.White,
            StrokeThickness = border,
            Margin = new Thickness(border / 2),
        });

        // The circle is 560 px at 1080 scale and is centred on the canvas.
        var circle = 560 * s;
        var ellipse = new Ellipse
        {
            Width = circle,
            Height = circle,
            Stroke = Brushes.White,
            StrokeThickness = Math.Max(2, 6 * s),
            Fill = Brush("#A0000000"),
        };
        Canvas.SetLeft(ellipse, (w - circle) / 2);
        Canvas.SetTop(ellipse, (h - circle) / 2);
        root.Children.Add(ellipse);

        // Cruz central branca (v1 #centerCross).
        root.Children.Add(new Line { X1 = w / 2, Y1 = 0, X2 = w / 2, Y2 = h, Stroke = Brushes.White, StrokeThickness = 2 });
        root.Children.Add(new Line { X1 = 0, Y1 = h / 2, X2 = w, Y2 = h / 2, Stroke = Brushes.White, StrokeThickness = 2 });

        // Legenda: nome e resolução ao vivo.
        var label = new TextBlock
        {
            Foreground = Brushes.White,
            FontSize = 96 * s,
            FontWeight = FontWeights.Bold,
            FontFamily = new FontFamily("Segoe UI"),
            TextAlignment = TextAlignment.Center,
            Width = circle,
        };
        label.Inlines.Add(new System.Windows.Documents.Run("Nortevia Video") { FontSize = 46 * s });
        label.Inlines.Add(new System.Windows.Documents.LineBreak());
        // Shows the canvas size the pattern was drawn at, truncated to whole pixels.
        label.Inlines.Add(new System.Windows.Documents.Run($"{(int)w} x {(int)h}"));
        Canvas.SetLeft(label, (w - circle) / 2);
        // Starts the two text lines about 100 scaled pixels above the centre so they sit inside
        // the circle.
        Canvas.SetTop(label, h / 2 - 100 * s);
        root.Children.Add(label);

        return root;
    }

    private static SolidColorBrush Brush(string hex)
    {
        // Frozen brushes cannot be changed and can be shared across threads.
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)!);
        b.Freeze();
        return b;
    }
}
