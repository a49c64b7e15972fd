/*
 * Draws a pixel space (1920 × 1080 unless set otherwise) scaled to fit the control, with an
 * optional image stretched over it, a pixel grid when zoomed in far enough, and one tinted
 * rectangle per entry of Rects. Every space point maps to the screen as Origin + point × Scale,
 * where Scale is the fit scale times the zoom, and ToSpace reverses that. The control never writes
 * Rects or SelectedIndex itself. Drags, nudges, clicks, Delete and Ctrl+D only raise events, so
 * the owner must update those properties for a change to stay. During a drag the moved slice is
 * drawn from a private copy instead of Rects.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using RalvaNo.App.ViewModels;
using RalvaNo.Core.Models;

namespace RalvaNo.App.Views.AdvancedOutput;

/// <summary>
/// Palco das fatias: o espaço (com a imagem, se houver) e os retângulos em pixels do espaço.
/// Arrastar move, alças redimensionam (Shift = proporção, Alt = do centro, Ctrl = sem encaixe),
/// setas empurram (Shift = 10 px, Ctrl = tamanho), Delete remove e Ctrl+D duplica. Roda,
/// espaço e botão do meio fazem o zoom e o arrasto da vista como nos outros palcos.
/// </summary>
public sealed class RectStage : FrameworkElement, IZoomStage
{
    /// <summary>
    /// Each of these is registered through Prop with AffectsRender, so any change redraws the
    /// stage. SpaceWidth and SpaceHeight below 1 are read as 1 through W and H.
    /// </summary>
    public static readonly DependencyProperty RectsProperty = Prop(nameof(Rects), typeof(IReadOnlyList<StageRect>), null);
    public static readonly DependencyProperty SelectedIndexProperty = Prop(nameof(SelectedIndex), typeof(int), -1);
    public static readonly DependencyProperty IsReadOnlyProperty = Prop(nameof(IsReadOnly), typeof(bool), false);
    public static readonly DependencyProperty SourceProperty = Prop(nameof(Source), typeof(ImageSource), null);
    public static readonly DependencyProperty SpaceWidthProperty = Prop(nameof(SpaceWidth), typeof(int), 1920);
    public static readonly DependencyProperty SpaceHeightProperty = Prop(nameof(SpaceHeight), typeof(int), 1080);

    /// <summary>
    /// The keys stay private, so only UpdateZoom can write ZoomPercent and IsZoomed.
    /// </summary>
    private static readonly DependencyPropertyKey ZoomPercentKey =
        DependencyProperty.RegisterReadOnly(nameof(ZoomPercent), typeof(int), typeof(RectStage), new PropertyMetadata(100));
    public static readonly DependencyProperty ZoomPercentProperty = ZoomPercentKey.DependencyProperty;
    private static readonly DependencyPropertyKey IsZoomedKey =
        DependencyProperty.RegisterReadOnly(nameof(IsZoomed), typeof(bool), typeof(RectStage), new PropertyMetadata(false));
    public static readonly DependencyProperty IsZoomedProperty = IsZoomedKey.DependencyProperty;

    /// <summary>Menor lado de uma fatia, em pixels do espaço.</summary>
    private const int MinSize = 2;
    /// <summary>Lado da alça e alcance do encaixe, em pixels da tela.</summary>
    private const double HandlePx = 10, SnapPx = 8;

    /// <summary>
    /// Handle centres as fractions of the slice's width and height. HitHandle takes the first match
    /// in this order, so on a slice 10 screen px wide a click at x = 3 hits both TopLeft (centre 0)
    /// and Top (centre 5), and TopLeft wins.
    /// </summary>
    private static readonly (RectHandle Handle, double Fx, double Fy)[] HandlePoints =
    [
        (RectHandle.TopLeft, 0, 0), (RectHandle.Top, 0.5, 0), (RectHandle.TopRight, 1, 0), (RectHandle.Right, 1, 0.5),
        (RectHandle.BottomRight, 1, 1), (RectHandle.Bottom, 0.5, 1), (RectHandle.BottomLeft, 0, 1), (RectHandle.Left, 0, 0.5),
    ];
    /// <summary>
    /// Slices take colours by index modulo 6, so the seventh slice reuses the first one's colour.
    /// Fills use alpha 0x40, and DashedPens mark slices whose Fitted flag is set.
    /// </summary>
    private static readonly Color[] Palette = [Colors.DeepSkyBlue, Colors.Orange, Colors.LimeGreen, Colors.Magenta, Colors.Gold, Colors.Tomato];
    private static readonly Brush[] Fills = Palette.Select(c => Frozen(new SolidColorBrush(Color.FromArgb(0x40, c.R, c.G, c.B)))).ToArray<Brush>();
    private static readonly Pen[] Pens = Palette.Select(c => Frozen(new Pen(Frozen(new SolidColorBrush(c)), 1.5))).ToArray();
    private static readonly Pen[] DashedPens = Palette.Select(c => Frozen(new Pen(Frozen(new SolidColorBrush(c)), 1.5) { DashStyle = DashStyles.Dash })).ToArray();
    /// <summary>
    /// All brushes and pens are static and frozen, so every RectStage instance shares them and none
    /// can change them.
    /// </summary>
    private static readonly Brush StageBack = Frozen(new SolidColorBrush(Color.FromRgb(0x18, 0x18, 0x1C)));
    private static readonly Brush SpaceFill = Brushes.Black;
    private static readonly Brush OffFill = Frozen(new SolidColorBrush(Color.FromArgb(0x30, 0x80, 0x80, 0x80)));
    private static readonly Brush LabelBack = Frozen(new SolidColorBrush(Color.FromArgb(0xC0, 0x10, 0x18, 0x28)));
    private static readonly Pen SpacePen = Frozen(new Pen(Frozen(new SolidColorBrush(Color.FromArgb(0x80, 0xFF, 0xFF, 0xFF))), 1) { DashStyle = DashStyles.Dash });
    private static readonly Pen SelectedPen = Frozen(new Pen(Brushes.White, 2));
    private static readonly Pen HandlePen = Frozen(new Pen(Brushes.DeepSkyBlue, 1));
    private static readonly Pen GuidePen = Frozen(new Pen(Frozen(new SolidColorBrush(Color.FromRgb(0xFF, 0x3C, 0xB4))), 1));
    private static readonly Pen GridPen = Frozen(new Pen(Frozen(new SolidColorBrush(Color.FromArgb(36, 255, 255, 255))), 1));
    private static readonly Typeface LabelFace = new("Segoe UI");

    /// <summary>
    /// _zoom multiplies the fit scale (1 = fit). _panX and _panY are screen-pixel offsets of the
    /// space from the centred position, and UpdateZoom keeps them in range.
    /// </summary>
    private double _zoom = 1, _panX, _panY;
    /// <summary>
    /// Non-null only while a pan is running: the pointer at the press, with _panStart holding the
    /// pan at that moment.
    /// </summary>
    private Point? _panFrom;
    private Point _panStart;
    private bool _spaceHeld;

    // Arrasto de uma fatia: índice, alça, ponto de partida no espaço, retângulo do início e o atual.
    private int _dragIndex = -1;
    /// <summary>
    /// _dragFrom is in space pixels. Each move resizes _rect0 by the total offset from _dragFrom,
    /// so rounding never builds up over many moves.
    /// </summary>
    private RectHandle _dragHandle;
    private Point _dragFrom;
    private PixelRect _rect0, _live;
    /// <summary>
    /// Snap lines in space pixels that OnRender draws across the whole control; null means no
    /// guide.
    /// </summary>
    private int? _guideX, _guideY;

    /// <summary>
    /// Focusable, together with the Focus call on every press, lets arrows, Delete and Ctrl+D reach
    /// OnKeyDown. ClipToBounds keeps a zoomed space inside the control.
    /// </summary>
    public RectStage()
    {
        Focusable = true;
        ClipToBounds = true;
        FocusVisualStyle = null;
    }

    /// <summary>Mudança de um retângulo: durante o arrasto (Final = false) e ao soltar (Final = true).</summary>
    public event EventHandler<StageRectEventArgs>? RectEdited;

    /// <summary>Clique numa fatia que não era a selecionada: o índice dela.</summary>
    public event EventHandler<int>? RectSelected;

    /// <summary>
    /// Raised for Delete with no modifier when editing is allowed; the owner decides what to
    /// remove.
    /// </summary>
    public event EventHandler? DeleteRequested;

    /// <summary>
    /// Raised for Ctrl+D when editing is allowed.
    /// </summary>
    public event EventHandler? DuplicateRequested;

    /// <summary>
    /// Read as given; while a slice is dragged, its entry here is drawn from _live instead.
    /// </summary>
    public IReadOnlyList<StageRect>? Rects { get => (IReadOnlyList<StageRect>?)GetValue(RectsProperty); set => SetValue(RectsProperty, value); }
    public int SelectedIndex { get => (int)GetValue(SelectedIndexProperty); set => SetValue(SelectedIndexProperty, value); }
    public bool IsReadOnly { get => (bool)GetValue(IsReadOnlyProperty); set => SetValue(IsReadOnlyProperty, value); }
    public ImageSource? Source { get => (ImageSource?)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
    public int SpaceWidth { get => (int)GetValue(SpaceWidthProperty); set => SetValue(SpaceWidthProperty, value); }
    public int SpaceHeight { get => (int)GetValue(SpaceHeightProperty); set => SetValue(SpaceHeightProperty, value); }

    public int ZoomPercent => (int)GetValue(ZoomPercentProperty);
    public bool IsZoomed => (bool)GetValue(IsZoomedProperty);

    /// <summary>
    /// Set from outside, since the stage's own keys do not include Space. A left press while it is
    /// true starts a pan rather than a drag.
    /// </summary>
    public bool SpaceHeld
    {
        get => _spaceHeld;
        set
        {
            if (_spaceHeld == value)
                return;
            _spaceHeld = value;
            // During a pan, EndPan puts the cursor back from this flag.
            if (_panFrom is null)
                Cursor = value ? StageZoom.OpenHand : null;
        }
    }

    /// <summary>
    /// As teclas que o palco com foco usa: setas (com ou sem Shift/Ctrl), Delete e Ctrl+D.
    /// </summary>
    public static bool IsStageKey(Key key, ModifierKeys modifiers) => key switch
    {
        Key.Left or Key.Right or Key.Up or Key.Down => (modifiers & ~(ModifierKeys.Shift | ModifierKeys.Control)) == 0,
        Key.Delete => modifiers == ModifierKeys.None,
        Key.D => modifiers == ModifierKeys.Control,
        _ => false,
    };

    /// <summary>
    /// Clamped to 1 so FitScale and the other divisions never divide by zero.
    /// </summary>
    private int W => Math.Max(1, SpaceWidth);
    private int H => Math.Max(1, SpaceHeight);

    /// <summary>Encaixe do espaço no controle, com uma sobra para as alças da borda.</summary>
    private double FitScale => Math.Max(1e-6, Math.Min(ActualWidth / W, ActualHeight / H) * 0.9);

    /// <summary>
    /// Example: a control 1000 × 600 and a 1920 × 1080 space give min(0.5208, 0.5556) × 0.9 =
    /// 0.46875, and zoom 2 makes it 0.9375.
    /// </summary>
    private double Scale => FitScale * _zoom;

    /// <summary>Onde o pixel (0,0) do espaço cai no controle.</summary>
    private Point Origin => new((ActualWidth - W * Scale) / 2 + _panX, (ActualHeight - H * Scale) / 2 + _panY);

    /// <summary>
    /// With the numbers above and no pan, Origin is ((1000 − 900) / 2, (600 − 506.25) / 2) = (50,
    /// 46.875), so a slice at X = 960 starts at screen x = 50 + 960 × 0.46875 = 500.
    /// </summary>
    private Rect ToScreen(PixelRect r)
    {
        var (o, s) = (Origin, Scale);
        return new Rect(o.X + r.X * s, o.Y + r.Y * s, r.W * s, r.H * s);
    }

    /// <summary>
    /// Gives fractional space coordinates with no clamping, so a point beside the space yields
    /// negative values or values past W and H.
    /// </summary>
    private Point ToSpace(Point p)
    {
        var (o, s) = (Origin, Scale);
        return new Point((p.X - o.X) / s, (p.Y - o.Y) / s);
    }

    /// <summary>
    /// Zooms around the control's centre.
    /// </summary>
    public void ZoomBy(double factor) => ZoomAt(factor, new Point(ActualWidth / 2, ActualHeight / 2));

    /// <summary>
    /// Resets zoom and pan together, so IsZoomed turns false.
    /// </summary>
    public void ZoomToFit()
    {
        _zoom = 1;
        _panX = _panY = 0;
        UpdateZoom();
    }

    /// <summary>100%: um pixel do espaço por pixel da tela.</summary>
    public void ZoomActualPixels() => ZoomBy(1 / Scale);

    /// <summary>Zoom que deixa parado o ponto do espaço debaixo de <paramref name="p"/>.</summary>
    private void ZoomAt(double factor, Point p)
    {
        // When ClampZoom returns the current zoom, for example at a limit, nothing changes and the
        // pan stays as it was.
        var z = StageZoom.ClampZoom(_zoom * factor, FitScale);
        if (z == _zoom)
            return;
        // Read before _zoom changes, because ToSpace uses the old Scale.
        var at = ToSpace(p);
        _zoom = z;
        var s = Scale;
        // Solves Origin.X + at.X × s = p.X for the pan, so the space point under the pointer stays
        // under it after the zoom.
        _panX = p.X - at.X * s - (ActualWidth - W * s) / 2;
        _panY = p.Y - at.Y * s - (ActualHeight - H * s) / 2;
        UpdateZoom();
    }

    private void UpdateZoom()
    {
        // The pan is pulled back on every change, so resizes and zoom-outs keep the space in view.
        var mx = StageZoom.MaxPan(ActualWidth, W * Scale);
        var my = StageZoom.MaxPan(ActualHeight, H * Scale);
        _panX = Math.Clamp(_panX, -mx, mx);
        _panY = Math.Clamp(_panY, -my, my);
        // Reports the on-screen scale, not _zoom: at fit in the example above it shows 47, not
        // 100.
        SetValue(ZoomPercentKey, (int)Math.Round(Scale * 100));
        SetValue(IsZoomedKey, _zoom != 1 || _panX != 0 || _panY != 0);
        InvalidateVisual();
    }

    /// <summary>
    /// FitScale depends on the control size, so a resize changes the scale and the pan limits.
    /// </summary>
    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        UpdateZoom();
    }

    /// <summary>
    /// When Rects shrinks so the dragged index no longer exists, the drag ends through EndDrag.
    /// </summary>
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == SpaceWidthProperty || e.Property == SpaceHeightProperty)
            UpdateZoom();
        // A list without the dragged slice ends the drag.
        else if (e.Property == RectsProperty && _dragIndex >= (Rects?.Count ?? 0))
            EndDrag();
    }

    /// <summary>
    /// Delta 240 gives 1.2² = 1.44, Delta −120 gives 1 / 1.2, and a Delta of 1200 is treated like
    /// 600, a factor of about 2.49.
    /// </summary>
    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        if (e.Delta == 0)
            return;
        // One notch (120) is a factor of 1.2; a burst counts at most 5 notches.
        ZoomAt(Math.Pow(1.2, Math.Clamp(e.Delta / 120.0, -5, 5)), e.GetPosition(this));
        e.Handled = true;
    }

    /// <summary>
    /// Middle always pans, and left pans only while SpaceHeld; any other left press may start a
    /// slice drag. Every press is marked handled.
    /// </summary>
    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        var p = e.GetPosition(this);
        if (e.ChangedButton == MouseButton.Middle || e.ChangedButton == MouseButton.Left && _spaceHeld)
        {
            _panFrom = p;
            _panStart = new Point(_panX, _panY);
            Cursor = StageZoom.ClosedHand;
            CaptureMouse();
        }
        else if (e.ChangedButton == MouseButton.Left)
            BeginDrag(p);
        e.Handled = true;
    }

    /// <summary>
    /// Order of priority: a running pan, then a running drag, and only then the hover cursor. The
    /// hover cursor shows a resize arrow only over a handle of the selected slice when editing is
    /// allowed.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var p = e.GetPosition(this);
        if (_panFrom is { } f)
        {
            _panX = _panStart.X + p.X - f.X;
            _panY = _panStart.Y + p.Y - f.Y;
            UpdateZoom();
        }
        else if (_dragIndex >= 0)
            DragTo(p);
        else if (!_spaceHeld)
            Cursor = HandleCursor(Selected is { } r && !IsReadOnly ? HitHandle(r.Rect, p) : null);
    }

    /// <summary>
    /// When a pan is running, releasing left or middle ends it and leaves any drag alone; otherwise
    /// releasing left ends a drag.
    /// </summary>
    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        if (_panFrom is not null && e.ChangedButton is MouseButton.Middle or MouseButton.Left)
            EndPan();
        else if (e.ChangedButton == MouseButton.Left)
            EndDrag();
    }

    /// <summary>
    /// Losing capture ends both the pan and the drag, and the drag still reports its last rectangle
    /// as final.
    /// </summary>
    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        EndPan();
        EndDrag();
    }

    /// <summary>
    /// The cursor goes back to the open hand when Space is still held.
    /// </summary>
    private void EndPan()
    {
        if (_panFrom is null)
            return;
        _panFrom = null;
        if (IsMouseCaptured)
            ReleaseMouseCapture();
        Cursor = _spaceHeld ? StageZoom.OpenHand : null;
    }

    /// <summary>
    /// Null when Rects is null or SelectedIndex falls outside the list.
    /// </summary>
    private StageRect? Selected => Rects is { } rects && SelectedIndex >= 0 && SelectedIndex < rects.Count ? rects[SelectedIndex] : null;

    /// <summary>
    /// Alça da seleção primeiro; senão a fatia de cima debaixo do ponteiro, que passa a ser a
    /// selecionada e começa a mover.
    /// </summary>
    private void BeginDrag(Point p)
    {
        // The loop runs from the end of the list, so the slice drawn last (on top) wins the click.
        if (Rects is not { } rects)
            return;
        var index = -1;
        var handle = RectHandle.Move;
        if (!IsReadOnly && Selected is { } sel && HitHandle(sel.Rect, p) is { } h)
            (index, handle) = (SelectedIndex, h);
        else
            for (var i = rects.Count - 1; i >= 0 && index < 0; i--)
                if (ToScreen(rects[i].Rect).Contains(p))
                    index = i;
        if (index < 0)
            return;
        // Raised even when read-only; SelectedIndex itself stays as it is until the owner changes
        // it.
        if (index != SelectedIndex)
            RectSelected?.Invoke(this, index);
        if (IsReadOnly)
            return;
        // Reached only when editing is allowed, so in read-only mode a click selects and nothing
        // moves.
        _dragIndex = index;
        _dragHandle = handle;
        _dragFrom = ToSpace(p);
        _rect0 = _live = rects[index].Rect;
        CaptureMouse();
    }

    /// <summary>
    /// dx and dy are the total pointer offset in whole space pixels. At Scale 0.5, a 7-screen-pixel
    /// move gives 14.
    /// </summary>
    private void DragTo(Point p)
    {
        var at = ToSpace(p);
        int dx = (int)Math.Round(at.X - _dragFrom.X), dy = (int)Math.Round(at.Y - _dragFrom.Y);
        var mods = Keyboard.Modifiers;
        bool keepRatio = mods.HasFlag(ModifierKeys.Shift), fromCenter = mods.HasFlag(ModifierKeys.Alt);
        var r = RectEdit.Resize(_rect0, _dragHandle, dx, dy, keepRatio, fromCenter, MinSize);
        _guideX = _guideY = null;
        // Ctrl solta o encaixe; com proporção ou do centro só o mover encaixa.
        if (!mods.HasFlag(ModifierKeys.Control) && (_dragHandle == RectHandle.Move || !keepRatio && !fromCenter))
            r = Snap(r);
        // The non-final event fires only when the rounded rectangle really changes, so tiny
        // pointer moves stay silent.
        if (r != _live)
        {
            _live = r;
            RectEdited?.Invoke(this, new StageRectEventArgs(_dragIndex, r, false));
        }
        // Redraws on every move so the snap guides follow.
        InvalidateVisual();
    }

    /// <summary>
    /// Encaixa nas bordas e no centro do espaço e das outras fatias: ao mover, a borda ou o centro
    /// mais perto; ao redimensionar, só a borda arrastada.
    /// </summary>
    private PixelRect Snap(PixelRect r)
    {
        // Snap targets are the lines of the space and of every slice other than the dragged one.
        List<int> xs = [.. RectEdit.Lines(0, W)], ys = [.. RectEdit.Lines(0, H)];
        var rects = Rects ?? [];
        for (var i = 0; i < rects.Count; i++)
        {
            if (i == _dragIndex)
                continue;
            xs.AddRange(RectEdit.Lines(rects[i].Rect.X, rects[i].Rect.W));
            ys.AddRange(RectEdit.Lines(rects[i].Rect.Y, rects[i].Rect.H));
        }
        // The 8-screen-pixel reach in space pixels: 16 at Scale 0.5, 2 at Scale 4.
        var tol = SnapPx / Scale;
        var handle = _dragHandle;
        // A move snaps X and Y separately, shifting the slice without changing its size.
        if (handle == RectHandle.Move)
        {
            if (RectEdit.Snap(RectEdit.Lines(r.X, r.W), xs, tol) is { } sx)
                (r, _guideX) = (r with { X = r.X + sx.Delta }, sx.Edge);
            if (RectEdit.Snap(RectEdit.Lines(r.Y, r.H), ys, tol) is { } sy)
                (r, _guideY) = (r with { Y = r.Y + sy.Delta }, sy.Edge);
            return r;
        }
        // A corner handle sets two of these flags and an edge handle sets one, so at most one
        // horizontal edge and one vertical edge can snap.
        bool left = handle is RectHandle.Left or RectHandle.TopLeft or RectHandle.BottomLeft;
        bool right = handle is RectHandle.Right or RectHandle.TopRight or RectHandle.BottomRight;
        bool top = handle is RectHandle.Top or RectHandle.TopLeft or RectHandle.TopRight;
        bool bottom = handle is RectHandle.Bottom or RectHandle.BottomLeft or RectHandle.BottomRight;
        // A snap that would leave the slice under the minimum is skipped.
        if (left && RectEdit.Snap([r.X], xs, tol) is { } l && r.W - l.Delta >= MinSize)
            (r, _guideX) = (r with { X = r.X + l.Delta, W = r.W - l.Delta }, l.Edge);
        else if (right && RectEdit.Snap([r.Right], xs, tol) is { } rt && r.W + rt.Delta >= MinSize)
            (r, _guideX) = (r with { W = r.W + rt.Delta }, rt.Edge);
        // Example: Y = 100 and H = 50 with a snap delta of −3 gives Y = 97 and H = 53, kept only
        // because 53 ≥ MinSize.
        if (top && RectEdit.Snap([r.Y], ys, tol) is { } t && r.H - t.Delta >= MinSize)
            (r, _guideY) = (r with { Y = r.Y + t.Delta, H = r.H - t.Delta }, t.Edge);
        else if (bottom && RectEdit.Snap([r.Bottom], ys, tol) is { } b && r.H + b.Delta >= MinSize)
            (r, _guideY) = (r with { H = r.H + b.Delta }, b.Edge);
        return r;
    }

    /// <summary>
    /// A click without a move leaves _live equal to _rect0, so no final event is raised.
    /// </summary>
    private void EndDrag()
    {
        if (_dragIndex < 0)
            return;
        // Cleared before the capture goes, so the LostMouseCapture this raises finds no drag.
        var index = _dragIndex;
        _dragIndex = -1;
        _guideX = _guideY = null;
        // Released only after _dragIndex is cleared, see above.
        if (IsMouseCaptured)
            ReleaseMouseCapture();
        if (_live != _rect0)
            RectEdited?.Invoke(this, new StageRectEventArgs(index, _live, true));
        InvalidateVisual();
    }

    /// <summary>
    /// The hit square is 10 screen pixels at any zoom.
    /// </summary>
    private RectHandle? HitHandle(PixelRect rect, Point p)
    {
        var sr = ToScreen(rect);
        foreach (var (handle, fx, fy) in HandlePoints)
            if (Math.Abs(p.X - (sr.X + fx * sr.Width)) <= HandlePx / 2 && Math.Abs(p.Y - (sr.Y + fy * sr.Height)) <= HandlePx / 2)
                return handle;
        return null;
    }

    /// <summary>
    /// Move and null give the default cursor.
    /// </summary>
    private static Cursor? HandleCursor(RectHandle? handle) => handle switch
    {
        RectHandle.TopLeft or RectHandle.BottomRight => Cursors.SizeNWSE,
        RectHandle.TopRight or RectHandle.BottomLeft => Cursors.SizeNESW,
        RectHandle.Left or RectHandle.Right => Cursors.SizeWE,
        RectHandle.Top or RectHandle.Bottom => Cursors.SizeNS,
        _ => null,
    };

    /// <summary>
    /// Alt combinations arrive as Key.System. Stage keys are marked handled even in read-only mode,
    /// so they never travel on to other handlers.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var mods = Keyboard.Modifiers;
        if (e.Handled || !IsStageKey(key, mods))
            return;
        e.Handled = true;
        if (IsReadOnly)
            return;
        if (key == Key.Delete)
            DeleteRequested?.Invoke(this, EventArgs.Empty);
        else if (key == Key.D)
            DuplicateRequested?.Invoke(this, EventArgs.Empty);
        else if (Selected is { } sel)
        {
            // Shift gives steps of 10, and Ctrl makes RectEdit.Nudge work on the size instead of
            // the position.
            var step = mods.HasFlag(ModifierKeys.Shift) ? 10 : 1;
            // The last branch covers Down, the only arrow left after IsStageKey.
            var (dx, dy) = key switch { Key.Left => (-step, 0), Key.Right => (step, 0), Key.Up => (0, -step), _ => (0, step) };
            // A nudge goes out as one final edit with no non-final event before it.
            RectEdited?.Invoke(this, new StageRectEventArgs(SelectedIndex,
                RectEdit.Nudge(sel.Rect, dx, dy, mods.HasFlag(ModifierKeys.Control), MinSize), true));
        }
    }

    /// <summary>
    /// Drawing order: background, black space, image, grid, dashed space border, slices in list
    /// order (later ones on top, as the hit test expects), handles, then guides.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(StageBack, null, new Rect(RenderSize));
        var (o, s) = (Origin, Scale);
        var space = ToScreen(new PixelRect(0, 0, W, H));
        dc.DrawRectangle(SpaceFill, null, space);
        if (Source is { } image)
            dc.DrawImage(image, space);
        var dpi = VisualTreeHelper.GetDpi(this);
        DrawPixelGrid(dc, o, s, space, dpi.DpiScaleX);
        dc.DrawRectangle(null, SpacePen, space);

        var rects = Rects ?? [];
        for (var i = 0; i < rects.Count; i++)
        {
            var item = rects[i];
            // The dragged slice is drawn at its live position, before the owner has applied
            // anything.
            var r = i == _dragIndex ? _live : item.Rect;
            var sr = ToScreen(r);
            var selected = i == SelectedIndex;
            // The white selection pen takes precedence over the dashed Fitted pen.
            var pen = selected ? SelectedPen : item.Fitted ? DashedPens[i % Palette.Length] : Pens[i % Palette.Length];
            dc.DrawRectangle(item.Enabled ? Fills[i % Palette.Length] : OffFill, pen, sr);
            var text = new FormattedText(Label(item, r), CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                LabelFace, 12, Brushes.White, dpi.PixelsPerDip);
            // The label box is sized from the measured text plus padding.
            dc.DrawRectangle(LabelBack, null, new Rect(sr.X + 2, sr.Y + 2, text.Width + 8, text.Height + 4));
            dc.DrawText(text, new Point(sr.X + 6, sr.Y + 4));
        }

        if (!IsReadOnly && Selected is { } sel)
        {
            // Handles follow the live rectangle while the selected slice is dragged.
            var sr = ToScreen(SelectedIndex == _dragIndex ? _live : sel.Rect);
            foreach (var (_, fx, fy) in HandlePoints)
                dc.DrawRectangle(Brushes.White, HandlePen, new Rect(sr.X + fx * sr.Width - HandlePx / 2,
                    sr.Y + fy * sr.Height - HandlePx / 2, HandlePx, HandlePx));
        }

        // Guides span the whole control, not only the space.
        if (_guideX is { } gx)
            dc.DrawLine(GuidePen, new Point(o.X + gx * s, 0), new Point(o.X + gx * s, ActualHeight));
        if (_guideY is { } gy)
            dc.DrawLine(GuidePen, new Point(0, o.Y + gy * s), new Point(ActualWidth, o.Y + gy * s));
    }

    /// <summary>Nome, tamanho e o que difere do 1:1 (tamanho natural), do automático e do ligado.</summary>
    private static string Label(StageRect item, PixelRect r)
    {
        // Example: a slice labelled A, 1280 × 720, with a natural size of 1920 × 1080 and switched
        // off, reads "A  1280 × 720 · 1:1 = 1920 × 1080 · desligada".
        var text = $"{item.Label}  {r.W} × {r.H}";
        if (item.Fitted)
            text += " · automático";
        if (item.NaturalWidth is { } nw && item.NaturalHeight is { } nh && (nw != r.W || nh != r.H))
            text += $" · 1:1 = {nw} × {nh}";
        if (!item.Enabled)
            text += " · desligada";
        return text;
    }

    /// <summary>A grade de pixels, só na parte visível, a partir de 8 pixels do dispositivo por pixel.</summary>
    private void DrawPixelGrid(DrawingContext dc, Point o, double s, Rect space, double deviceScale)
    {
        // The test uses device pixels, so at 150% DPI deviceScale 1.5 makes the grid appear at a
        // smaller Scale than at 100%.
        if (s * deviceScale < StageZoom.PixelGridScale)
            return;
        // Only the part of the space inside the control gets lines, so a deep zoom draws only the
        // visible columns.
        var view = Rect.Intersect(space, new Rect(RenderSize));
        if (view.IsEmpty)
            return;
        // x runs over the space columns whose boundaries fall inside the view. Rounding and adding
        // 0.5 puts each 1-px line on a device pixel centre so it stays sharp.
        for (int x = (int)Math.Ceiling((view.Left - o.X) / s), end = (int)Math.Floor((view.Right - o.X) / s); x <= end; x++)
        {
            var px = Math.Round(o.X + x * s) + .5;
            dc.DrawLine(GridPen, new Point(px, view.Top), new Point(px, view.Bottom));
        }
        for (int y = (int)Math.Ceiling((view.Top - o.Y) / s), end = (int)Math.Floor((view.Bottom - o.Y) / s); y <= end; y++)
        {
            var py = Math.Round(o.Y + y * s) + .5;
            dc.DrawLine(GridPen, new Point(view.Left, py), new Point(view.Right, py));
        }
    }

    /// <summary>
    /// Every registered property redraws the control when it changes.
    /// </summary>
    private static DependencyProperty Prop(string name, Type type, object? value) =>
        DependencyProperty.Register(name, type, typeof(RectStage),
            new FrameworkPropertyMetadata(value, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Freezes in place and returns the same object, so a field can be set up in a single
    /// expression.
    /// </summary>
    private static T Frozen<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }
}
