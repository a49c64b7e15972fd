/*
 * Copies display frames from the compositor into a back buffer on the delivering thread and shows
 * them on the dispatcher thread through a bindable WriteableBitmap. OnFrame fills the back buffer
 * under a lock and queues at most one Present at a time. Present swaps the back and front buffers
 * and writes the front one into the bitmap. Setting MaxWidth to a positive value subscribes to the
 * compositor's display feed, and Dispose drops that subscription.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using RalvaNo.Media.Compose;

namespace RalvaNo.App.Composite;

public sealed partial class FramePresenter : ObservableObject, IDisposable
{
    [ObservableProperty] private WriteableBitmap? _bitmap;

    private readonly Dispatcher _dispatcher;
    private readonly ProgramCompositor _compositor;
    private IDisposable? _sub;
    private int _maxWidth;
    /// <summary>
    /// _back receives the newest frame and _front holds the one being written. Present swaps them,
    /// so the next frame can land in the old front buffer.
    /// </summary>
    private byte[]? _back;
    private byte[]? _front;
    private int _w;
    private int _h;
    private int _stride;
    private bool _pending;
    private readonly object _gate = new();
    private long _lastVersion = -1;

    public FramePresenter(ProgramCompositor compositor, Dispatcher dispatcher, int maxWidth = 1280)
    {
        _dispatcher = dispatcher;
        _compositor = compositor;
        MaxWidth = maxWidth;
    }

    public int MaxWidth
    {
        get => _maxWidth;
        set
        {
            // This skips only when the width is unchanged and either already subscribed or zero.
            // The new subscription is made before the old one is disposed. Resetting _lastVersion
            // lets the next frame through even if the content has not changed.
            if (value == _maxWidth && (_sub != null || value == 0)) return;
            _maxWidth = value;
            var old = _sub;
            _sub = value > 0 ? _compositor.SubscribeDisplay(OnFrame, value) : null;
            _lastVersion = -1;
            old?.Dispose();
        }
    }

    private void OnFrame(byte[] bgra, int width, int height, int stride, long index)
    {
        var version = _compositor.ContentVersion;
        // A frame whose content version matches the last copied one is dropped without copying.
        if (version == _lastVersion) return;
        _lastVersion = version;

        lock (_gate)
        {
            var size = stride * height;
            if (_back == null || _back.Length < size) _back = new byte[size];
            Buffer.BlockCopy(bgra, 0, _back, 0, size);
            _w = width;
            _h = height;
            _stride = stride;
            // A Present that is already queued will pick up this newer frame, so only the first
            // frame after each Present queues another.
            if (_pending) return;
            _pending = true;
        }

        _dispatcher.BeginInvoke(DispatcherPriority.Render, Present);
    }

    private void Present()
    {
        int w, h, stride;
        byte[]? src;
        lock (_gate)
        {
            _pending = false;
            if (_back == null) return;
            src = _back;
            _back = _front;
            _front = src;
            w = _w;
            h = _h;
            stride = _stride;
        }
        if (Bitmap == null || Bitmap.IsFrozen || Bitmap.PixelWidth != w || Bitmap.PixelHeight != h)
            Bitmap = new WriteableBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Bgr32, null);
        Bitmap.WritePixels(new Int32Rect(0, 0, w, h), src!, stride, 0);
    }

    public void Dispose()
    {
        _sub?.Dispose();
        _sub = null;
    }
}
