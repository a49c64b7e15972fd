/*
 * Renders the layers of a CompositeRenderer on a stage framed by a dashed canvas and a pasteboard
 * margin, and in edit mode lets the operator move, resize, crop and pan each layer's source with
 * handles, snapping guides and arrow-key nudges. Zoom and pan of the whole stage are one matrix on
 * Fit, and every overlay (handles, guides, readout label, pixel grid) is scaled by the inverse of
 * the effective scale so it keeps a constant size on screen. A left press on the stage snapshots
 * the layer's geometry and crop; each move recomputes from that snapshot and the total mouse
 * delta, clamps, reapplies geometry, redraws the overlays and raises LayerChanged, and release or
 * lost capture ends the drag and raises it once more. Layer visuals are rebuilt whenever the
 * renderer or its layer collection changes, while new source frames only swap the image source.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using RalvaNo.App.Composite;
using RalvaNo.App.ViewModels;
using RalvaNo.Core.Models;

namespace RalvaNo.App.Views;

/// <summary>
/// Renderiza as camadas, o retângulo do canvas e — no modo de edição — as alças
/// de movimento, redimensionamento e crop. Coordenadas sempre em pixels do design.
/// </summary>
public partial class CompositeView : UserControl, IZoomStage
{
    /// <summary>
    /// Imagem de fino acompanhamento da fonte da camada, desenhada na cor
    /// original (sem crop) e esmaecida, para ver a área da imagem que está
    /// escondida. Visual puro: não participa do hit-test.
    /// </summary>
    private FrameworkElement? _ghost;
    /// <summary>
    /// Dashed outline of the full, uncropped source, added to the Handles layer only in crop mode;
    /// one instance is reused on every refresh and never takes hits.
    /// </summary>
    private readonly Rectangle _ghostFrame = new()
    {
        Stroke = CropBrush, Fill = Brushes.Transparent,
        StrokeDashArray = new DoubleCollection { 4, 3 },
        IsHitTestVisible = false,
    };

    // Zoom / pan do palco.
    private double _zoom = 1, _panX, _panY;
    /// <summary>
    /// Screen point, in this control's coordinates, where a middle-button or space-bar pan began;
    /// non-null means a pan is running, which makes OnStageMouseMove ignore the stage and keeps
    /// SpaceHeld from touching the cursor.
    /// </summary>
    private Point? _panFrom;
    /// <summary>
    /// Pan offsets when the pan began; each move sets the pan to this plus the total mouse delta,
    /// so small rounding errors never add up.
    /// </summary>
    private Point _panStart;
    /// <summary>
    /// Set from outside through SpaceHeld; while true, a left press on the stage starts a pan
    /// instead of a layer drag.
    /// </summary>
    private bool _spaceHeld;
    /// <summary>
    /// Created in the constructor because it needs this view's Scale, Stage and Root while it
    /// draws.
    /// </summary>
    private readonly PixelGridLayer _pixelGrid;
    /// <summary>
    /// The change callback moves the collection and per-layer subscriptions from the old renderer
    /// to the new one, then rebuilds every visual.
    /// </summary>
    public static readonly DependencyProperty RendererProperty =
        DependencyProperty.Register(nameof(Renderer), typeof(CompositeRenderer), typeof(CompositeView),
            new PropertyMetadata(null, (d, e) => ((CompositeView)d).OnRendererChanged(e)));

    /// <summary>
    /// Edit mode: a change only redraws the handles, but the flag also gates wheel zoom,
    /// middle-button pan, stage drags, arrow keys and the pixel grid.
    /// </summary>
    public static readonly DependencyProperty EnableDragProperty =
        DependencyProperty.Register(nameof(EnableDrag), typeof(bool), typeof(CompositeView), new PropertyMetadata(false,
            (d, _) => ((CompositeView)d).RefreshHandles()));

    /// <summary>
    /// A change removes or recreates the ghost source and redraws the handles in the matching
    /// accent color.
    /// </summary>
    public static readonly DependencyProperty CropModeProperty =
        DependencyProperty.Register(nameof(CropMode), typeof(bool), typeof(CompositeView), new PropertyMetadata(false,
            (d, _) => ((CompositeView)d).OnCropModeChanged()));

    /// <summary>
    /// Defaults to true and is read on each mouse move; holding Ctrl suspends snapping for that
    /// move.
    /// </summary>
    public static readonly DependencyProperty SnapEnabledProperty =
        DependencyProperty.Register(nameof(SnapEnabled), typeof(bool), typeof(CompositeView), new PropertyMetadata(true));

    /// <summary>
    /// Written only from ApplyZoom as effective scale × 100, rounded; so 100 means one design pixel
    /// per screen pixel, not "unzoomed" (fit 0.5 with zoom 2 also gives 100).
    /// </summary>
    private static readonly DependencyPropertyKey ZoomPercentKey =
        DependencyProperty.RegisterReadOnly(nameof(ZoomPercent), typeof(int), typeof(CompositeView), new PropertyMetadata(100));

    public static readonly DependencyProperty ZoomPercentProperty = ZoomPercentKey.DependencyProperty;

    /// <summary>
    /// True once the operator zoom differs from 1 or any pan is left; written only from ApplyZoom.
    /// </summary>
    private static readonly DependencyPropertyKey IsZoomedKey =
        DependencyProperty.RegisterReadOnly(nameof(IsZoomed), typeof(bool), typeof(CompositeView), new PropertyMetadata(false));

    public static readonly DependencyProperty IsZoomedProperty = IsZoomedKey.DependencyProperty;

    private static readonly Brush GuideBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0x3C, 0xB4));
    private static readonly Brush HandleFill = Brushes.White;
    private static readonly Brush FrameBrush = Brushes.DeepSkyBlue;
    private static readonly Brush CropBrush = Brushes.Orange;

    /// <summary>Tamanho mínimo da camada, em pixels do design.</summary>
    internal const double MinSize = 8;
    /// <summary>
    /// Handle side in screen pixels; RefreshHandles and HitHandle divide by Scale to get design
    /// pixels.
    /// </summary>
    private const double HandleScreenPx = 14;
    /// <summary>Alcance do auto-encaixe, em pixels da tela.</summary>
    private const double SnapScreenPx = 10;
    /// <summary>
    /// Opacity of the ghost source drawn under the cropped layer.
    /// </summary>
    private const double GhostOpacity = 0.35;
    /// <summary>
    /// One clipping Border host per drawn layer, keyed by its runtime; InputLink layers get no
    /// entry, so selection, geometry updates, hit-tests and snap targets all leave them out.
    /// </summary>
    private readonly Dictionary<LayerRuntime, Border> _visuals = new();
    /// <summary>
    /// Background and text of each timer or text layer, kept so UpdateTimerVisual can restyle them
    /// without walking the tree and so Rebuild can unsubscribe their timers.
    /// </summary>
    private readonly Dictionary<LayerRuntime, (Border Bg, TextBlock Text)> _timerVisuals = new();
    /// <summary>
    /// Border outline per layer, kept apart from the host so the stroke never changes the layer's
    /// own box.
    /// </summary>
    private readonly Dictionary<LayerRuntime, Rectangle> _borders = new();
    /// <summary>
    /// The eight knob rectangles, created on first use and then reused on every refresh.
    /// </summary>
    private readonly Dictionary<Handle, Rectangle> _handles = new();
    /// <summary>
    /// Selection rectangle around the layer's box, restroked in orange during crop mode.
    /// </summary>
    private readonly Rectangle _frame = new()
    {
        Stroke = FrameBrush, Fill = Brushes.Transparent, IsHitTestVisible = false,
    };
    /// <summary>
    /// Drag readout shown between mouse down and EndDrag; RefreshHandles places it under the layer
    /// and adds it only while visible.
    /// </summary>
    private readonly Border _label = new()
    {
        Background = new SolidColorBrush(Color.FromArgb(208, 16, 24, 40)),
        CornerRadius = new CornerRadius(4),
        Visibility = Visibility.Collapsed, IsHitTestVisible = false,
    };
    private readonly TextBlock _labelText = new()
    {
        Foreground = Brushes.White, FontFamily = new FontFamily("Consolas"),
    };

    /// <summary>
    /// Non-null while a left-button drag on a layer is running.
    /// </summary>
    private LayerRuntime? _dragLayer;
    private Handle _dragHandle = Handle.None;
    /// <summary>
    /// Press point in Stage coordinates, which are design pixels.
    /// </summary>
    private Point _dragStart;
    /// <summary>
    /// Layer position and size at the press; all drag math works from these so the per-move
    /// rounding never drifts.
    /// </summary>
    private double _x0, _y0, _w0, _h0;
    /// <summary>
    /// Crop fractions (left, top, right, bottom) at the press, used by crop and source-pan drags.
    /// </summary>
    private double _cl0, _ct0, _cr0, _cb0;
    /// <summary>
    /// Guide lines set by snapping during a move; cleared at the start of every move and at
    /// EndDrag, so they show only while a snap holds.
    /// </summary>
    private double? _guideX, _guideY;
    /// <summary>
    /// Text naming the snap target, appended to the drag readout.
    /// </summary>
    private string? _snapNote;
    /// <summary>
    /// Pick which edit a move performs: _dragCrop for a handle that trims the source, _dragPan for
    /// the body sliding the source inside the crop.
    /// </summary>
    private bool _dragCrop, _dragPan;

    public CompositeView()
    {
        // Must run first: Root, Host, Stage and the other named elements come from the XAML.
        InitializeComponent();
        _label.Child = _labelText;
        // A grade fica em uma camada sem tamanho próprio, logo acima do palco e
        // abaixo das alças: ela decora o fit sob qualquer zoom, mas não pode
        // capturar o clique que é da camada.
        _pixelGrid = new PixelGridLayer(this) { IsHitTestVisible = false };
        Host.Children.Add(_pixelGrid);
        // The left-button stage events hang on Root so the pasteboard margin receives them too;
        // the middle button and wheel go through the overrides on the control itself.
        Root.MouseLeftButtonDown += OnStageMouseDown;
        Root.MouseMove += OnStageMouseMove;
        Root.MouseLeftButtonUp += OnStageMouseUp;
        // If Root loses capture mid-drag (for example another window takes it), the drag still
        // ends and the last geometry is still reported.
        Root.LostMouseCapture += (_, _) => EndDrag();
        // O encaixe depende do tamanho do controle: reaplica o zoom a cada mudança.
        SizeChanged += (_, _) => ApplyZoom();
        // Arrow keys arrive only while the control has focus, which OnStageMouseDown requests.
        KeyDown += OnKeyDown;
        // Sizes the stage once from the canvas size; later sizing changes go through ApplyZoom.
        ApplyCanvasLayout();
    }

    /// <summary>Sobra visível em volta do canvas  (10% de cada lado).</summary>
    private double MarginX => CompositeCanvas.Width * 0.1;
    /// <summary>
    /// Vertical pasteboard margin, 10% of the canvas height.
    /// </summary>
    private double MarginY => CompositeCanvas.Height * 0.1;

    /// <summary>
    /// Root is the canvas plus the margin on every side; for a 1920 × 1080 canvas it is 2304 × 1296
    /// with the canvas at (192, 108). Stage, the outline and Handles share size and offset, so one
    /// design coordinate means the same spot in all three.
    /// </summary>
    private void ApplyCanvasLayout()
    {
        double cw = CompositeCanvas.Width, ch = CompositeCanvas.Height;
        double mx = MarginX, my = MarginY;
        Root.Width = cw + 2 * mx;
        Root.Height = ch + 2 * my;

        foreach (var child in new FrameworkElement[] { Stage, CanvasOutline, Handles })
        {
            child.Width = cw;
            child.Height = ch;
            child.Margin = new Thickness(mx, my, 0, 0);
        }

        PasteboardRect.Rect = new Rect(0, 0, Root.Width, Root.Height);
        CanvasRect.Rect = new Rect(mx, my, cw, ch);
        // The label sits just above the canvas; RefreshHandles later moves it up by 18 screen
        // pixels and resizes its font with the zoom.
        CanvasLabel.Text = $"CANVAS {(int)cw} × {(int)ch} · fora do tracejado não sai no PGM";
        CanvasLabel.Margin = new Thickness(mx, 0, 0, 0);
    }

    public CompositeRenderer? Renderer
    {
        get => (CompositeRenderer?)GetValue(RendererProperty);
        set => SetValue(RendererProperty, value);
    }

    public bool EnableDrag
    {
        get => (bool)GetValue(EnableDragProperty);
        set => SetValue(EnableDragProperty, value);
    }

    /// <summary>
    /// Modo crop: mostra a fonte esmaecida na cor original atrás da camada
    /// recortada, para guiar o uso das alças.
    /// </summary>
    public bool CropMode
    {
        get => (bool)GetValue(CropModeProperty);
        set => SetValue(CropModeProperty, value);
    }

    /// <summary>Mostra na etiqueta de arrasto a posição relativa ao centro do canvas.</summary>
    public bool CenterOrigin { get; set; }

    /// <summary>
    /// The ghost goes first because it is inserted into the Stage; the handles then add the dashed
    /// full-source frame when crop mode is on.
    /// </summary>
    private void OnCropModeChanged()
    {
        RefreshGhost();
        RefreshHandles();
    }

    public bool SnapEnabled
    {
        get => (bool)GetValue(SnapEnabledProperty);
        set => SetValue(SnapEnabledProperty, value);
    }

    /// <summary>
    /// Setting this directly redraws nothing; Select also refreshes the ghost and the handles.
    /// </summary>
    public LayerRuntime? SelectedLayer { get; set; }

    /// <summary>Mudança de geometria — ainda não persistida.</summary>
    public event Action<LayerRuntime>? LayerChanged;

    /// <summary>Clique (sem mover) numa camada.</summary>
    public event Action<LayerRuntime>? LayerClicked;

    /// <summary>Escala de encaixe do <b>próprio</b> palco no controle.</summary>
    private double FitScale => Math.Max(0.01,
        Math.Min(ActualWidth / Root.Width, ActualHeight / Root.Height));

    /// <summary>Escala efetiva: encaixe × zoom do operador.</summary>
    private double Scale => FitScale * _zoom;

    // O zoom reexibe os mesmos pixels; o canal do programa é inalterado.
    public int ZoomPercent => (int)GetValue(ZoomPercentProperty);
    /// <summary>
    /// Bound to the read-only IsZoomed value written by ApplyZoom.
    /// </summary>
    public bool IsZoomed => (bool)GetValue(IsZoomedProperty);

    /// <summary>
    /// Set by the host while the space bar is down; during an active pan the cursor is left alone
    /// and EndPan puts the open hand back if the key is still held.
    /// </summary>
    public bool SpaceHeld
    {
        get => _spaceHeld;
        set
        {
            if (_spaceHeld == value)
                return;
            _spaceHeld = value;
            if (_panFrom == null)
                Root.Cursor = value ? StageZoom.OpenHand : null;
        }
    }

    /// <summary>Transformação compartilhada do palco, exposta apenas para o overlay de pintura.</summary>
    internal (double Scale, Point Offset) View =>
        (Scale, Stage.TranslatePoint(new Point(0, 0), this));

    /// <summary>
    /// Zooms about the control's center.
    /// </summary>
    public void ZoomBy(double factor) => ZoomAt(factor, new Point(ActualWidth / 2, ActualHeight / 2));

    /// <summary>
    /// Zooms so the point p stays fixed on screen: (ix, iy) is p mapped back through the current
    /// zoom and pan, and the new pan sends it to p again. Control 800 × 600, zoom 1, no pan, p =
    /// (600, 300), factor 2: ix = 600, new pan X = 600 − 400 − 200 × 2 = −200, and −400 − 200 + 2 ×
    /// 600 = 600.
    /// </summary>
    public void ZoomAt(double factor, Point p)
    {
        // The requested zoom is bounded by StageZoom.ClampZoom against the fit scale; when the
        // bound leaves it unchanged, neither zoom nor pan moves.
        double z = StageZoom.ClampZoom(_zoom * factor, FitScale);
        if (z == _zoom)
            return; // batida do limite: trava em vez de encolher a zona útil
        double cx = ActualWidth / 2, cy = ActualHeight / 2;
        double ix = cx + (p.X - cx - _panX) / _zoom;
        double iy = cy + (p.Y - cy - _panY) / _zoom;
        _zoom = z;
        _panX = p.X - cx - (ix - cx) * z;
        _panY = p.Y - cy - (iy - cy) * z;
        ApplyZoom();
    }

    /// <summary>
    /// Back to zoom 1 and no pan, which makes ApplyZoom use the identity transform.
    /// </summary>
    public void ZoomToFit()
    {
        _zoom = 1;
        _panX = 0;
        _panY = 0;
        ApplyZoom();
    }

    /// <summary>
    /// Toma um pixel do design por pixel na tela, pela escala real em vez
    /// de adivinhar que ZoomPercent é porcentagem de resolução.
    /// </summary>
    public void ZoomActualPixels() => ZoomBy(1.0 / Scale);

    /// <summary>
    /// Shifts the pan by screen pixels; ApplyZoom then clamps it.
    /// </summary>
    public void PanBy(double dx, double dy)
    {
        _panX += dx;
        _panY += dy;
        ApplyZoom();
    }

    /// <summary>
    /// Clamps the pan to StageZoom.MaxPan for the scaled Root size, then sets a matrix on Fit that
    /// scales by the operator zoom about the control's center and adds the pan; the fit scale
    /// itself is not in this matrix.
    /// </summary>
    private void ApplyZoom()
    {
        double aw = ActualWidth, ah = ActualHeight;
        double mx = StageZoom.MaxPan(aw, Root.Width * Scale);
        double my = StageZoom.MaxPan(ah, Root.Height * Scale);
        _panX = Math.Clamp(_panX, -mx, mx);
        _panY = Math.Clamp(_panY, -my, my);
        // Any zoom or pan counts as zoomed; without either, Fit gets the identity transform.
        bool zoomed = _zoom != 1 || _panX != 0 || _panY != 0;
        Fit.RenderTransform = zoomed
            ? new MatrixTransform(_zoom, 0, 0, _zoom,
                aw / 2 * (1 - _zoom) + _panX, ah / 2 * (1 - _zoom) + _panY)
            : Transform.Identity;
        SetValue(ZoomPercentKey, (int)Math.Round(Scale * 100));
        SetValue(IsZoomedKey, zoomed);
        // Overlay strokes, handle sizes and grid spacing all depend on Scale, so both are redrawn
        // after each change.
        RefreshHandles();
        _pixelGrid.InvalidateVisual();
    }

    /// <summary>
    /// One wheel notch (delta 120) is a factor of 1.2 about the cursor; the delta is limited to
    /// five notches, so one event scales by at most 1.2⁵ ≈ 2.49. Only in edit mode.
    /// </summary>
    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        if (!EnableDrag || e.Delta == 0)
            return;
        ZoomAt(Math.Pow(1.2, Math.Clamp(e.Delta / 120.0, -5, 5)), e.GetPosition(this));
        e.Handled = true;
    }

    /// <summary>
    /// The middle button starts a pan anywhere on the control, but only in edit mode.
    /// </summary>
    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        if (!EnableDrag || e.ChangedButton != MouseButton.Middle)
            return;
        BeginPan(e.GetPosition(this));
        e.Handled = true;
    }

    /// <summary>
    /// While a pan runs, the pan becomes its starting offset plus the total mouse delta since the
    /// press.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_panFrom is not { } f)
            return;
        var p = e.GetPosition(this);
        _panX = _panStart.X + p.X - f.X;
        _panY = _panStart.Y + p.Y - f.Y;
        ApplyZoom();
    }

    /// <summary>
    /// Left is accepted too because a space-bar pan starts from the left button.
    /// </summary>
    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        if (_panFrom is null || e.ChangedButton is not (MouseButton.Middle or MouseButton.Left)) return;
        EndPan();
        e.Handled = true;
    }

    /// <summary>
    /// Losing capture ends any pan; EndPan returns at once when none is running.
    /// </summary>
    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        EndPan();
    }

    /// <summary>
    /// Captures the mouse on the control so moves keep arriving while the cursor leaves it.
    /// </summary>
    private void BeginPan(Point p)
    {
        _panFrom = p;
        _panStart = new Point(_panX, _panY);
        Cursor = StageZoom.ClosedHand;
        CaptureMouse();
    }

    /// <summary>
    /// Releases capture only if still held, then resets the control cursor and restores the open
    /// hand on Root while space is down.
    /// </summary>
    private void EndPan()
    {
        if (_panFrom is null) return;
        _panFrom = null;
        if (IsMouseCaptured) ReleaseMouseCapture();
        Cursor = null;
        Root.Cursor = _spaceHeld ? StageZoom.OpenHand : null;
    }

    /// <summary>
    /// The old renderer's collection and layers are unsubscribed so it stops driving this view, and
    /// every current layer of the new one is watched for Source changes.
    /// </summary>
    private void OnRendererChanged(DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is CompositeRenderer old)
        {
            old.Layers.CollectionChanged -= OnLayersChanged;
            foreach (var rt in old.Layers)
                rt.PropertyChanged -= OnLayerPropertyChanged;
        }
        if (e.NewValue is CompositeRenderer cur)
        {
            cur.Layers.CollectionChanged += OnLayersChanged;
            foreach (var rt in cur.Layers)
                rt.PropertyChanged += OnLayerPropertyChanged;
        }
        Rebuild();
    }

    /// <summary>
    /// Added layers are subscribed, removed ones unsubscribed, and any change rebuilds the whole
    /// stage, since drawing order follows the collection order.
    /// </summary>
    private void OnLayersChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems != null)
            foreach (LayerRuntime rt in e.OldItems)
                rt.PropertyChanged -= OnLayerPropertyChanged;
        if (e.NewItems != null)
            foreach (LayerRuntime rt in e.NewItems)
                rt.PropertyChanged += OnLayerPropertyChanged;
        Rebuild();
    }

    /// <summary>
    /// Only Source changes are handled here; other definition edits need RefreshGeometry or Rebuild
    /// to show.
    /// </summary>
    private void OnLayerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is LayerRuntime rt && e.PropertyName == nameof(LayerRuntime.Source)
            && _visuals.TryGetValue(rt, out var host))
        {
            // Troca o Source do Image sem reconstruir o visual inteiro —
            // a fonte recebe frames continuamente; rebuild estouraria o GC.
            if (host.Child is Grid visual && visual.Children.Count > 0
                && visual.Children[0] is Image img)
                img.Source = rt.Source;
            if (_ghost is Image ghost && rt == SelectedLayer)
                ghost.Source = rt.Source;
        }
    }

    /// <summary>
    /// Timer subscriptions are dropped first because BuildTimerVisual adds new ones. Each layer
    /// adds its host and then its border to the Stage, so later layers draw over earlier ones. The
    /// ghost goes with the cleared Stage and comes back only on the next Select or crop-mode
    /// change.
    /// </summary>
    public void Rebuild()
    {
        foreach (var (timerLayer, _) in _timerVisuals)
        {
            if (timerLayer.Timer != null)
                timerLayer.Timer.PropertyChanged -= OnTimerChanged;
        }
        Stage.Children.Clear();
        _ghost = null;
        _visuals.Clear();
        _borders.Clear();
        _timerVisuals.Clear();
        if (Renderer == null)
            return;
        foreach (var rt in Renderer.Layers)
        {
            // Input links get no visual, so they are neither hit-tested nor used as snap targets.
            if (rt.Definition.Kind == LayerSourceKind.InputLink)
                continue;

            // ClipToBounds is what performs the crop, and Tag lets HitLayer map a Stage child back
            // to its runtime.
            var host = new Border { ClipToBounds = true, Tag = rt,
                Background = Brushes.Transparent };
            // Aligned top-left so the negative margin set in ApplyGeometry slides the full source
            // inside the clipping host.
            var visual = new Grid { HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top };
            switch (rt.Definition.Kind)
            {
                case LayerSourceKind.Color:
                    // A solid fill, black when the runtime has no brush.
                    visual.Children.Add(new Rectangle { Fill = rt.ColorBrush ?? Brushes.Black });
                    break;
                case LayerSourceKind.Pattern when !TestCard.IsCard(rt.Definition):
                    // O padrão de teste desenhado em código, escalável em vez de
                    // esticar um PNG. Os cartões continuam imagem.
                    visual.Children.Add(new Viewbox { Stretch = Stretch.Fill,
                        Child = TestPattern.Create() });
                    break;
                case LayerSourceKind.Timer:
                case LayerSourceKind.Text:
                    visual.Children.Add(BuildTimerVisual(rt));
                    break;
                default:
                    // Every other kind shows the runtime's Source stretched over the full source
                    // box, with high-quality scaling.
                    visual.Children.Add(new Image { Source = rt.Source, Stretch = Stretch.Fill });
                    RenderOptions.SetBitmapScalingMode(visual.Children[0], BitmapScalingMode.HighQuality);
                    break;
            }
            host.Child = visual;
            Stage.Children.Add(host);
            _visuals[rt] = host;

            // Borda: retângulo de contorno separado do host, para não alterar a
            // geometria da camada.
            var border = new Rectangle { IsHitTestVisible = false, Fill = Brushes.Transparent };
            Stage.Children.Add(border);
            _borders[rt] = border;

            // Places the new host and border from the definition.
            ApplyGeometry(rt);
        }

        // Drops a selection whose layer no longer has a visual after the rebuild.
        if (SelectedLayer != null && !_visuals.ContainsKey(SelectedLayer))
            SelectedLayer = null;
        RefreshHandles();
    }

    /// <summary>
    /// Reapplies geometry to every drawn layer, for changes made to definitions from outside this
    /// view.
    /// </summary>
    public void RefreshGeometry()
    {
        foreach (var rt in _visuals.Keys)
            ApplyGeometry(rt);
        RefreshHandles();
    }

    /// <summary>
    /// Clamp runs on the definition itself first. The inner grid gets the full source size and a
    /// negative margin; width 400 with crop left and right 0.25 leaves a visible fraction of 0.5,
    /// so the grid is 800 wide at margin −200 and the host shows the source's middle half.
    /// </summary>
    private void ApplyGeometry(LayerRuntime rt)
    {
        if (!_visuals.TryGetValue(rt, out var host))
            return;
        var d = rt.Definition;
        d.Clamp();
        host.Visibility = d.Visible ? Visibility.Visible : Visibility.Collapsed;
        host.Opacity = d.Opacity;
        host.Width = d.Width;
        host.Height = d.Height;
        host.SetValue(Canvas.LeftProperty, d.X);
        host.SetValue(Canvas.TopProperty, d.Y);
        // O Image é dimensionado no tamanho da fonte inteira e deslocado pelo
        // crop: o overflow do ClipToBounds do host recorta os quatro lados.
        if (host.Child is Grid grid)
        {
            // With 0.05 as the floor on the visible fraction, the inner grid is never wider than
            // 20 times the host.
            double scale = 0.05; // o crop nunca mata a fonte por acidente
            double srcW = d.Width / Math.Max(scale, 1 - d.CropLeft - d.CropRight);
            double srcH = d.Height / Math.Max(scale, 1 - d.CropTop - d.CropBottom);
            grid.Width = srcW;
            grid.Height = srcH;
            grid.Margin = new Thickness(-d.CropLeft * srcW, -d.CropTop * srcH, 0, 0);
        }
        // O relógio refaz o texto com a geometria atual.
        if (_timerVisuals.ContainsKey(rt))
            UpdateTimerVisual(rt);
        if (rt == SelectedLayer)
            PlaceGhost(d);
        if (_borders.TryGetValue(rt, out var border))
        {
            // A borda é um retângulo de contorno: deslocado meia espessura para
            // dentro, o traço fica inteiro dentro da caixa.
            double thick = Math.Min(d.BorderWidth, Math.Min(d.Width, d.Height) / 2);
            border.Visibility = d.Visible && d.HasBorder ? Visibility.Visible : Visibility.Collapsed;
            border.Opacity = d.Opacity;
            border.Stroke = ParseBrush(d.BorderColor, Brushes.White);
            border.StrokeThickness = thick;
            border.Width = Math.Max(0, d.Width - thick);
            border.Height = Math.Max(0, d.Height - thick);
            border.SetValue(Canvas.LeftProperty, d.X + thick / 2);
            border.SetValue(Canvas.TopProperty, d.Y + thick / 2);
        }
    }

    /// <summary>
    /// Select is the entry that also updates the ghost and handles for the new selection.
    /// </summary>
    public void Select(LayerRuntime? rt)
    {
        SelectedLayer = rt;
        RefreshGhost();
        RefreshHandles();
    }

    /// <summary>
    /// Camada-fantasma na cor original, logo atrás da camada sendo recortada: no
    /// modo crop ela mostra o que está fora da área visível (o host recorta o
    /// resto), guiando o movimento pelas alças.
    /// </summary>
    private void RefreshGhost()
    {
        // Any old ghost is removed first; a new one is made only in crop mode, for a visible
        // selected layer that has a host.
        if (_ghost != null)
        {
            Stage.Children.Remove(_ghost);
            _ghost = null;
        }
        if (!CropMode || SelectedLayer == null
            || !_visuals.TryGetValue(SelectedLayer, out var host)
            || !SelectedLayer.Definition.Visible)
            return;

        var rt = SelectedLayer;
        // Builds the same content as the layer, without crop; timer, text, and image layers
        // without a source yield null and so get no ghost.
        FrameworkElement visual = rt.Definition.Kind switch
        {
            LayerSourceKind.Color => new Rectangle { Fill = rt.ColorBrush ?? Brushes.Black },
            LayerSourceKind.Pattern when !TestCard.IsCard(rt.Definition) =>
                new Viewbox { Stretch = Stretch.Fill, Child = TestPattern.Create() },
            // Timer e relógio têm fonte em runtime: o fantasma seria o próprio
            // texto, e duplicá-lo não mostraria área nenhuma escondida.
            LayerSourceKind.Timer or LayerSourceKind.Text => null!,
            _ when rt.Source is { } src => new Image { Source = src, Stretch = Stretch.Fill },
            _ => null!,
        };
        if (visual == null)
            return;

        _ghost = visual;
        _ghost.Opacity = GhostOpacity;
        _ghost.IsHitTestVisible = false;
        // Sob o host da camada: o Source aparece, o recorte continua valendo.
        Stage.Children.Insert(Stage.Children.IndexOf(host), _ghost);
        PlaceGhost(rt.Definition);
    }

    /// <summary>
    /// Sizes the ghost to the full source box, at least 1 × 1.
    /// </summary>
    private void PlaceGhost(CompositeLayer d)
    {
        if (_ghost == null)
            return;
        var (left, top, srcW, srcH) = FullSourceRect(d);
        _ghost.Width = Math.Max(1, srcW);
        _ghost.Height = Math.Max(1, srcH);
        Canvas.SetLeft(_ghost, left);
        Canvas.SetTop(_ghost, top);
    }

    /// <summary>
    /// Retângulo da fonte inteira (sem crop) na tela, em pixels do design: a
    /// fração recortada compensada, como no <see cref="ApplyGeometry"/>.
    /// </summary>
    private static (double Left, double Top, double Width, double Height) FullSourceRect(CompositeLayer d)
    {
        double scale = 0.05; // o crop nunca mata a fonte por acidente
        double w = d.Width / Math.Max(scale, 1 - d.CropLeft - d.CropRight);
        double h = d.Height / Math.Max(scale, 1 - d.CropTop - d.CropBottom);
        // X 100, width 400, crop left and right 0.25: w = 800 and left = 100 − 0.25 × 800 = −100.
        return (d.X - d.CropLeft * w, d.Y - d.CropTop * h, w, h);
    }

    /// <summary>Relógio: fundo arredondado + texto grande em negrito.</summary>
    private FrameworkElement BuildTimerVisual(LayerRuntime rt)
    {
        // A fixed 100-point font; the Viewbox around it scales the clock to the layer's size.
        var text = new TextBlock
        {
            FontWeight = FontWeights.Bold, FontSize = 100,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        Border bg = new()
        {
            Child = text, CornerRadius = new CornerRadius(14),
            Padding = new Thickness(34, 8, 34, 10),
            UseLayoutRounding = false,
        };
        // Registered here so UpdateTimerVisual can find it from ApplyGeometry.
        _timerVisuals[rt] = (bg, text);

        // This subscription is removed in the next Rebuild.
        if (rt.Timer != null)
            rt.Timer.PropertyChanged += OnTimerChanged;

        // Viewbox: o relógio escala proporcionalmente ao tamanho da camada
        // em vez de ignorar o redimensionamento feito nas alças.
        var viewbox = new Viewbox { Stretch = Stretch.Uniform };
        viewbox.Child = bg;
        return viewbox;
    }

    /// <summary>
    /// Every timer layer using the sending timer is updated: a Visible change is copied into the
    /// layer's definition and its geometry, and any other change only restyles the clock.
    /// </summary>
    private void OnTimerChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not TimerViewModel tvm)
            return;
        foreach (var (rt, _) in _timerVisuals)
        {
            if (rt.Timer != tvm)
                continue;
            if (e.PropertyName == nameof(TimerViewModel.Visible))
            {
                // Mantém a camada alinhada com o estado do relógio para evitar que
                // o overlay local e o programa diverjam quanto a ligado/desligado.
                rt.Definition.Visible = tvm.Visible;
                ApplyGeometry(rt);
                RefreshHandles();
            }
            else
            {
                UpdateTimerVisual(rt);
            }
        }
    }

    /// <summary>
    /// Text layers show their Source, empty text as a single space; timer layers show the timer
    /// text or 00:00 without a timer. Alignment accepts "Left" and "Right", anything else centers,
    /// and a blank font family becomes Segoe UI.
    /// </summary>
    private void UpdateTimerVisual(LayerRuntime rt)
    {
        if (!_timerVisuals.TryGetValue(rt, out var v))
            return;
        var d = rt.Definition;
        var tvm = rt.Timer;

        // Camada de texto mostra o próprio Source; o relógio, o texto do timer.
        v.Text.Text = d.IsText
            ? (string.IsNullOrEmpty(d.Source) ? " " : d.Source)
            : tvm?.DisplayText ?? "00:00";
        v.Text.FontWeight = d.Bold ? FontWeights.Bold : FontWeights.Normal;
        v.Text.TextAlignment = d.TextAlign switch
        {
            "Left" => TextAlignment.Left,
            "Right" => TextAlignment.Right,
            _ => TextAlignment.Center,
        };
        v.Text.FontFamily = new FontFamily(string.IsNullOrWhiteSpace(d.FontFamily) ? "Segoe UI" : d.FontFamily);

        // Estouro: texto em vermelho-alaranjado.
        v.Text.Foreground = tvm?.IsOver == true ? Brushes.OrangeRed
            : ParseBrush(d.Color, Brushes.White);

        // Estouro pisca: o fundo alterna para vermelho.
        v.Bg.Background = tvm?.BlinkPhase == true ? ParseBrush("#CCB71C1C", Brushes.DarkRed)
            : d.ShowBackground ? ParseBrush(d.BackgroundColor, Brushes.Transparent)
            : Brushes.Transparent;
    }

    /// <summary>
    /// Any exception from the color conversion returns the fallback; parsed brushes are frozen
    /// before use.
    /// </summary>
    private static Brush ParseBrush(string hex, Brush fallback)
    {
        try
        {
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            b.Freeze();
            return b;
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Clears and refills the Handles layer on every call. With k = 1 / Scale, a scale of 0.5 gives
    /// k = 2, so 28 design-pixel knobs appear 14 pixels wide; children are added ghost frame,
    /// frame, knobs, guides, label, so later ones draw on top.
    /// </summary>
    private void RefreshHandles()
    {
        Handles.Children.Clear();

        // As alças mantêm 14 px na tela sob zoom, por isso todo o tratamento vem
        // em coordenadas do canvas: divide pela escala ao pintar e ao acertar.
        double k = 1.0 / Scale;
        CanvasOutline.StrokeThickness = 1.5 * k;
        CanvasLabel.FontSize = 12 * k;
        CanvasLabel.Margin = new Thickness(MarginX, MarginY - 18 * k, 0, 0);
        // The canvas outline and label are rescaled even when no layer is selected or edit mode is
        // off.
        if (!EnableDrag || SelectedLayer == null || !_visuals.ContainsKey(SelectedLayer))
            return;

        var d = SelectedLayer.Definition;
        double hs = HandleScreenPx * k;
        // Frame and knobs take the crop color in crop mode, the normal frame color otherwise.
        Brush hAccent = CropMode ? CropBrush : FrameBrush; // laranja no crop

        // Crop: contorno tracejado da fonte inteira por trás do recorte.
        if (CropMode)
        {
            var (left, top, srcW, srcH) = FullSourceRect(d);
            _ghostFrame.StrokeThickness = 1.5 * k;
            _ghostFrame.Width = Math.Max(0, srcW);
            _ghostFrame.Height = Math.Max(0, srcH);
            Canvas.SetLeft(_ghostFrame, left);
            Canvas.SetTop(_ghostFrame, top);
            Handles.Children.Add(_ghostFrame);
        }

        _frame.Stroke = hAccent;
        _frame.StrokeThickness = 2 * k;
        _frame.Width = Math.Max(0, d.Width);
        _frame.Height = Math.Max(0, d.Height);
        Canvas.SetLeft(_frame, d.X);
        Canvas.SetTop(_frame, d.Y);
        Handles.Children.Add(_frame);

        // Knobs are centered on the eight edge and corner points of the layer's box.
        foreach (var (handle, x, y) in HandleCenters(d))
        {
            if (!_handles.TryGetValue(handle, out var knob))
            {
                knob = new Rectangle { Fill = HandleFill, Tag = handle,
                    IsHitTestVisible = false };
                _handles[handle] = knob;
            }
            knob.Stroke = hAccent;
            knob.Width = knob.Height = hs;
            knob.StrokeThickness = 1.5 * k;
            Canvas.SetLeft(knob, x - hs / 2);
            Canvas.SetTop(knob, y - hs / 2);
            Handles.Children.Add(knob);
        }

        // Guides span the full canvas height or width at the snapped coordinate.
        if (_guideX is { } gx)
        {
            Handles.Children.Add(new Line
            {
                X1 = gx, X2 = gx, Y1 = 0, Y2 = CompositeCanvas.Height,
                Stroke = GuideBrush, StrokeThickness = 1.5 * k,
                StrokeDashArray = new DoubleCollection { 6, 4 }, IsHitTestVisible = false,
            });
        }
        if (_guideY is { } gy)
        {
            Handles.Children.Add(new Line
            {
                X1 = 0, X2 = CompositeCanvas.Width, Y1 = gy, Y2 = gy,
                Stroke = GuideBrush, StrokeThickness = 1.5 * k,
                StrokeDashArray = new DoubleCollection { 6, 4 }, IsHitTestVisible = false,
            });
        }

        // The readout sits 8 screen pixels under the layer with text 16 screen pixels high.
        if (_label.Visibility == Visibility.Visible)
        {
            _labelText.FontSize = 16 * k;
            _label.Padding = new Thickness(8 * k, 3 * k, 8 * k, 3 * k);
            Canvas.SetLeft(_label, d.X);
            Canvas.SetTop(_label, d.Y + d.Height + 8 * k);
            Handles.Children.Add(_label);
        }
    }

    /// <summary>
    /// Yields the eight handles clockwise from the top-left corner; HitHandle takes the first
    /// match, so on a tiny layer where knobs overlap, earlier handles win.
    /// </summary>
    private static IEnumerable<(Handle Handle, double X, double Y)> HandleCenters(CompositeLayer d)
    {
        double l = d.X, t = d.Y, r = d.X + d.Width, b = d.Y + d.Height;
        double mx = (l + r) / 2, my = (t + b) / 2;
        yield return (Handle.NW, l, t);
        yield return (Handle.N, mx, t);
        yield return (Handle.NE, r, t);
        yield return (Handle.E, r, my);
        yield return (Handle.SE, r, b);
        yield return (Handle.S, mx, b);
        yield return (Handle.SW, l, b);
        yield return (Handle.W, l, my);
    }

    /// <summary>
    /// Hits only the selected layer's knobs in edit mode; the square tolerance is half a knob plus
    /// 2 screen pixels in design units, so at scale 0.5 it is 14 + 4 = 18 design pixels.
    /// </summary>
    private Handle HitHandle(Point p)
    {
        if (SelectedLayer == null || !EnableDrag)
            return Handle.None;
        var d = SelectedLayer.Definition;
        double tol = HandleScreenPx / Scale / 2 + 2 / Scale;
        foreach (var (handle, x, y) in HandleCenters(d))
        {
            if (Math.Abs(p.X - x) <= tol && Math.Abs(p.Y - y) <= tol)
                return handle;
        }
        return Handle.None;
    }

    /// <summary>
    /// Diagonal handles get diagonal arrows, edge handles single-axis arrows and the body the
    /// four-way arrow.
    /// </summary>
    private static Cursor CursorFor(Handle h) => h switch
    {
        Handle.NW or Handle.SE => Cursors.SizeNWSE,
        Handle.NE or Handle.SW => Cursors.SizeNESW,
        Handle.N or Handle.S => Cursors.SizeNS,
        Handle.E or Handle.W => Cursors.SizeWE,
        Handle.Body => Cursors.SizeAll,
        _ => Cursors.Arrow,
    };

    // O editor filtra o palco pela camada selecionada: as outras ficam fora do
    // hit-test, para não brigar pelo mesmo arrastar.
    public LayerRuntime? OnlyLayer { get; set; }

    /// <summary>
    /// Walks the Stage from the last child so the topmost layer wins; only tagged hosts count, so
    /// borders and the ghost are skipped, and the test uses the definition's box with inclusive
    /// edges.
    /// </summary>
    private LayerRuntime? HitLayer(Point p)
    {
        // Última camada do topo vence, como no PGM.
        for (int i = Stage.Children.Count - 1; i >= 0; i--)
        {
            if (Stage.Children[i] is not Border { Tag: LayerRuntime rt } host)
                continue;
            if (!rt.Definition.Visible
                || (OnlyLayer != null && rt != OnlyLayer))
                continue;
            var d = rt.Definition;
            if (p.X >= d.X && p.X <= d.X + d.Width && p.Y >= d.Y && p.Y <= d.Y + d.Height)
                return rt;
        }
        return null;
    }

    /// <summary>
    /// Handles are tested before bodies so a knob that sticks out past the layer, or sits over
    /// another layer, still grabs the selected layer.
    /// </summary>
    private void OnStageMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!EnableDrag || Renderer == null)
            return;
        // Focus lets arrow keys reach OnKeyDown.
        Focus();
        if (_spaceHeld)
        {
            BeginPan(e.GetPosition(this));
            e.Handled = true;
            return;
        }
        // Stage coordinates are design pixels, the same units as the definitions.
        var p = e.GetPosition(Stage);
        var handle = HitHandle(p);
        LayerRuntime? rt;
        if (handle != Handle.None)
        {
            rt = SelectedLayer;
        }
        else
        {
            // A body press selects the layer and raises LayerClicked at once, before any movement.
            rt = HitLayer(p);
            if (rt == null)
                return;
            handle = Handle.Body;
            Select(rt);
            LayerClicked?.Invoke(rt);
        }
        // Duplo clique no corpo alterna o modo crop.
        if (e.ClickCount == 2 && handle == Handle.Body)
        {
            // A double click on the body only toggles crop mode and starts no drag.
            CropMode = !CropMode;
            e.Handled = true;
            return;
        }
        // No modo crop (ou com Ctrl) a alça arrasta o recorte; senão redimensiona.
        var d = rt.Definition;
        // Snapshot used by every following move, so each move is computed from this state and not
        // from the last move.
        _dragLayer = rt;
        _dragHandle = handle;
        _dragStart = p;
        _x0 = d.X;
        _y0 = d.Y;
        _w0 = d.Width;
        _h0 = d.Height;
        _cl0 = d.CropLeft;
        _ct0 = d.CropTop;
        _cr0 = d.CropRight;
        _cb0 = d.CropBottom;
        // A handle trims the crop in crop mode or with Ctrl; otherwise it resizes.
        _dragCrop = handle != Handle.Body
            && (CropMode || Keyboard.Modifiers.HasFlag(ModifierKeys.Control));
        _dragPan = handle == Handle.Body && CropMode; // no crop, o corpo desloca a fonte dentro do recorte
        // The readout stays visible until EndDrag.
        _label.Visibility = Visibility.Visible;
        UpdateLabel(d);
        RefreshHandles();
        // Capturing on Root keeps moves coming while the cursor leaves the stage; losing capture
        // runs EndDrag.
        Root.CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// Without a pressed drag this only sets the hover cursor: open hand while space is held, a
    /// handle cursor over a knob, the move cursor over a layer, the arrow elsewhere.
    /// </summary>
    private void OnStageMouseMove(object sender, MouseEventArgs e)
    {
        // A pan running through the control's own overrides owns the mouse.
        if (_panFrom != null)
            return;
        var p = e.GetPosition(Stage);
        // A drag whose button is no longer down is treated as hover; the drag itself ends only on
        // mouse up or lost capture.
        if (_dragLayer == null || e.LeftButton != MouseButtonState.Pressed)
        {
            if (EnableDrag && _spaceHeld)
            {
                Root.Cursor = StageZoom.OpenHand;
                return;
            }
            if (EnableDrag)
            {
                var h = HitHandle(p);
                Root.Cursor = h != Handle.None ? CursorFor(h)
                    : HitLayer(p) != null ? Cursors.SizeAll
                    : Cursors.Arrow;
            }
            return;
        }
        // Total delta from the press, in design pixels.
        double dx = p.X - _dragStart.X, dy = p.Y - _dragStart.Y;
        var d = _dragLayer.Definition;
        // Cleared each move so a guide shows only while the current position still snaps.
        _guideX = _guideY = null;
        _snapNote = null;
        // Ctrl turns snapping off for this move, on top of the SnapEnabled setting.
        bool snap = SnapEnabled && !Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        // Checked in order: body in crop mode pans the source, body otherwise moves, a handle with
        // _dragCrop trims, and any other handle resizes.
        if (_dragPan)
            ApplyPan(d, dx, dy);
        else if (_dragHandle == Handle.Body)
        {
            // Moves land on whole design pixels before snapping.
            d.X = Math.Round(_x0 + dx);
            d.Y = Math.Round(_y0 + dy);
            if (snap)
                SnapMove(d);
        }
        else if (_dragCrop)
            ApplyCrop(d, dx, dy);
        else
        {
            bool keepRatio = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            bool center = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);
            ApplyResize(d, dx, dy, keepRatio, center);
            // Alt resizes about the center, which snapping, as it moves a single edge, does not
            // try to match.
            if (snap && !center)
                SnapResize(d, keepRatio);
        }
        // Clamped before the geometry is drawn and before LayerChanged, so listeners see the
        // bounded values.
        d.Clamp();
        ApplyGeometry(_dragLayer);
        UpdateLabel(d);
        RefreshHandles();
        LayerChanged?.Invoke(_dragLayer);
    }

    /// <summary>
    /// Releasing capture also fires LostMouseCapture, which already runs EndDrag; the second call
    /// returns at once.
    /// </summary>
    private void OnStageMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_dragLayer == null)
            return;
        Root.ReleaseMouseCapture();
        EndDrag();
    }

    /// <summary>
    /// Clears the drag state, guides and readout, redraws, and raises LayerChanged one final time
    /// with the finished geometry.
    /// </summary>
    private void EndDrag()
    {
        if (_dragLayer == null)
            return;
        var rt = _dragLayer;
        _dragLayer = null;
        _guideX = _guideY = null;
        _snapNote = null;
        _label.Visibility = Visibility.Collapsed;
        RefreshHandles();
        LayerChanged?.Invoke(rt);
    }

    /// <summary>
    /// Which edges the dragged handle moves; Body and None move none of them.
    /// </summary>
    private bool HasLeft => _dragHandle is Handle.NW or Handle.W or Handle.SW;
    private bool HasRight => _dragHandle is Handle.NE or Handle.E or Handle.SE;
    private bool HasTop => _dragHandle is Handle.NW or Handle.N or Handle.NE;
    private bool HasBottom => _dragHandle is Handle.SW or Handle.S or Handle.SE;

    /// <summary>
    /// Builds the new box from the snapshot. The E handle with x0 = 100, w0 = 200, dx = 50 gives
    /// width 250 with left at 100; with Alt the left edge also moves 50 the other way, giving width
    /// 300 centered at 200.
    /// </summary>
    private void ApplyResize(CompositeLayer d, double dx, double dy, bool keepRatio, bool fromCenter)
    {
        double left = _x0, top = _y0, right = _x0 + _w0, bottom = _y0 + _h0;
        if (HasLeft)
            left += dx;
        if (HasRight)
            right += dx;
        if (HasTop)
            top += dy;
        if (HasBottom)
            bottom += dy;
        if (fromCenter)
        {
            if (HasLeft)
                right -= dx;
            if (HasRight)
                left -= dx;
            if (HasTop)
                bottom -= dy;
            if (HasBottom)
                top -= dy;
        }

        // Floored at MinSize, so dragging past the opposite edge keeps a minimal box instead of
        // flipping it.
        double w = Math.Max(MinSize, right - left);
        double h = Math.Max(MinSize, bottom - top);
        bool corner = (HasLeft || HasRight) && (HasTop || HasBottom);
        // Shift on a corner keeps the starting ratio; for 200 × 100 (ratio 2) with dx 40 and dy
        // 10, 40 ≥ 20, so width leads and height becomes width / 2.
        if (keepRatio && corner && _h0 > 0 && _w0 > 0)
        {
            // Manter a proporção segue o eixo que o usuário mais puxou.
            double ratio = _w0 / _h0;
            if (Math.Abs(dx) >= Math.Abs(dy) * ratio)
                h = Math.Max(MinSize, w / ratio);
            else
                w = Math.Max(MinSize, h * ratio);
        }

        double cx = _x0 + _w0 / 2, cy = _y0 + _h0 / 2;
        if (fromCenter)
        {
            left = cx - w / 2;
            top = cy - h / 2;
        }
        else
        {
            // The edge opposite the dragged handle stays where it started.
            left = HasLeft ? _x0 + _w0 - w : _x0;
            top = HasTop ? _y0 + _h0 - h : _y0;
        }
        d.X = Math.Round(left);
        d.Y = Math.Round(top);
        d.Width = Math.Round(w);
        d.Height = Math.Round(h);
    }

    /// <summary>
    /// scaleX and scaleY are the full source size in design pixels. With w0 400 and crop 0.25 per
    /// side, scaleX = 800; dragging the left knob 80 right raises crop left to 0.35 and moves X 80
    /// right, width 320. Each crop stays within 0 and 0.95 minus its opposite.
    /// </summary>
    private void ApplyCrop(CompositeLayer d, double dx, double dy)
    {
        double scaleX = _w0 / Math.Max(0.05, 1 - _cl0 - _cr0);
        double scaleY = _h0 / Math.Max(0.05, 1 - _ct0 - _cb0);
        double x = _x0, y = _y0, w = _w0, h = _h0;
        double cl = _cl0, cr = _cr0, ct = _ct0, cb = _cb0;
        if (HasLeft)
        {
            cl = Math.Clamp(_cl0 + dx / scaleX, 0, 0.95 - _cr0);
            double moved = (cl - _cl0) * scaleX;
            x = _x0 + moved;
            w = _w0 - moved;
        }
        else if (HasRight)
        {
            cr = Math.Clamp(_cr0 - dx / scaleX, 0, 0.95 - _cl0);
            w = _w0 + (_cr0 - cr) * scaleX;
        }
        if (HasTop)
        {
            ct = Math.Clamp(_ct0 + dy / scaleY, 0, 0.95 - _cb0);
            double moved = (ct - _ct0) * scaleY;
            y = _y0 + moved;
            h = _h0 - moved;
        }
        else if (HasBottom)
        {
            cb = Math.Clamp(_cb0 - dy / scaleY, 0, 0.95 - _ct0);
            h = _h0 + (_cb0 - cb) * scaleY;
        }
        // If the result would be smaller than MinSize the move is ignored, leaving the last
        // accepted state in place.
        if (w < MinSize || h < MinSize)
            return;
        d.X = Math.Round(x);
        d.Y = Math.Round(y);
        d.Width = Math.Round(w);
        d.Height = Math.Round(h);
        d.CropLeft = cl;
        d.CropRight = cr;
        d.CropTop = ct;
        d.CropBottom = cb;
    }

    /// <summary>
    /// Slides the source under a fixed box: dragging right lowers crop left and raises crop right
    /// by the same amount, limited so neither goes below 0. With scaleX 800 and dx 40, px = −0.05,
    /// so left 0.25 → 0.20 and right 0.25 → 0.30.
    /// </summary>
    private void ApplyPan(CompositeLayer d, double dx, double dy)
    {
        double scaleX = _w0 / Math.Max(0.05, 1 - _cl0 - _cr0);
        double scaleY = _h0 / Math.Max(0.05, 1 - _ct0 - _cb0);
        double px = Math.Clamp(-dx / scaleX, -_cl0, _cr0);
        double py = Math.Clamp(-dy / scaleY, -_ct0, _cb0);
        d.CropLeft = _cl0 + px;
        d.CropRight = _cr0 - px;
        d.CropTop = _ct0 + py;
        d.CropBottom = _cb0 - py;
    }

    /// <summary>
    /// Shows position and size, with the position from CenteredPosition when CenterOrigin is set.
    /// </summary>
    private void UpdateLabel(CompositeLayer d)
    {
        var (x, y) = CenterOrigin
            ? CenteredPosition.FromTopLeft(d.X, d.Y, d.Width, d.Height, CompositeCanvas.Width, CompositeCanvas.Height)
            : (d.X, d.Y);
        string text = $"{x:0}, {y:0}  ·  {d.Width:0} × {d.Height:0}";
        // Crop is added in source pixels during crop drags, in crop mode or whenever any crop is
        // set; 0.25 of a 1920-wide source reads 480, using the canvas size when the source size is
        // unknown or no drag runs.
        if (_dragCrop || _dragPan || CropMode || d.CropLeft + d.CropRight + d.CropTop + d.CropBottom > 0)
        {
            // O crop guiado em pixels usa a fonte, não o quadro de saída.
            double srcW = _dragLayer?.SourceWidth > 0 ? _dragLayer.SourceWidth : CompositeCanvas.Width;
            double srcH = _dragLayer?.SourceHeight > 0 ? _dragLayer.SourceHeight : CompositeCanvas.Height;
            text += $"  ·  crop {d.CropLeft * srcW:0} {d.CropTop * srcH:0} {d.CropRight * srcW:0} {d.CropBottom * srcH:0} px";
        }
        if (_snapNote != null)
            text += "  ·  🧲 " + _snapNote;
        _labelText.Text = text;
    }

    // O alcance do encaixe fica em pixels do design para qualquer zoom:
    // em tela, 10 px é a tolerância; a referência é o canvas de composição.
    private double SnapTolerance => SnapScreenPx / Scale;

    /// <summary>Nome da camada como aparece na lista — fallback quando não tem nome.</summary>
    private static string LayerLabel(CompositeLayer d) =>
        string.IsNullOrWhiteSpace(d.Name) ? "camada" : d.Name;

    /// <summary>
    /// Alvos do encaixe: as bordas do canvas, as bordas de todas as camadas
    /// visíveis e — o que alinha à mão em qualquer layout — os centros.
    /// </summary>
    private (List<SnapTarget> TargetsX, List<SnapTarget> TargetsY) SnapTargets(LayerRuntime moving)
    {
        // Three targets per axis come from the canvas and three more from each other visible layer
        // with a visual; both edges of a layer share its name and the center adds "(centro)".
        List<SnapTarget> x = [new(0, "borda esquerda"), new(CompositeCanvas.Width / 2, "centro"),
            new(CompositeCanvas.Width, "borda direita")];
        List<SnapTarget> y = [new(0, "topo"), new(CompositeCanvas.Height / 2, "centro"),
            new(CompositeCanvas.Height, "base")];
        foreach (var other in _visuals.Keys)
        {
            if (other == moving || !other.Definition.Visible)
                continue;
            var o = other.Definition;
            string label = LayerLabel(o);
            x.Add(new(o.X, label));
            x.Add(new(o.X + o.Width / 2, label + " (centro)"));
            x.Add(new(o.X + o.Width, label));
            y.Add(new(o.Y, label));
            y.Add(new(o.Y + o.Height / 2, label + " (centro)"));
            y.Add(new(o.Y + o.Height, label));
        }
        return (x, y);
    }

    /// <summary>
    /// O par candidato/alvo mais próximo dentro da tolerância — no empate, vence
    /// o último encontrado.
    /// </summary>
    private static (double Delta, SnapTarget Target)? Nearest(IEnumerable<double> candidates,
        List<SnapTarget> targets, double tol)
    {
        (double Delta, SnapTarget Target)? best = null;
        // Tolerance shrinks to each match found, so later pairs must be at least as close; the
        // delta is signed target minus candidate, and null comes back when nothing is in range.
        foreach (double c in candidates)
            foreach (var t in targets)
            {
                double diff = Math.Abs(t.Pos - c);
                if (diff <= tol)
                {
                    tol = diff;
                    best = (t.Pos - c, t);
                }
            }
        return best;
    }

    private void SnapMove(CompositeLayer d)
    {
        double tol = SnapTolerance;
        var (targetsX, targetsY) = SnapTargets(_dragLayer!);
        List<string> notes = [];
        // The left edge, center and right edge all compete and the winning offset shifts the whole
        // layer; with a 1920 canvas, X 1713 and width 200, the right edge 1913 is 7 from 1920, so
        // X becomes 1720.
        if (Nearest([d.X, d.X + d.Width / 2, d.X + d.Width], targetsX, tol) is var (ox, tx))
        {
            d.X = Math.Round(d.X + ox);
            _guideX = tx.Pos;
            notes.Add(tx.Label);
        }
        if (Nearest([d.Y, d.Y + d.Height / 2, d.Y + d.Height], targetsY, tol) is var (oy, ty))
        {
            d.Y = Math.Round(d.Y + oy);
            _guideY = ty.Pos;
            // When both axes hit the same target name the note shows it once.
            if (!notes.Contains(ty.Label))
                notes.Add(ty.Label); // encaixe no mesmo alvo dos dois eixos: nota única
        }
        if (notes.Count > 0)
            _snapNote = string.Join(" + ", notes);
    }

    /// <summary>
    /// Priority per axis: the dragged edge onto a target, then equal size with the first visible
    /// layer within tolerance. A snapped width with Shift on a corner also sets the height from the
    /// starting ratio, and the height pass is then skipped.
    /// </summary>
    private void SnapResize(CompositeLayer d, bool keepRatio)
    {
        double tol = SnapTolerance;
        var (targetsX, targetsY) = SnapTargets(_dragLayer!);
        var geoms = _visuals.Keys.Where(r => r != _dragLayer && r.Definition.Visible)
            .Select(r => r.Definition).ToList();
        List<string> notes = [];
        double right = _x0 + _w0, bottom = _y0 + _h0;
        bool corner = (HasLeft || HasRight) && (HasTop || HasBottom);
        // Ratio 1 when the starting height is zero.
        double ratio = _h0 > 0 ? _w0 / _h0 : 1;
        bool moved = false;

        // Só a borda arrastada encaixa; a oposta fica presa na posição original.
        if (HasLeft || HasRight)
        {
            // The new left is d.X plus the offset; width is measured back from the starting right
            // edge and X rederived, so the right edge stays put.
            if (HasLeft && Nearest([d.X], targetsX, tol) is var (odx, tx))
            {
                d.Width = Math.Max(MinSize, right - (d.X + odx));
                d.X = right - d.Width;
                _guideX = tx.Pos;
                notes.Add(tx.Label);
                moved = true;
            }
            else if (HasRight && Nearest([d.X + d.Width], targetsX, tol) is var (_, tw))
            {
                d.Width = Math.Max(MinSize, tw.Pos - d.X);
                _guideX = tw.Pos;
                notes.Add(tw.Label);
                moved = true;
            }
            else if (geoms.FirstOrDefault(o => Math.Abs(o.Width - d.Width) <= tol) is
                { } sibW)
            {
                // Sem borda por perto: iguala a largura à de outra camada visível,
                // em qualquer posição.
                d.Width = sibW.Width;
                if (HasLeft)
                    d.X = right - d.Width;
                notes.Add("largura = " + LayerLabel(sibW));
                moved = true;
            }
            if (moved && keepRatio && corner)
            {
                // Proporção mantida trava o segundo eixo na proporção original.
                d.Height = Math.Max(MinSize, Math.Round(d.Width / ratio));
                if (HasTop)
                    d.Y = bottom - d.Height;
            }
        }
        // Skipped when the width snap already fixed the height through the kept ratio.
        if ((HasTop || HasBottom) && !(moved && keepRatio && corner))
        {
            bool movedY = false;
            if (HasTop && Nearest([d.Y], targetsY, tol) is var (ody, ty))
            {
                d.Height = Math.Max(MinSize, bottom - (d.Y + ody));
                d.Y = bottom - d.Height;
                _guideY = ty.Pos;
                notes.Add(ty.Label);
                movedY = true;
            }
            else if (HasBottom && Nearest([d.Y + d.Height], targetsY, tol) is var (_, th))
            {
                d.Height = Math.Max(MinSize, th.Pos - d.Y);
                _guideY = th.Pos;
                notes.Add(th.Label);
                movedY = true;
            }
            else if (geoms.FirstOrDefault(o => Math.Abs(o.Height - d.Height) <= tol) is
                { } sibH)
            {
                // Mesma lógica da largura, para a altura.
                d.Height = sibH.Height;
                if (HasTop)
                    d.Y = bottom - d.Height;
                notes.Add("altura = " + LayerLabel(sibH));
                movedY = true;
            }
            if (movedY && keepRatio && corner)
            {
                d.Width = Math.Max(MinSize, Math.Round(d.Height * ratio));
                if (HasLeft)
                    d.X = right - d.Width;
            }
        }

        // Arredonda para pixels inteiros.
        d.X = Math.Round(d.X);
        d.Y = Math.Round(d.Y);
        d.Width = Math.Round(d.Width);
        d.Height = Math.Round(d.Height);
        if (notes.Count > 0)
            _snapNote = string.Join(" + ", notes.Distinct());
    }

    /// <summary>
    /// Arrow keys nudge the selected layer by 1 design pixel, 10 with Shift, without snapping, and
    /// raise LayerChanged on each press; other keys are left unhandled for the rest of the window.
    /// </summary>
    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (!EnableDrag || SelectedLayer == null)
            return;
        int step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 10 : 1;
        var d = SelectedLayer.Definition;
        switch (e.Key)
        {
            case Key.Left:
                d.X -= step;
                break;
            case Key.Right:
                d.X += step;
                break;
            case Key.Up:
                d.Y -= step;
                break;
            case Key.Down:
                d.Y += step;
                break;
            default:
                return;
        }
        ApplyGeometry(SelectedLayer);
        RefreshHandles();
        LayerChanged?.Invoke(SelectedLayer);
        e.Handled = true;
    }

    /// <summary>
    /// None means no handle was hit; Body means the layer itself is being moved.
    /// </summary>
    private enum Handle { None, Body, NW, N, NE, E, SE, S, SW, W }

    /// <summary>
    /// Snap coordinate in design pixels with the name shown in the readout.
    /// </summary>
    private readonly record struct SnapTarget(double Pos, string Label);

    /// <summary>
    /// Régua de pixels em coordenadas do canvas. Fica sob as alças e acima do
    /// palco; o trace inteiro respeita a origem/pan/escala e desenha apenas a
    /// área visível em cada eixo.
    /// </summary>
    private sealed class PixelGridLayer(CompositeView view) : FrameworkElement
    {
        /// <summary>
        /// Draws only in edit mode at scale 8 or more (one design pixel at least 8 screen pixels
        /// wide), and only over the part of the scaled Root that is on screen. Lines fall on whole
        /// design pixels from the Stage origin: origin X 13, scale 10, left bound 0 gives first =
        /// ceil(−1.3) = −1, the line at screen x 3.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            double scale = view.Scale;
            if (!view.EnableDrag || scale < 8)
                return;
            var origin = view.Stage.TranslatePoint(new Point(0, 0), this);
            var bounds = Rect.Intersect(
                new Rect(view.Root.TranslatePoint(new Point(0, 0), this),
                    new Size(view.Root.Width * scale, view.Root.Height * scale)),
                new Rect(RenderSize));
            if (bounds.IsEmpty)
                return;
            int first = (int)Math.Ceiling((bounds.Left - origin.X) / scale);
            for (int x = first, end = (int)Math.Floor((bounds.Right - origin.X) / scale);
                 x <= end; x++)
            {
                // Rounding and adding half a pixel centers the 1-pixel pen on one device pixel so
                // the line draws sharp.
                double alignedX = Math.Round(origin.X + x * scale) + .5;
                dc.DrawLine(GridPen, new Point(alignedX, bounds.Top), new Point(alignedX, bounds.Bottom));
            }
            int firstY = (int)Math.Ceiling((bounds.Top - origin.Y) / scale);
            for (int y = firstY, end = (int)Math.Floor((bounds.Bottom - origin.Y) / scale);
                 y <= end; y++)
            {
                double alignedY = Math.Round(origin.Y + y * scale) + .5;
                dc.DrawLine(GridPen, new Point(bounds.Left, alignedY), new Point(bounds.Right, alignedY));
            }
        }

        /// <summary>
        /// Freezes the object and returns it, so a static pen can be built in one expression.
        /// </summary>
        private static T Frozen<T>(T freezable) where T : Freezable
        {
            freezable.Freeze();
            return freezable;
        }

        /// <summary>
        /// Faint white 1-pixel pen shared by every grid line.
        /// </summary>
        private static readonly Pen GridPen = Frozen(new Pen(new SolidColorBrush(Color.FromArgb(36, 255, 255, 255)), 1));
    }
}
