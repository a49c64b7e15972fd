using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using RalvaNo.App.ViewModels;
using RalvaNo.Core.Models;

namespace RalvaNo.App.Views;

/// <summary>
/// As telas de LED em 3D com a imagem em cima: a cena vem do <see cref="ILed3DSource"/> do
/// DataContext (sem ele, a tela automática de 1920 × 1080), a imagem de <see cref="Picture"/>.
/// Arrastar gira, botão direito ou ⇧ move, a roda aproxima e dois cliques voltam.
/// </summary>
public sealed class Led3DView : UserControl
{
    public static readonly DependencyProperty PictureProperty =
        DependencyProperty.Register(nameof(Picture), typeof(ImageSource), typeof(Led3DView),
            new PropertyMetadata(null, (d, e) => ((Led3DView)d)._picture.ImageSource = e.NewValue as ImageSource));

    private readonly Viewport3D _viewport = new() { ClipToBounds = true, IsHitTestVisible = false };
    private readonly PerspectiveCamera _lens = new();
    private readonly Led3DCamera _camera = new();
    private readonly ModelVisual3D _content = new();
    private readonly Model3DGroup _models = new();
    // The texture coordinates are canvas fractions, so the brush maps 0..1 absolutely instead of
    // stretching over each mesh's own coordinate box.
    private readonly ImageBrush _picture = new()
    {
        Stretch = Stretch.Fill, ViewportUnits = BrushMappingMode.Absolute, Viewport = new Rect(0, 0, 1, 1),
    };
    private Model3DGroup? _person;
    private ILed3DSource? _source;
    private bool _shown;
    private Point? _dragFrom;
    private bool _panning;

    public Led3DView()
    {
        Background = Brushes.Black;
        _viewport.Camera = _lens;
        _viewport.Children.Add(new ModelVisual3D { Content = Led3DModels.Lights() });
        _content.Content = _models;
        _viewport.Children.Add(_content);
        Content = _viewport;
        ToolTip = _camera.Hint;
        DataContextChanged += (_, _) => { if (IsLoaded) Attach(DataContext as ILed3DSource); };
        Loaded += (_, _) => Attach(DataContext as ILed3DSource);
        // Unloaded drops the subscription, so a closed view is not kept alive by the source.
        Unloaded += (_, _) => Attach(null, rebuild: false);
        SizeChanged += (_, _) => UpdateLens();
    }

    public ImageSource? Picture
    {
        get => (ImageSource?)GetValue(PictureProperty);
        set => SetValue(PictureProperty, value);
    }

    /// <summary>Sem altura dada (numa pilha), a vista fica 16:9 na largura que tem.</summary>
    protected override Size MeasureOverride(Size constraint)
    {
        base.MeasureOverride(constraint);
        var w = double.IsInfinity(constraint.Width) ? 320 : constraint.Width;
        var h = double.IsInfinity(constraint.Height) ? w * 9 / 16 : constraint.Height;
        return new Size(w, h);
    }

    private void Attach(ILed3DSource? source, bool rebuild = true)
    {
        if (!ReferenceEquals(source, _source))
        {
            if (_source is not null)
                _source.Led3DChanged -= OnLed3DChanged;
            _source = source;
            if (source is not null)
                source.Led3DChanged += OnLed3DChanged;
        }
        if (rebuild)
            Rebuild();
    }

    private void OnLed3DChanged()
    {
        if (Dispatcher.CheckAccess())
            Rebuild();
        else
            Dispatcher.InvokeAsync(Rebuild);
    }

    private void Rebuild()
    {
        var s = _source;
        var scene = Led3DScene.Build(s?.Led3D, s?.Led3DCanvasWidth ?? 1920, s?.Led3DCanvasHeight ?? 1080, s?.Led3DPerson ?? false);
        var (picture, person, bloom) = Led3DModels.Build(scene, _picture);
        _models.Children.Clear();
        _models.Children.Add(picture);
        _person = person;
        if (bloom is not null)
            _models.Children.Add(bloom);
        // The first scene frames the camera; later ones keep what the operator did with it.
        _camera.Show(scene, !_shown);
        _shown = true;
        UpdateLens();
    }

    /// <summary>Leva o estado da câmera para a lente do WPF e esconde a pessoa quando a câmera está nela.</summary>
    private void UpdateLens()
    {
        var eye = _camera.Eye;
        var look = _camera.Target - eye;
        _lens.Position = new Point3D(eye.X, eye.Y, eye.Z);
        _lens.LookDirection = new Vector3D(look.X, look.Y, look.Z);
        _lens.UpDirection = new Vector3D(0, 1, 0);
        // Led3DCamera gives the vertical angle in radians; WPF wants the horizontal one in degrees.
        var aspect = ActualHeight > 0 ? ActualWidth / ActualHeight : 16.0 / 9;
        _lens.FieldOfView = 2 * Math.Atan(Math.Tan(_camera.Fov / 2) * aspect) * 180 / Math.PI;
        _lens.NearPlaneDistance = _camera.Near;
        _lens.FarPlaneDistance = _camera.Far;
        if (_person is not null)
        {
            var shown = _models.Children.Contains(_person);
            if (_camera.HidesPerson && shown)
                _models.Children.Remove(_person);
            else if (!_camera.HidesPerson && !shown)
                _models.Children.Add(_person);
        }
        ToolTip = _camera.Hint;
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.ChangedButton == MouseButton.Left && e.ClickCount == 2)
        {
            _camera.Reset();
            UpdateLens();
        }
        else if (e.ChangedButton is MouseButton.Left or MouseButton.Right)
        {
            _dragFrom = e.GetPosition(this);
            _panning = e.ChangedButton == MouseButton.Right || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            CaptureMouse();
        }
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_dragFrom is not { } from)
            return;
        var p = e.GetPosition(this);
        if (_panning)
            _camera.Pan(p.X - from.X, p.Y - from.Y, ActualHeight);
        else
            _camera.Drag(p.X - from.X, p.Y - from.Y, ActualHeight);
        _dragFrom = p;
        UpdateLens();
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        if (_dragFrom is null)
            return;
        _dragFrom = null;
        if (IsMouseCaptured)
            ReleaseMouseCapture();
        e.Handled = true;
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        _dragFrom = null;
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        if (e.Delta == 0)
            return;
        // Wheel up comes closer (or narrows the lens): one notch is a factor of 1/1.15.
        _camera.Zoom(Math.Pow(1.15, -Math.Clamp(e.Delta / 120.0, -5, 5)));
        UpdateLens();
        e.Handled = true;
    }
}
