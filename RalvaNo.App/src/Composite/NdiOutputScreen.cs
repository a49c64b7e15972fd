using System.Diagnostics;
using System.Runtime.InteropServices;
using RalvaNo.App.ViewModels;
using RalvaNo.Core.Models;
using RalvaNo.Media.Compose;
using RalvaNo.Media.Gpu;
using RalvaNo.Media.Ndi;
using RalvaNo.Media.Video;

namespace RalvaNo.App.Composite;

/// <summary>
/// The device's composite, published as an NDI source (the network counterpart of
/// <see cref="OutputWindow"/>). A background thread renders whenever the compositor has a new
/// tick: as UYVY on the GPU renderer where one is available, otherwise as BGRX — so a machine
/// without a graphics adapter is not left out.
/// </summary>
public sealed class NdiOutputScreen : IDisposable
{
    private static readonly TimeSpan GpuRetryDelay = TimeSpan.FromSeconds(5);

    private readonly NdiSender _sender;
    private readonly object _gate = new();
    private readonly object _frameGate = new();
    private readonly Thread _thread;
    private readonly AutoResetEvent _wake = new(false);
    private volatile bool _running = true;
    private volatile bool _exited;
    private long _tick = -1;

    private ProgramCompositor _source;
    private bool _program;      // this screen shows the program bus with the stage crop
    private IDisposable _output;
    private int _width;
    private int _height;
    private volatile ScreenLayout _layout;
    private volatile ScreenTestCard _card;
    // When the current card went up; its sweep is timed from here.
    private long _cardSince;
    private volatile string _error;
    private string _failoverName, _failoverUrl;

    // GPU path: the offscreen renderer and the unmanaged UYVY buffer it fills.
    private long _gpuRetryAt;
    private OffscreenScreen _screen;
    private IntPtr _buffer;
    private long _bufferSize;

    // CPU path: the BGRX output and the last source frame copied out of its slot.
    private byte[] _cpuOut;
    private bool _cpuDrawn;
    private byte[] _cpuFrame;
    private FrameSlot _cpuFrameSlot;
    private int _cpuW;
    private int _cpuH;
    private int _cpuStride;
    private long _cpuFrameVersion = long.MinValue;

    public NdiOutputScreen(string name, ProgramCompositor source, bool program,
        int width, int height, ScreenLayout layout)
    {
        _sender = NdiSender.Create(name);
        _source = source;
        _program = program;
        _layout = layout;
        (_width, _height) = Clamp(width, height);
        _output = source.UseOutput();
        source.Ticked += OnTicked;

        _thread = new Thread(Loop) { IsBackground = true, Name = "RalvaNo NDI screen", Priority = ThreadPriority.AboveNormal };
        _thread.Start();
    }

    public string Name => _sender.Name;
    public int Connections => _running ? _sender.Connections : 0;
    public (int Width, int Height) Size { get { lock (_gate) return (_width, _height); } }
    public string Error => _error;

    /// <summary>
    /// The failover source last named through <see cref="SetFailover"/>; <c>null</c> until one is.
    /// </summary>
    public string FailoverSource => _failoverName;

    /// <summary>
    /// The slice layout applied while this screen shows the program bus; ignored otherwise and
    /// while a test card shows.
    /// </summary>
    public ScreenLayout Layout { get => _layout; set => _layout = value; }

    /// <summary>
    /// A calibration card showing instead of the program. <c>null</c> for normal content.
    /// </summary>
    public ScreenTestCard TestCard
    {
        get => _card;
        set
        {
            if (ReferenceEquals(value, _card)) return;
            // The sweep restarts from zero whenever a different card goes up.
            Interlocked.Exchange(ref _cardSince, Stopwatch.GetTimestamp());
            _card = value;
            if (_running) _wake.Set();
        }
    }

    public void SetSource(ProgramCompositor source, bool program)
    {
        lock (_gate)
        {
            // A repeated call with the same source and bus keeps the existing output reference
            // instead of releasing and retaking it.
            if (ReferenceEquals(source, _source) && program == _program) return;
            _source.Ticked -= OnTicked;
            _output.Dispose();
            _source = source;
            _program = program;
            _output = source.UseOutput();
            source.Ticked += OnTicked;
        }

        // Forget the copied frame's version so the next CPU draw copies the new source anew.
        lock (_frameGate) _cpuFrameVersion = long.MinValue;
    }

