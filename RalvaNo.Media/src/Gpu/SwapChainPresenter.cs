using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using RalvaNo.Media.Video;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using RalvaNo.Core.Models;
using ID3D11Device = Vortice.Direct3D11.ID3D11Device;

namespace RalvaNo.Media.Gpu;

/// <summary>
/// Paints one output: owns a swap chain, waits on its waitable latency object, and draws the
/// slot the consumer asked for.
/// </summary>
public sealed class SwapChainPresenter : IDisposable
{
    private readonly GpuDevice _gpu;
    private readonly IntPtr _hwnd;
    private readonly FrameSlot _source;
    private readonly IDXGISwapChain2 _chain;
    private readonly IntPtr _waitable;
    private readonly Thread _thread;
    private readonly ManualResetEventSlim _resume = new(true);
    private volatile bool _paused;
    private ID3D11RenderTargetView? _view;
    private int _width, _height;
    private long _drawnVersion = long.MinValue;

    // What was last drawn; the loop compares these to decide whether to draw again.
    private long _drawnAt;
    private volatile ScreenLayout? _layout;
    private ScreenLayout? _drawnLayout;
    private volatile FrameSlot? _testCard;
    private FrameSlot? _drawnCard;
    private long _cardSince;
    private ScreenPlan? _plan;
    private (ScreenLayout, int, int, int, int, int, int) _planKey;

    public SwapChainPresenter(GpuDevice gpu, IntPtr hwnd, FrameSlot source, bool clock = false,
        ScreenLayout? layout = null)
    {
        _gpu = gpu;
        _hwnd = hwnd;
        _source = source;
        _layout = layout;

        // Creation is done under the device lock, as every other use of the shared context is.
        lock (gpu.Sync)
        using (var dxgi = gpu.Device.QueryInterface<IDXGIDevice>())
        using (var adapter = dxgi.GetAdapter())
        using (var factory = adapter.GetParent<IDXGIFactory2>())
        {
            // Zero size takes the window's client size; the latency-waitable flag must be repeated
            // on every ResizeBuffers call.
            var desc = new SwapChainDescription1(0, 0, Format.B8G8R8A8_UNorm, false,
                Usage.RenderTargetOutput, 2, Scaling.Stretch, SwapEffect.FlipDiscard,
                AlphaMode.Ignore, SwapChainFlags.FrameLatencyWaitableObject);
            using var sc1 = factory.CreateSwapChainForHwnd(gpu.Device, hwnd, desc);
            // DXGI is kept from handling Alt+Enter and other window keys itself.
            factory.MakeWindowAssociation(hwnd, WindowAssociationFlags.IgnoreAll);
            _chain = sc1.QueryInterface<IDXGISwapChain2>();
            // With a latency of one the waitable object is signalled only when a new frame can be
            // queued without buffering more.
            _chain.MaximumFrameLatency = 1;
            _waitable = _chain.FrameLatencyWaitableObject;
        }

        // Clients pull the screen this loop lets through, so it is what their pictures
        // are paced by.
        if (clock) Clock = new VBlankClock(ContainingOutput);

        _thread = new Thread(Loop) { IsBackground = true, Name = "RalvaNo GPU screen", Priority = ThreadPriority.AboveNormal };
        _thread.Start();
    }

    public GpuDevice Device => _gpu;
    public VBlankClock? Clock { get; }

    /// <summary>The monitor the window is on right now. A window dragged across a border appears
    /// on a second output without anything being told.</summary>
    private IDXGIOutput? ContainingOutput()
    {
        lock (_gpu.Sync)
        {
            if (!_running) return null;
            try { return _chain.GetContainingOutput(); }
            catch { return null; }
        }
    }
    /// <summary>Raised when drawing to this window fails. The owner should
    /// fall back to the software preview.</summary>
    public event Action<System.Exception>? Failed;

    /// <summary>Null draws the whole picture fitted to the window.</summary>
    public ScreenLayout? Layout { get => _layout; set => _layout = value; }

    /// <summary>Replaces the source while set. Assigning the same card again is a no-op, so the
    /// sweep keeps running from when the card first appeared.</summary>
    public FrameSlot? TestCard
    {
        get => _testCard;
        // Timestamp is written before the card is published, so the loop never reads the new card
        // with the old start time.
        set { if (ReferenceEquals(value, _testCard)) return; Interlocked.Exchange(ref _cardSince, Stopwatch.GetTimestamp()); _testCard = value; }
    }
    public bool Paused
    {
        get => _paused;
        set
        {
            _paused = value;
            if (Clock is { } clock) clock.Paused = value;
            // Reset on pause makes the loop sleep on the event instead of polling the swap chain.
            if (value) _resume.Reset(); else _resume.Set();
        }
    }

    private void Loop()
    {
        try
        {
            while (_running)
            {
                // The timed wait still rechecks _running, so Dispose is not held up by a pause.
                if (_paused) { _resume.Wait(250); continue; }
                // The wait timeout keeps the loop checking for shutdown even if the chain stops
                // signalling.
                WaitForSingleObjectEx(_waitable, 100, true);
                if (!_running || _paused) continue;

                if (!NeedsDraw())
                {
                    // With nothing new, waits briefly for the source to change before checking
                    // again.
                    _source.WaitForChange(_drawnVersion, 50);
                    if (!_running || _paused || !NeedsDraw()) continue;
                }

                lock (_gpu.Sync)
                {
                    if (!_running) break;
                    Draw();
                }
            }
        }
        catch (Exception ex) when (_running)
        {
            _gpu.Fail(ex);
            Failed?.Invoke(ex);
        }
    }

