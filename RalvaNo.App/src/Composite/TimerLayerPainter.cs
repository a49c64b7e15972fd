/*
 * Turns a text clip or a timer clip into a raster frame. The constructor builds one TextBlock
 * inside a Border inside a Viewbox, subscribes to the timer's property changes and renders once.
 * Invalidate merges repeated requests through `_queued`. It renders at once on the dispatcher
 * thread and otherwise posts Render at Background priority. Render builds a key from size, text
 * and style, and returns early when the key is unchanged. Otherwise it restyles the visuals and
 * rasterizes the Viewbox into Frame. Dispose removes the timer subscription.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalvaNo.App.ViewModels;
using RalvaNo.Core.Models;
using RalvaNo.Media.Video;

namespace RalvaNo.App.Composite;

/// <summary>テキスト / タイマー型クリップ用の描画器。
/// テキスト型はレイヤーの <c>Source</c>、タイマー型は <see cref="TimerViewModel.DisplayText"/> を表示する:
///   * 文字色はレイヤー設定 (経過超過中は OrangeRed)
///   * 背景は点滅中なら赤 (#CCB71C1C)、それ以外は背景 ON 時のみレイヤーの背景色
/// テンプレートを Viewbox で描いて <see cref="Frame"/> へラスタ化する。同値なら再描画を省く。</summary>
public sealed class TimerLayerPainter : IDisposable
{
    private readonly CompositeLayer _def;
    private readonly TimerViewModel? _timer;
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    private readonly Border _box;
    private readonly TextBlock _text;
    private readonly Viewbox _root;
    /// <summary>
    /// Set from the moment Invalidate runs until Render starts, so further Invalidate calls in that
    /// window are dropped and a burst of changes posts only one Render.
    /// </summary>
    private bool _queued;
    /// <summary>
    /// Starts empty, and every built key contains "x" and "|", so the first Render never matches
    /// and always draws.
    /// </summary>
    private string _lastKey = string.Empty;
    /// <summary>
    /// Destination of every raster pass; it keeps the last good frame when Render skips or fails.
    /// </summary>
    public FrameSlot Frame { get; } = new();
    private readonly StaticFrames.VisualRaster _raster = new();

    public TimerLayerPainter(CompositeLayer def, TimerViewModel? timer, System.Windows.Threading.Dispatcher dispatcher)
    {
        _def = def;
        _timer = timer;
        _dispatcher = dispatcher;
        // The fixed size, padding and corner radius are in the box's own units; the Viewbox scales
        // the whole box uniformly, so they keep their proportions at any layer size.
        _text = new TextBlock
        {
            FontWeight = FontWeights.Bold,
            FontSize = 100,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
        };
        _box = new Border
        {
            Child = _text,
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(34, 8, 34, 10),
            UseLayoutRounding = false,
        };
        _root = new Viewbox { Stretch = Stretch.Uniform, Child = _box };
        if (_timer != null)
        {
            // Must be paired with the removal in Dispose; until then the timer holds a reference
            // to this painter.
            _timer.PropertyChanged += OnTimerChanged;
        }
        // Renders immediately so Frame has content before any timer change arrives.
        Invalidate();
    }

    private void OnTimerChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these three timer properties feed the key in Render; other notifications would
        // re-render nothing and are ignored.
        if (e.PropertyName is nameof(TimerViewModel.DisplayText) or nameof(TimerViewModel.BlinkPhase)
            or nameof(TimerViewModel.IsOver))
        {
            Invalidate();
        }
    }

    public void Invalidate()
    {
        if (_queued)
        {
            return;
        }
        _queued = true;
        // WPF visuals must be touched on their dispatcher thread, so off-thread callers post the
        // work instead of rendering directly.
        if (_dispatcher.CheckAccess())
        {
            Render();
        }
        else
        {
            _ = _dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(Render));
        }
    }

    private void Render()
    {
        // Cleared first, so a change arriving after this point can queue a new Render even when
        // this one returns early on an equal key.
        _queued = false;
        // Rounded and clamped to at least 8 pixels: a width of 3.4 becomes 8, and 1919.6 becomes
        // 1920.
        int w = Math.Max(8, (int)Math.Round(_def.Width));
        int h = Math.Max(8, (int)Math.Round(_def.Height));
        // テキスト型は編集値 (`Source`)、タイマー型は実表示文言。
        string text = _def.IsText ? (string.IsNullOrEmpty(_def.Source) ? " " : _def.Source) : (_timer?.DisplayText ?? "00:00");
        // Holds every input that changes the picture; a text clip without a timer leaves the blink
        // and over parts empty, giving, for example, "640x360|Hello|||…".
        string key = $"{w}x{h}|{text}|{_timer?.BlinkPhase}|{_timer?.IsOver}|{_def.FontFamily}|{_def.Color}|{_def.ShowBackground}|{_def.BackgroundColor}|{_def.TextAlign}|{_def.Bold}";
        if (key == _lastKey)
        {
            return;
        }
        // Stored before rasterizing, so if the raster pass below throws, the same inputs are not
        // drawn again until one of them changes.
        _lastKey = key;
        _text.Text = text;
        _text.FontWeight = _def.Bold ? FontWeights.Bold : FontWeights.Normal;
        // The match is exact and case-sensitive: only "Left" and "Right" are recognized, and any
        // other value, null included, centers the text.
        _text.TextAlignment = _def.TextAlign switch
        {
            "Left" => TextAlignment.Left,
            "Right" => TextAlignment.Right,
            _ => TextAlignment.Center,
        };
        // Aligns the Viewbox itself with the same rule as the text lines inside it.
        _root.HorizontalAlignment = _def.TextAlign switch
        {
            "Left" => HorizontalAlignment.Left,
            "Right" => HorizontalAlignment.Right,
            _ => HorizontalAlignment.Center,
        };
        // A null, empty or whitespace font name falls back to Segoe UI.
        _text.FontFamily = new System.Windows.Media.FontFamily(string.IsNullOrWhiteSpace(_def.FontFamily) ? "Segoe UI" : _def.FontFamily);
        // Running over time overrides the layer color; an unparsable layer color falls back to
        // White.
        _text.Foreground = (_timer?.IsOver == true) ? System.Windows.Media.Brushes.OrangeRed : Parse(_def.Color, System.Windows.Media.Brushes.White);
        // Blinking takes priority over the layer's background setting; with background off, or an
        // unparsable background color, the box is transparent.
        _box.Background = _timer?.BlinkPhase == true
            ? Parse("#CCB71C1C", System.Windows.Media.Brushes.DarkRed)
            : _def.ShowBackground
                ? Parse(_def.BackgroundColor, System.Windows.Media.Brushes.Transparent)
                : System.Windows.Media.Brushes.Transparent;
        try
        {
            _raster.Render(_root, w, h, Frame);
        }
        catch
        {
            // 描画失敗時は直前フレームを保つ。
        }
    }

    /// <summary>
    /// Any exception during conversion returns the fallback brush; a successful brush is frozen,
    /// which makes it read-only and usable from other threads.
    /// </summary>
    private static System.Windows.Media.Brush Parse(string hex, System.Windows.Media.Brush fallback)
    {
        try
        {
            var b = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
            b.Freeze();
            return b;
        }
        catch
        {
            return fallback;
        }
    }

    public void Dispose()
    {
        if (_timer != null)
        {
            // Detaches the constructor's handler, so the timer stops calling Invalidate on this
            // painter.
            _timer.PropertyChanged -= OnTimerChanged;
        }
    }
}