    public void Resize(int width, int height)
    {
        // UYVY carries two pixels per sample pair, so the width is kept even (see Clamp).
        var (w, h) = Clamp(width, height);
        lock (_gate) (_width, _height) = (w, h);
    }

    /// <summary>
    /// Sets the sender's failover source; a call with the values already set does nothing.
    /// </summary>
    public void SetFailover(string sourceName, string url)
    {
        if (sourceName == _failoverName && url == _failoverUrl) return;
        _failoverName = sourceName;
        _failoverUrl = url;
        try { _sender.SetFailover(sourceName, url); }
        catch (ObjectDisposedException) { }               // a final refresh racing shutdown
    }

    /// <summary>
    /// Width is rounded down to even after clamping: 1921 becomes 1920, and 2 stays the smallest
    /// size.
    /// </summary>
    private static (int Width, int Height) Clamp(int width, int height)
        => (Math.Clamp(width, 2, 16384) & ~1, Math.Clamp(height, 2, 16384));

    private void OnTicked(long index)
    {
        // Only the latest tick index is kept; ticks arriving during a draw collapse into one.
        Interlocked.Exchange(ref _tick, index);
        _wake.Set();
    }

    private double CardSeconds => Stopwatch.GetElapsedTime(Interlocked.Read(ref _cardSince)).TotalSeconds;

