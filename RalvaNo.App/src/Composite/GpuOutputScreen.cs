/*
 * Shows the compositor's program output either through a GPU swap chain in a hosted native window
 * or through the WPF picture element fed by a FramePresenter. The picture element is used when no
 * GPU device is current or when the GPU start failed. Show binds a compositor and presenter.
 * Refresh also runs on GPU device changes and presenter failures: it stops a host whose device is
 * gone, starts one on the current device, and caps the presenter's width to the tile width on GPU
 * or to WholeFrameWidth otherwise. Window visibility pauses the swap chain and hands its clock on
 * or off the compositor's VBlank.
 */
using System.Windows;
using System.Windows.Controls;
using RalvaNo.Core.Models;
using RalvaNo.Media.Compose;
using RalvaNo.Media.Gpu;
using RalvaNo.Media.Video;

namespace RalvaNo.App.Composite;

public sealed class GpuOutputScreen : IDisposable
{
    public const int TileWidth = 1280;

    private readonly Window _window;
    private readonly UIElement _picture;
    private readonly ContentControl _host;
    private readonly int _tileWidth;
    private readonly bool _drivesClock;
    private readonly Action _gpuChanged;
    private ProgramCompositor? _compositor;
    private FramePresenter? _frames;
    private GpuScreenHost? _screen;
    private IDisposable? _output;
    private GpuDevice? _refused;
    private ScreenLayout? _layout;
    private FrameSlot? _testCard;
    private bool _disposed;

    public GpuOutputScreen(Window window, UIElement picture, ContentControl host, int tileWidth, bool drivesClock = false)
    {
        _window = window;
        _picture = picture;
        _host = host;
        _tileWidth = tileWidth;
        _drivesClock = drivesClock;
        _gpuChanged = () => window.Dispatcher.BeginInvoke(Refresh);
        GpuDevice.Changed += _gpuChanged;
        window.IsVisibleChanged += OnVisibleChanged;
    }

    /// <summary>
    /// The software preview is capped at 1920 pixels wide only when the canvas exceeds 8192 pixels
    /// on a side. Otherwise the width is left at int.MaxValue.
    /// </summary>
    public static int WholeFrameWidth =>
        CompositeCanvas.Width > 8192 || CompositeCanvas.Height > 8192 ? 1920 : int.MaxValue;

    public bool OnGpu => _screen != null;

    public ScreenLayout? Layout
    {
        get => _layout;
        set { _layout = value; if (_screen?.Presenter is { } presenter) presenter.Layout = value; }
    }

    public FrameSlot? TestCard
    {
        get => _testCard;
        set { _testCard = value; if (_screen?.Presenter is { } presenter) presenter.TestCard = value; }
    }

    public void Show(ProgramCompositor compositor, FramePresenter frames)
    {
        // Rebinding the same compositor and presenter does nothing. A new pair first tears down
        // any running GPU host.
        if (_disposed || (ReferenceEquals(compositor, _compositor) && ReferenceEquals(frames, _frames))) return;
        Stop();
        _compositor = compositor;
        _frames = frames;
        Refresh();
    }

    public void Refresh()
    {
        if (_disposed) return;
        var gpu = GpuDevice.Current;
        // A host on a device that is no longer current is stopped. A device whose start failed is
        // not retried until GpuDevice.Current becomes null, which clears _refused below.
        if (_screen != null && (gpu == null || !ReferenceEquals(gpu, _screen.Device))) Stop();
        if (gpu != null && _screen == null && _compositor != null && !ReferenceEquals(gpu, _refused))
            Start(gpu, _compositor);
        if (gpu == null) _refused = null;
        if (_frames != null) _frames.MaxWidth = OnGpu ? _tileWidth : WholeFrameWidth;
        UpdatePaused();
    }

    private void Start(GpuDevice gpu, ProgramCompositor compositor)
    {
        // The output handle keeps the compositor's output in use while this host runs, and Stop
        // disposes it. The presenter is built only when the host's native window is created, after
        // the host is placed into _host.
        _output = compositor.UseOutput();
        GpuScreenHost? screen = null;
        screen = new GpuScreenHost(gpu, hwnd =>
        {
            var presenter = new SwapChainPresenter(gpu, hwnd, compositor.Output, _drivesClock, _layout)
            {
                TestCard = _testCard
            };
            presenter.Failed += _ => _window.Dispatcher.BeginInvoke(Refresh);
            if (presenter.Clock is { } clock) compositor.VBlank = clock;
            return presenter;
        });
        screen.StartFailed += () =>
        {
            // A failure from a host that has since been replaced is ignored. Otherwise the device
            // is marked refused and the software path takes over at whole-frame width.
            if (!ReferenceEquals(_screen, screen)) return;
            _refused = gpu;
            Stop();
            if (_frames != null) _frames.MaxWidth = WholeFrameWidth;
        };
        _screen = screen;
        _host.Content = screen;
        _picture.Visibility = Visibility.Hidden;
    }

    private void Stop()
    {
        _host.Content = null;
        var compositor = _compositor;
        // VBlank is cleared only when it still holds this presenter's clock, so a clock set
        // elsewhere is left in place.
        if (compositor != null && _screen?.Presenter?.Clock is { } clock && ReferenceEquals(compositor.VBlank, clock))
            compositor.VBlank = null;
        _screen?.Dispose();
        _screen = null;
        _output?.Dispose();
        _output = null;
        _picture.Visibility = Visibility.Visible;
    }

    private void OnVisibleChanged(object? sender, DependencyPropertyChangedEventArgs e) => UpdatePaused();

    private void UpdatePaused()
    {
        var presenter = _screen?.Presenter;
        if (presenter == null) return;
        // A hidden window pauses the swap chain and releases VBlank if it holds this clock.
        // Showing the window again reclaims VBlank only when no other clock holds it.
        var paused = !_window.IsVisible;
        presenter.Paused = paused;
        var compositor = _compositor;
        if (compositor == null || presenter.Clock is not { } clock) return;
        if (paused && ReferenceEquals(compositor.VBlank, clock)) compositor.VBlank = null;
        else if (!paused && compositor.VBlank == null) compositor.VBlank = clock;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        GpuDevice.Changed -= _gpuChanged;
        _window.IsVisibleChanged -= OnVisibleChanged;
        Stop();
        _compositor = null;
        _frames = null;
    }
}