    /// <summary>Whether there is anything new to put on this window: a new frame or layout, a
    /// test card, half a second since the last draw, or a resized window.</summary>
    private bool NeedsDraw()
    {
        if (_view is null) return true;
        if (_source.Version != _drawnVersion || !ReferenceEquals(_layout, _drawnLayout)) return true;
        // A card is redrawn every frame so its sweep moves, and once more after it is removed to
        // clear it.
        if (_testCard is not null || _drawnCard is not null) return true;
        // A redraw every half second keeps the window painted even when the source stalls.
        if (Stopwatch.GetElapsedTime(_drawnAt).TotalMilliseconds > 500) return true;
        GetClientRect(_hwnd, out var r);
        // A minimised or empty client area counts as one pixel, so the buffers are never sized to
        // zero.
        return Math.Max(1, r.Right - r.Left) != _width
            || Math.Max(1, r.Bottom - r.Top) != _height;
    }

    private void Draw()
    {
        // State is recorded before drawing, so a frame arriving during the draw is seen as new
        // next time.
        _drawnVersion = _source.Version;
        var layout = _layout; _drawnLayout = layout;
        var card = _testCard; _drawnCard = card;
        _drawnAt = Stopwatch.GetTimestamp();
        GetClientRect(_hwnd, out var r);
        int w = Math.Max(1, r.Right - r.Left), h = Math.Max(1, r.Bottom - r.Top);
        var ctx = _gpu.Context;

        // The back buffer's view is unbound and released before the buffers are resized.
        if (w != _width || h != _height || _view is null)
        {
            ctx.OMSetRenderTargets((ID3D11RenderTargetView)null!, null);
            _view?.Dispose(); _view = null;
            // ResizeBuffers fails while any view of the back buffer is still alive, hence the
            // release above.
            _chain.ResizeBuffers(2, (uint)w, (uint)h, Format.B8G8R8A8_UNorm, SwapChainFlags.FrameLatencyWaitableObject).CheckError();
            using (var back = _chain.GetBuffer<ID3D11Texture2D>(0))
                _view = _gpu.Device.CreateRenderTargetView(back);
            _width = w; _height = h;
        }

        var target = _view;

        GpuPainter.Begin(_gpu, w, h);
        ctx.OMSetRenderTargets(target, null!);
        ctx.ClearRenderTargetView(target, new Color4(0, 0, 0, 1));
        if (card is not null)
        {
            var cardTex = _gpu.Textures.Get(card);
            if (cardTex is not null)
            {
                var (cx, cy, cw, ch) = Fit(cardTex.Width, cardTex.Height, w, h);
                GpuPainter.DrawPicture(_gpu, cardTex, 0, 0, cardTex.Width, cardTex.Height,
                    cx, cy, cw, ch, w, h, 1f, null, 0, false);
            }
            // The sweep shows the card is still being repainted.
            ScreenPainter.DrawSweep(_gpu, w, h,
                Stopwatch.GetElapsedTime(Interlocked.Read(ref _cardSince)).TotalSeconds);
        }
        else
        {
            var tex = _gpu.Textures.Get(_source);
            if (tex is not null)
            {
                if (layout is null)
                {
                    var (x, y, tw, th) = Fit(tex.Width, tex.Height, w, h);
                    GpuPainter.DrawPicture(_gpu, tex, 0, 0, tex.Width, tex.Height, x, y, tw, th,
                        w, h, 1f, null, 0, false);
                }
                else
                {
                    // The canvas the layout is written against, and where the texture being shown
                    // actually sits on it.
                    var size = CompositeCanvas.Current;
                    ScreenPainter.DrawSlices(_gpu, tex, PlanFor(layout, size.Width, size.Height, tex.Width, tex.Height, w, h),
                        w, h, size.Width, size.Height);
                }
            }
        }
        GpuPainter.End(_gpu);
        // Unbinds the back buffer so a later resize or dispose holds no reference to it.
        ctx.OMSetRenderTargets((ID3D11RenderTargetView)null!, null);

        // Presented on the next vertical blank.
        _chain.Present(1, PresentFlags.None).CheckError();
    }

    /// <summary>Aspect-fit, shared with the slice wall.</summary>
    internal static (int X, int Y, int W, int H) Fit(int pictureW, int pictureH, int windowW, int windowH)
        => SliceMath.Fit(pictureW, pictureH, windowW, windowH);

    /// <summary>Rebuilt only when something it depends on moved between two presents.</summary>
    private ScreenPlan? PlanFor(ScreenLayout layout, int canvasW, int canvasH, int textureW, int textureH, int w, int h)
    {
        var key = (layout, canvasW, canvasH, textureW, textureH, w, h);
        // The tuple includes the layout reference, so assigning a new layout object forces a
        // rebuild.
        if (_plan is null || _planKey != key)
        {
            _plan = SliceMath.Plan(layout, canvasW, canvasH, w, h);
            _planKey = key;
        }
        return _plan;
    }

    private struct Rect { public int Left, Top, Right, Bottom; }
    [DllImport("user32.dll")] private static extern bool GetClientRect(IntPtr hwnd, out Rect rect);
    [DllImport("kernel32.dll")] private static extern uint WaitForSingleObjectEx(IntPtr handle, uint milliseconds, bool alertable);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);

    private volatile bool _running = true;
    public void Dispose()
    {
        if (!_running) return;
        _running = false;
        Clock?.Dispose();
        _resume.Set();
        // The join is bounded; the swap chain is freed under the lock so a loop still drawing
        // finishes first.
        _thread.Join(500);
        lock (_gpu.Sync)
        {
            _gpu.Context.OMSetRenderTargets((ID3D11RenderTargetView)null!, null);
            _view?.Dispose(); _view = null;
            _chain.Dispose();
        }
        // The waitable handle is closed separately from the chain.
        if (_waitable != IntPtr.Zero) CloseHandle(_waitable);
    }
}