    private void Loop()
    {
        long last = -1;
        // What the previous frame was drawn from: the compositor, its content version, the
        // slice layout, the test card, the renderer and the size. A new tick alone buys a
        // redraw only when one of them moved too, or while a card shows.
        ProgramCompositor lastSource = null;
        ScreenLayout lastLayout = null;
        ScreenTestCard lastCard = null;
        GpuDevice lastGpu = null;
        long lastVersion = long.MinValue;
        int lastW = 0, lastH = 0;
        bool lastGpuOk = false;

        // One failed frame is worth a retry: GPU contention for a moment, a source that is
        // about to be replaced. Thirty in a row are not — a broken source would otherwise
        // loop silently forever, so stop and say why.
        int failed = 0;
        const int maxFailedFrames = 30;

        try
        {
            while (_running)
            {
                // Only a tick renders; the timeout just re-checks whether to keep running.
                if (!_wake.WaitOne(500) || !_running) continue;

                long tick = Interlocked.Read(ref _tick);
                // A wake without a new tick, such as a card change, draws nothing until the
                // compositor ticks again.
                if (tick < 0 || tick == last) continue;

                try
                {
                    // The frame buffers are drawn and sent under _frameGate, which Dispose
                    // takes before freeing them.
                    lock (_frameGate)
                    {
                        if (!_running) break;

                        ProgramCompositor source;
                        bool program;
                        int w, h;
                        lock (_gate)
                        {
                            source = _source;
                            program = _program;
                            (w, h) = (_width, _height);
                        }
                        ScreenLayout layout = program ? _layout : null;
                        ScreenTestCard card = _card;

                        // Back on the GPU once a failure has aged out (see GpuRetryDelay) —
                        // otherwise one transient hiccup would leave the output on the slow CPU
                        // path for the rest of the run.
                        GpuDevice hardware = GpuDevice.Current;
                        // The GPU is skipped while it is marked failed or until GpuRetryDelay has
                        // passed since the last non-loss failure; Stopwatch.GetTimestamp() starts
                        // above zero, so it is tried on the first frame.
                        GpuDevice gpu = hardware is not null && !hardware.IsFailed && Stopwatch.GetTimestamp() >= _gpuRetryAt ? hardware : null;
                        long version = source.ContentVersion;

                        // A showing card redraws every tick so its sweep moves.
                        bool redraw = card is not null || lastCard is not null
                            || !ReferenceEquals(source, lastSource)
                            || version != lastVersion
                            || !ReferenceEquals(layout, lastLayout)
                            || !ReferenceEquals(gpu, lastGpu)
                            || w != lastW || h != lastH
                            || (_cpuDrawn ? _cpuOut is null : _buffer == IntPtr.Zero);
                        if (redraw)
                        {
                            // Clearing lastSource first means a throw inside a draw leaves the
                            // next tick to redraw rather than resend a half-drawn frame.
                            lastSource = null;   // only commit the state once the frame landed
                            lastGpuOk = gpu is not null && DrawOnGpu(gpu, source, program, layout, card, w, h);
                            if (!lastGpuOk) DrawOnCpu(source, program, layout, card, w, h);
                            lastSource = source;
                            lastLayout = layout;
                            lastCard = card;
                            // After a CPU fallback lastGpu is null, so once the GPU becomes
                            // eligible again the reference comparison triggers a redraw on it.
                            lastGpu = lastGpuOk ? gpu : null;
                            lastVersion = version;
                            lastW = w;
                            lastH = h;
                        }

                        var (rateN, rateD) = NdiSender.FrameRate(source.Fps);
                        long timecode = NdiSender.Timecode(tick, rateN, rateD);
                        // The stride is two bytes per pixel for UYVY and four for BGRX; for
                        // 1920x1080 that is 3840 and 7680 bytes per row.
                        if (lastGpuOk) _sender.SendUyvy(_buffer, w, h, w * 2, rateN, rateD, timecode);
                        else
                        {
                            // The managed array is pinned only for the send, so the garbage
                            // collector cannot move it while the sender reads the address.
                            var pinned = GCHandle.Alloc(_cpuOut, GCHandleType.Pinned);
                            try { _sender.SendBgrx(pinned.AddrOfPinnedObject(), w, h, w * 4, rateN, rateD, timecode); }
                            finally { pinned.Free(); }
                        }
                        last = tick;
                    }
                    failed = 0;
                }
                catch (Exception ex)
                {
                    if (!_running) break;
                    // Marking the failed tick as done stops the loop from retrying the same tick
                    // on every wake.
                    last = tick;                       // dropped — the next tick draws anew
                    FrameErrors.Report($"saída NDI \"{Name}\"", ex);
                    if (++failed < maxFailedFrames) continue;

                    // Thirty consecutive failures end the render thread for good; Error then
                    // carries the reason and the screen no longer sends.
                    _error = $"A saída NDI parou depois de {maxFailedFrames} quadros com falha ({ex.Message}).";
                    // Close the sender, too: it stays on the network, and nobody would
                    // notice the source blacked out until they went looking.
                    try { _sender.Dispose(); } catch { }
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            if (_error is null) _error = ex.Message;
        }
        finally { _exited = true; }
    }

    private bool DrawOnGpu(GpuDevice gpu, ProgramCompositor source, bool program, ScreenLayout layout,
        ScreenTestCard card, int w, int h)
    {
        try
        {
            // The offscreen renderer is tied to one device, so a different GpuDevice means a new
            // one.
            if (_screen is null || !ReferenceEquals(_screen.Device, gpu))
            {
                _screen?.Dispose();
                _screen = new OffscreenScreen(gpu);
            }
            // Two bytes per pixel for UYVY, computed in long so a 16384x16384 frame does not
            // overflow int.
            EnsureBuffer(w * 2L * h);
            _cpuDrawn = false;
            // 720 rows and up is treated as HD; this flag is passed to the renderer as is.
            int hd = h >= 720 ? 1 : 0;
            if (card is not null)
                _screen.RenderUyvy(card.Slot, null, w, h, _buffer, w * 2, hd, 0, 0, CardSeconds);
            else
            {
                var canvas = CompositeCanvas.Current;
                _screen.RenderUyvy(source.Output, layout, w, h, _buffer, w * 2, hd,
                    program ? canvas.Width : 0, program ? canvas.Height : 0, double.NaN);
            }
            return true;
        }
        catch (Exception ex)
        {
            // A lost device is marked failed on the device itself; any other error only holds the
            // GPU path off for GpuRetryDelay.
            if (gpu.IsLost(ex)) gpu.Fail(ex);
            else
            {
                FrameErrors.Report($"saída NDI \"{Name}\" na GPU", ex);
                _gpuRetryAt = Stopwatch.GetTimestamp() + (long)(GpuRetryDelay.TotalSeconds * Stopwatch.Frequency);
            }
            // The renderer is dropped on any failure so the next GPU attempt starts from a fresh
            // one.
            try { _screen?.Dispose(); } catch { }
            _screen = null;
            return false;
        }
    }

    private void DrawOnCpu(ProgramCompositor source, bool program, ScreenLayout layout,
        ScreenTestCard card, int w, int h)
    {
        // Four bytes per pixel for BGRX; checked makes an oversized frame throw instead of
        // wrapping.
        int size = checked(w * 4 * h);
        if (_cpuOut is null || _cpuOut.Length != size) _cpuOut = new byte[size];
        _cpuDrawn = true;
        Span<byte> output = _cpuOut;

        // Copy the source frame out of its slot only when it is a new one.
        FrameSlot slot = card?.Slot ?? source.Output;
        // A version or slot change is what triggers a copy, so a static source costs one copy, not
        // one per frame.
        if (!ReferenceEquals(slot, _cpuFrameSlot) || slot.Version != _cpuFrameVersion)
        {
            _cpuFrameSlot = slot;
            _cpuFrameVersion = slot.Version;
            if (!slot.CopyTo(ref _cpuFrame, out _cpuW, out _cpuH, out _cpuStride))
                _cpuW = _cpuH = 0;
        }

        int srcW, srcH;
        ScreenPlan plan;
        if (card is null && program)
        {
            var canvas = CompositeCanvas.Current;
            (srcW, srcH) = (canvas.Width, canvas.Height);
            // The program bus is planned against the canvas size with the stage layout; other
            // sources and cards against their own frame size.
            plan = SliceMath.Plan(layout, srcW, srcH, w, h);
        }
        else
        {
            (srcW, srcH) = (_cpuW, _cpuH);
            // Max(1, …) keeps the plan from dividing by a zero size when no frame has been copied.
            plan = SliceMath.Plan(null, Math.Max(1, _cpuW), Math.Max(1, _cpuH), w, h);
        }

        if (_cpuFrame is null || _cpuW <= 0 || _cpuH <= 0)
        {
            // Nothing to show yet: an empty plan fills the frame black.
            SliceBlit.Render(new ScreenPlan(w, h, 1d, false, Array.Empty<SliceDraw>()),
                ReadOnlySpan<byte>.Empty, 0, 0, 0, 0, 0, output, w * 4);
            return;
        }
        SliceBlit.Render(plan, _cpuFrame, _cpuW, _cpuH, _cpuStride, srcW, srcH, output, w * 4);

        if (card is not null)
        {
            // The card's moving sweep bar, drawn white over the pattern.
            var (x, width) = OffscreenScreen.SweepAt(w, CardSeconds);
            // The sweep bar is clipped at the right edge; this assumes SweepAt returns x within
            // the width.
            int end = Math.Min(w, x + width);
            for (int y = 0; y < h; y++)
                output.Slice(y * w * 4 + x * 4, (end - x) * 4).Fill(255);
        }
    }

    private void EnsureBuffer(long size)
    {
        // The buffer only grows; a smaller frame reuses the larger allocation.
        if (_bufferSize >= size && _buffer != IntPtr.Zero) return;
        if (_buffer != IntPtr.Zero) Marshal.FreeHGlobal(_buffer);
        // Zeroed before allocating so a failed AllocHGlobal leaves no dangling pointer for Dispose
        // to free twice.
        _buffer = IntPtr.Zero;
        _bufferSize = 0;
        _buffer = Marshal.AllocHGlobal((nint)size);
        _bufferSize = size;
    }

    public void Dispose()
    {
        if (!_running) return;
        _running = false;
        _wake.Set();
        // The wake lets a thread parked in WaitOne see _running false at once instead of after its
        // 500 ms timeout.
        bool joined = _thread.Join(2000);

        // A frame stuck mid-render keeps the frame lock: leave everything to it then.
        if (!Monitor.TryEnter(_frameGate, 2000)) return;
        try
        {
            lock (_gate)
            {
                _source.Ticked -= OnTicked;
                _output.Dispose();
            }
            _sender.Dispose();

            // Free the buffers only once the render thread is gone.
            if (!joined && !_exited) return;
            try { _screen?.Dispose(); } catch { }
            _screen = null;
            if (_buffer != IntPtr.Zero) Marshal.FreeHGlobal(_buffer);
            _buffer = IntPtr.Zero;
            _bufferSize = 0;
            _cpuOut = null;
        }
        finally { Monitor.Exit(_frameGate); }
        // Disposed last, after the loop has stopped waiting on it or is known to have exited the
        // lock.
        _wake.Dispose();
    }
}
