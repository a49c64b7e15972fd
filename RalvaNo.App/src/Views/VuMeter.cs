/*
 * Draws an audio level meter as 24 segments directly in OnRender, with no child elements. A Level
 * change triggers a redraw only when it changes how many segments are lit. Orientation changes
 * redraw through the AffectsRender flag. Each render records the lit count it drew, and
 * OnLevelChanged compares the next level against that count.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RalvaNo.App.Views;

/// <summary>
/// Medidor de nível de áudio: faixa de 24 segmentos — verde até 75 % da escala, amarelo até 92 %,
/// vermelho acima disso. Desenhado no OnRender, sem controles por segmento.
/// </summary>
public sealed class VuMeter : FrameworkElement
{
    private const int Segments = 24;

    public static readonly DependencyProperty LevelProperty =
        DependencyProperty.Register(nameof(Level), typeof(double), typeof(VuMeter),
            new FrameworkPropertyMetadata(0.0, OnLevelChanged));

    public static readonly DependencyProperty OrientationProperty =
        DependencyProperty.Register(nameof(Orientation), typeof(Orientation), typeof(VuMeter),
            new FrameworkPropertyMetadata(Orientation.Vertical,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public double Level
    {
        get => (double)GetValue(LevelProperty);
        set => SetValue(LevelProperty, value);
    }

    public Orientation Orientation
    {
        get => (Orientation)GetValue(OrientationProperty);
        set => SetValue(OrientationProperty, value);
    }

    /// <summary>Pincéis congelados UMA vez, compartilhados por todas as instâncias.</summary>
    private static readonly Brush Track = Freeze(new SolidColorBrush(Color.FromRgb(18, 24, 38)));
    private static readonly Brush Green = Freeze(new SolidColorBrush(Color.FromRgb(46, 204, 113)));
    private static readonly Brush Yellow = Freeze(new SolidColorBrush(Color.FromRgb(255, 214, 0)));
    private static readonly Brush Red = Freeze(new SolidColorBrush(Color.FromRgb(255, 82, 82)));
    private static readonly Brush Off = Freeze(new SolidColorBrush(Color.FromRgb(30, 39, 58)));
    /// <summary>
    /// Holds the lit count from the last render; -1 means nothing has been drawn yet, so the first
    /// level change always invalidates.
    /// </summary>
    private int _litDrawn = -1;

    private static Brush Freeze(Brush b) { b.Freeze(); return b; }

    /// <summary>
    /// For example, level 0.1 maps to (−20 + 60) / 60 ≈ 0.667, and 0.667 × 24 lights 16 segments;
    /// level 1 lights all 24.
    /// </summary>
    private static int Lit(double level) => (int)Math.Floor(ToScale(level) * Segments);

    private static void OnLevelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var vu = (VuMeter)d;
        if (Lit((double)e.NewValue) != vu._litDrawn) vu.InvalidateVisual(); // só redesenha se mudar o número de segmentos acesos
    }

    // v1 toVUScale: (20*log10(level) + 60) / 60 limitado a 0..1.
    private static double ToScale(double level)
    {
        // Levels at or below 0.001 (−60 dB) map to 0, which also keeps zero and negative values
        // out of Log10; levels above 1 clamp to 1.
        if (level <= 0.001) return 0;
        return Math.Clamp((20 * Math.Log10(level) + 60) / 60, 0, 1);
    }

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth;
        var h = ActualHeight;
        if (w <= 0 || h <= 0) return;

        dc.DrawRectangle(Track, null, new Rect(0, 0, w, h));

        // 24 segmentos com 1 px de intervalo entre eles.
        var vertical = Orientation == Orientation.Vertical;
        var len = vertical ? h : w;
        double gap = 1;
        // For example, a 100 px vertical meter gives (100 − 23) / 24 ≈ 3.21 px per segment.
        var seg = (len - gap * (Segments - 1)) / Segments;
        // A 30 px meter would give about 0.29 px, so each segment becomes 1 px with no gap.
        if (seg < 1) { seg = 1; gap = 0; } // medidores minúsculos: sem gap, mantém a forma
        var lit = Lit(Level);
        _litDrawn = lit;

        for (var i = 0; i < Segments; i++)
        {
            var idx = (double)(i + 1) / Segments;
            // A segment's color depends only on its position: segments 1–18 are green, 19–22 are
            // yellow (19/24 ≈ 0.79 > 0.75), and 23–24 are red (23/24 ≈ 0.96 > 0.92); unlit
            // segments use Off.
            var brush = (i + 1) <= lit ? (idx > 0.92 ? Red : idx > 0.75 ? Yellow : Green) : Off;
            var pos = i * (seg + gap);
            // Vertical meters fill from the bottom up, and both orientations leave a 1 px inset on
            // the cross axis.
            var rect = vertical
                ? new Rect(1, h - pos - seg, Math.Max(0, w - 2), seg)
                : new Rect(pos, 1, seg, Math.Max(0, h - 2));
            dc.DrawRectangle(brush, null, rect);
        }
    }
}
