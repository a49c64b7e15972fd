using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using RalvaNo.Media.Compose;
using RalvaNo.App.ViewModels;
using RalvaNo.Core.Models;
using RalvaNo.Media.Video;

namespace RalvaNo.App.Composite;

/// <summary>
/// One shared background that re-renders every node's composite thumbnail. The full
/// CompositeRenderer animates forever for one preview, so giving every rail entry its own
/// would re-run layout + 1080p render + bitmap upload per node per tick. This rasterises
/// only when a node's layer stack (shown on COMPOSER) or the canvas size changes, at the
/// 320x180 thumbnail size, and uploads straight into the node's own WriteableBitmap.
/// </summary>
public sealed class LiveThumbnails : IDisposable
{
    private const int BoxW = 320;
    private const int BoxH = 180;
    private const int MaxPooled = 16;

    private readonly Dispatcher _dispatcher;
    private readonly Func<IReadOnlyList<MediaItemViewModel>> _items;
    private readonly Thread _thread;
    private readonly CompositorHost _compositor =
        CompositorHost.ForCanvas((w, h) => CompositeCanvas.FitInto(BoxW, BoxH, w, h));
    private readonly Dictionary<MediaItemViewModel, long> _signatures = new();
    private readonly List<LayerInput> _layers = new();
    private readonly Stack<byte[]> _pool = new();

    private volatile bool _running = true;

    public LiveThumbnails(Dispatcher dispatcher,
                          Func<IReadOnlyList<MediaItemViewModel>> items)
    {
        _dispatcher = dispatcher;
        _items = items;
        _thread = new Thread(Loop)
        {
            IsBackground = true, Name = "RalvaNo thumbnails",
            Priority = ThreadPriority.BelowNormal,
        };
        _thread.Start();
    }

    private void Loop()
    {
        while (_running)
        {
            try { Tick(); }
            catch { /* one node failing must not stop the others */ }
            Thread.Sleep(200);
        }
    }

    private void Tick()
    {
        // Both calls must run every tick, so the non-short-circuit | is used; with || a true
        // Follow would skip EnsureSize.
        var resized = _compositor.Follow() | _compositor.EnsureSize();
        if (resized)
        {
            // After a resize every cached signature describes a thumbnail at the old size, so
            // clearing forces each node to redraw, and pooled buffers of the old length would
            // never match again.
            _signatures.Clear();
            lock (_pool) _pool.Clear();
        }

        var items = _items();
        foreach (var item in items)
        {
            if (!_running) return;
            var runtime = item.Runtime;
            if (runtime is null || item.IsCollapsed) continue;

            // The signature is folded over every layer in order, so an empty stack yields 0 and a
            // node that drops to no layers still differs from any earlier non-empty signature.
            long sig = 0;
            _layers.Clear();
            foreach (var layer in runtime.LayerSnapshot)
            {
                _layers.Add(new LayerInput(layer.Definition, layer.Frame, layer.AutoFit,
                                           1, BlendMode.Alpha));
                sig = ProgramCompositor.LayerSig(sig, _layers[^1]);
            }
            // An unchanged signature means the existing bitmap still shows this layer stack, so
            // the node is skipped without composing or uploading.
            if (_signatures.TryGetValue(item, out var existing) && existing == sig) continue;
            _signatures[item] = sig;

            _compositor.Compose(CollectionsMarshal.AsSpan(_layers), 0);
            var frame = _compositor.Current!;
            int w = frame.Width, h = frame.Height;
            // The compositor's canvas is reused on the next Compose, so pixels are copied out
            // before the UI thread reads them; a 320x180 frame needs 320*4*180 = 230400 bytes.
            var copy = Rent(w * 4 * h);
            Buffer.BlockCopy(frame.Canvas, 0, copy, 0, copy.Length);

            _dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                new Action(() =>
                {
                    try
                    {
                        // Revalidate recorded dimensions: a resize can make any queued
                        // bitmap stale, so a mismatched upload replaces it.
                        var bitmap = item.LiveThumbnail;
                        // The dimensions were captured on this thread; a resize between queueing
                        // and running can leave the node's bitmap at a different size, which
                        // WritePixels would reject.
                        if (bitmap is null || bitmap.PixelWidth != w
                            || bitmap.PixelHeight != h)
                        {
                            bitmap = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgr32, null);
                            item.LiveThumbnail = bitmap;
                        }
                        bitmap.WritePixels(new Int32Rect(0, 0, w, h), copy, w * 4, 0);
                    }
                    finally { Return(copy); }
                }));
        }

        // Prune entries for nodes that no longer exist.
        foreach (var gone in _signatures.Keys.Where(k => !items.Contains(k)).ToList())
            _signatures.Remove(gone);
    }

    private byte[] Rent(int length)
    {
        lock (_pool)
        {
            // Only the top buffer is checked, and all pooled buffers share one length, so a size
            // mismatch falls through to a fresh allocation.
            if (_pool.Count > 0 && _pool.Peek().Length == length) return _pool.Pop();
        }
        return new byte[length];
    }

    private void Return(byte[] buffer)
    {
        lock (_pool)
        {
            // Buffers of another length are dropped rather than pooled, keeping every pooled array
            // the same size; the pool never grows past MaxPooled.
            if (_pool.Count < MaxPooled && (_pool.Count == 0 || _pool.Peek().Length == buffer.Length))
                _pool.Push(buffer);
        }
    }

    public void Dispose()
    {
        // The loop checks this flag between nodes and between ticks, so Join normally returns
        // within one node's render plus the 200 ms sleep.
        _running = false;
        try { _thread.Join(500); } catch { }
        _compositor.Dispose();
    }
}
