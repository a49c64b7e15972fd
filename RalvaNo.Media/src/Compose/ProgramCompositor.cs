using System.Diagnostics;
using System.Runtime.InteropServices;
using Flyleaf.FFmpeg;
using RalvaNo.Core.Models;
using RalvaNo.Media.Engine;
using RalvaNo.Media.Gpu;
using RalvaNo.Media.Video;
using static Flyleaf.FFmpeg.Raw;

namespace RalvaNo.Media.Compose;

/// <summary>Compone en una tasa continua los fotogramas de todas las capas (lienzo BGRA cacheado) y los distribuye a 0..N suscriptores. El destino depende del backend (CPU o D3D11). La tasa es mutable en vivo.</summary>
public sealed class ProgramCompositor : IDisposable
{
    // Cada suscriptor declara el formato que pide; el recuento por tipo decide qué conversiones
    // hay que hacer ese ciclo.
    private enum Kind { Full, Display, Nv12 }
    private sealed record Subscriber(Kind Kind, ComposedFrameHandler? Bgra, Nv12FrameHandler? Nv12, int MaxWidth);
    private readonly CompositorHost _host;
    private int _fullCount, _displayCount, _nv12Count;
    private int _displayWidth;
    private int _outputUsers;             // Consumidores activos de Output (UseOutput)
    // Validez del display y del NV12 respecto al último lienzo compuesto.
    private bool _displayValid, _nv12Valid;
    private int _displayW, _displayH;     // Tamaño real del último display escalado
    private Nv12Frame? _nv12;             // Último NV12 generado
    private int _nv12PoolSize;            // Tamaño en bytes de los búferes del pool
    private int _encoderWidth, _encoderHeight;    // Codificador: tamaño del NV12 cuando no es el del lienzo
    private unsafe SwsContext* _nv12Sws;          // BGRA del lienzo → NV12 de codificación (cacheado)
    private Thread? _thread;
    private volatile bool _running;

    /// <summary>Tamaño máximo del monitor del programa.</summary>
    public const int MonitorMaxWidth = 1920, MonitorMaxHeight = 1080;
    /// <summary>Capa que cubre todo el lienzo del programa (null = ninguna): si da valor, se compone solo esa capa en lugar de las fuentes. Leído por el ciclo; asignable en caliente.</summary>
    private volatile Func<LayerInput?>? _cover;
    public Func<LayerInput?>? Cover { get => _cover; set => _cover = value; }
    private readonly object _subs = new();
    private readonly List<Subscriber> _subscribers = [];
    // Copia de la lista, rehecha en cada alta o baja: el ciclo la recorre en cada fotograma.
    private Subscriber[] _subscriberArray = [];
    private byte[] _display = Array.Empty<byte>();
    // Pool de NV12 de codificación (hasta ocho reutilizables): evita asignar un búfer nuevo en cada fotograma.
    private readonly Stack<byte[]> _nv12Pool = new();
    // Listas reutilizadas por el ciclo: capas, capas entrantes y grupos.
    private readonly List<LayerInput> _layers = new();
    private readonly List<LayerInput> _incoming = [];
    private readonly List<LayerGroup> _groups = [];
    private long _lastSignature = -1;
    /// <summary>Lienzo publicado para los consumidores registrados con <see cref="UseOutput"/>.</summary>
    public FrameSlot Output { get; } = new();
    public ProgramCompositor(Func<int, int, (int Width, int Height)> sizeForCanvas, double fps) { _host = CompositorHost.ForCanvas(sizeForCanvas); _fps = Math.Clamp(fps, 10, 60); }
    /// <summary>Tamaño fijo del lienzo.</summary>
    public ProgramCompositor(int width, int height, double fps) { _host = CompositorHost.Fixed(width, height); _fps = Math.Clamp(fps, 10, 60); }
    /// <summary>Contenido del lienzo: su propio tamaño.</summary>
    public static (int Width, int Height) FullCanvas(int canvasWidth, int canvasHeight) => (canvasWidth, canvasHeight);
    /// <summary>Mitad del lienzo (dimensiones pares); si el lienzo pasa de 8192 y la mitad no cabe en el monitor, se encaja en <see cref="MonitorMaxWidth"/>×<see cref="MonitorMaxHeight"/>.</summary>
    public static (int Width, int Height) HalfCanvas(int canvasWidth, int canvasHeight)
    {
        // The half size is rounded down to even with a minimum of 2. For example, 1921×1081 gives
        // 960×540.
        var size = (Math.Max(2, (canvasWidth / 2) & ~1), Math.Max(2, (canvasHeight / 2) & ~1));
        if (canvasWidth <= 8192 && canvasHeight <= 8192) return size;
        // Lienzos muy grandes: la mitad se acota al monitor.
        if (size.Item1 <= MonitorMaxWidth && size.Item2 <= MonitorMaxHeight) return size;
        return CompositeCanvas.FitInto(MonitorMaxWidth, MonitorMaxHeight, canvasWidth, canvasHeight);
    }
    // El tamaño vigente lo manda el host (cambia con el canvas en caliente o con el backend).
    public int Width => _host.Current.Width; public int Height => _host.Current.Height;
    public bool UsesGpu => _host.UsesGpu;
    // Se lee a cada paso del ciclo: Volatile evita que la tasa quede cacheada si se cambia en caliente.
    private double _fps;
    public double Fps { get => Volatile.Read(in _fps); set => Volatile.Write(ref _fps, Math.Clamp(value, 10, 60)); }
    /// <summary>Reloj de refresco del monitor al que puede sincronizarse el ciclo (null = reloj propio).</summary>
    private volatile VBlankClock? _vblank;
    public VBlankClock? VBlank { get => _vblank; set => _vblank = value; }
    /// <summary>Si el ciclo está marcando el ritmo con el refresco del monitor.</summary>
    private volatile bool _lockedToDisplay;
    public bool LockedToDisplay => _lockedToDisplay;
    /// <summary>Permite sincronizar el ciclo con <see cref="VBlank"/> cuando hay uno.</summary>
    public static bool LockToDisplay { get; set; } = true;
    /// <summary>Matriz de color del codificador: 1 desde 720 líneas, 0 por debajo.</summary>
    public int EncoderMatrix => Height >= 720 ? 1 : 0;
    /// <summary>Tamaño del NV12 de codificación: el pedido con <see cref="RequestEncoderSize"/> o, si no hay, el del lienzo.</summary>
    public (int Width, int Height) EncoderFrameSize { get { lock (_subs) return _encoderWidth > 0 && _encoderHeight > 0 ? (_encoderWidth, _encoderHeight) : (Width, Height); } }
    // Solo se acepta mientras no hay suscriptores NV12; devuelve el tamaño vigente.
    public (int Width, int Height) RequestEncoderSize(int width, int height)
    {
        lock (_subs)
        {
            if (_nv12Count == 0)        // Solo sin suscriptores NV12: el primer fotograma sale ya a este tamaño
            {
                // A zero or negative size, or one equal to the canvas, clears the request, so the
                // NV12 follows the canvas size.
                var same = width <= 0 || height <= 0 || (width == Width && height == Height);
                // Dimensions are rounded down to even and are never below 2, because NV12
                // subsamples chroma two by two.
                _encoderWidth = same ? 0 : Math.Max(2, width & ~1);     // El mismo del lienzo = usar el propio
                _encoderHeight = same ? 0 : Math.Max(2, height & ~1);
                _nv12Valid = false;
            }
            return EncoderFrameSize;
        }
    }
    public static (int Dx, int Dy, int Cw, int Ch) EncoderFit(int frameWidth, int frameHeight, int outWidth, int outHeight) => EncodingSettings.Fit(frameWidth, frameHeight, outWidth, outHeight);

    // Fuente de los fotogramas compuestos: rellena la lista de capas y devuelve la fase de mezcla.
    public Func<List<LayerInput>, double>? Source { get; set; }
    // Fuente secundaria: capas que entran con mezcla; un valor <= 0 desactiva la mezcla.
    public Func<List<LayerInput>, double>? Incoming { get; set; }
    /// <summary>Fuente con grupos: las capas se componen por grupos. Si está definida manda sobre Source; Incoming solo se usa si no devuelve grupos.</summary>
    public Func<List<LayerInput>, List<LayerGroup>, double>? GroupedSource { get; set; }
    /// <summary>Versión del contenido del lienzo: se incrementa cuando el ciclo recompone. Permite saltarse vistas/miniaturas si no ha cambiado.</summary>
    private long _contentVersion;
    public long ContentVersion => Interlocked.Read(ref _contentVersion);
    /// <summary>Tasa de composición medida (fotogramas reales/s sobre la ventana corrida), para el monitor del programa.</summary>
    private long _windowStart, _windowStartIndex;
    private double _measuredFps;
    public double MeasuredFps
    {
        get
        {
            var start = Interlocked.Read(ref _windowStart);
            if (start == 0) return 0;
            var delta = (double)(Stopwatch.GetTimestamp() - start) / Stopwatch.Frequency;
            // If the window has not been closed for more than two seconds, the live average is
            // returned instead of the last stored value. This way a stalled loop is seen dropping
            // towards zero.
            return delta > 2 ? Math.Max(0, (FrameIndex - Interlocked.Read(ref _windowStartIndex)) / delta) : Volatile.Read(ref _measuredFps);
        }
    }
    public byte[] Snapshot(out int width, out int height, out int stride) { lock (_subs) { width = Width; height = Height; stride = _host.Current.Stride; return (byte[])_host.Current.Canvas.Clone(); } }
    /// <summary>Activa la publicación del lienzo en <see cref="Output"/> mientras el objeto devuelto no se libere.</summary>
    public IDisposable UseOutput() { lock (_subs) { _outputUsers++; _lastSignature = -1; } return new Release(() => { lock (_subs) _outputUsers--; }); }

    public void Start()
    {
        if (_running) return;
        _running = true;
        _thread = new Thread(Loop) { IsBackground = true, Name = "RalvaNo compositor", Priority = ThreadPriority.AboveNormal };
        _thread.Start();
    }

    public IDisposable Subscribe(ComposedFrameHandler handler) => Add(new Subscriber(Kind.Full, handler, null, 0));
    public IDisposable SubscribeDisplay(ComposedFrameHandler handler, int maxWidth) => Add(new Subscriber(Kind.Display, handler, null, Math.Max(16, maxWidth)));
    public IDisposable SubscribeNv12(Nv12FrameHandler handler) => Add(new Subscriber(Kind.Nv12, null, handler, 0));

    private IDisposable Add(Subscriber subscriber)
    {
        lock (_subs)
        {
            _subscribers.Add(subscriber);
            Recount();
            // The new subscriber receives a freshly composed frame on the next tick. Recount has
            // already invalidated display and NV12.
            _lastSignature = -1;
        }
        return new Release(() => { lock (_subs) { _subscribers.Remove(subscriber); Recount(); } });
    }

    private void Recount()
    {
        // The copy is made under the lock. Deliver iterates over this array and does not touch the
        // list that Add and Release modify.
        _subscriberArray = _subscribers.ToArray();
        _fullCount = _subscribers.Count(s => s.Kind == Kind.Full);
        _displayCount = _subscribers.Count(s => s.Kind == Kind.Display);
        _nv12Count = _subscribers.Count(s => s.Kind == Kind.Nv12);
        // A single display is scaled to the largest width asked for by any display subscriber, and
        // every display subscriber receives it.
        _displayWidth = _subscribers.Where(s => s.Kind == Kind.Display).Select(s => s.MaxWidth).DefaultIfEmpty(0).Max();
        _displayValid = _nv12Valid = false;
    }

    private long _frameIndex;
    public long FrameIndex => Interlocked.Read(ref _frameIndex);
    /// <summary>Si vale, cada fotograma publica en el reloj del programa su índice absoluto (incluidas las ranuras saltadas).</summary>
    private volatile bool _publishesClock;
    public bool PublishesClock { get => _publishesClock; set => _publishesClock = value; }
    /// <summary>Se levanta tras cada fotograma compuesto, con su índice absoluto.</summary>
    public event Action<long>? Ticked;

    /// <summary>
    /// Ranuras que el ciclo se saltó por ir con más de un segundo de retraso; se suman a _frameIndex para dar un índice absoluto que avanza con el tiempo real.
    /// </summary>
    private long _skippedSlots;

    private void Loop()
    {
        var clock = Stopwatch.StartNew();
        using var timer = new PreciseTimer();
        long next = 0;
        var rate = Fps;
        long lastVblank = -1;
        var phase = 0;
        while (_running)
        {
            var fps = Fps;
            // A rate change restarts the clock and the slot count, because otherwise due would be
            // computed with the new rate over the old elapsed time.
            if (fps != rate) { rate = fps; clock.Restart(); next = 0; }
            var due = (long)Math.Floor(clock.Elapsed.TotalSeconds * rate);
            // When the loop is more than one second (rate slots) behind, the lost slots are
            // counted in _skippedSlots and the loop resumes one slot before due, so only one frame
            // is produced. For example, at 30 fps with due = 100 and next = 60, 39 slots are
            // skipped and next becomes 99.
            if (due - next > rate)
            {
                // Más de un segundo de retraso: las ranuras perdidas se saltan en vez de recuperarse en ráfaga.
                _skippedSlots += due - 1 - next;
                next = due - 1;
            }
            var vblank = LockToDisplay ? _vblank : null;
            var divider = vblank?.Divider(rate) ?? 0;
            if (divider == 0)
            {
                _lockedToDisplay = false;
                // Waits until the start of the next slot, next / rate seconds after the restart.
                if (next > due) timer.Wait(TimeSpan.FromSeconds(next / rate) - clock.Elapsed);
                else { Tick(); next++; }
            }
            else
            {
                // The wait timeout in milliseconds is ceil(2500 / (rate × divider)), about two and
                // a half refresh periods. For example, 30 fps with divider 2 gives 42 ms. A
                // negative result means no refresh arrived in time.
                var vsync = vblank!.WaitNext(lastVblank, (int)Math.Ceiling(2500 / (rate * divider)));
                if (vsync < 0)
                {
                    // Sin refresco a tiempo: se sigue con el reloj propio.
                    _lockedToDisplay = false;
                    if (next <= due) { Tick(); next++; }
                }
                else
                {
                    lastVblank = vsync;
                    _lockedToDisplay = true;
                    // With a divider above 1, only refreshes whose index modulo the divider equals
                    // phase may produce a frame. Without this, frames would land on alternating
                    // refreshes unevenly.
                    if (divider <= 1 || vsync % divider == phase)
                    {
                        var lag = clock.Elapsed.TotalSeconds * rate - next;
                        // Under a tenth of a slot of lag means this slot is not due yet. The phase
                        // moves to the next refresh so the following eligible refresh catches up.
                        if (lag < 0.1)
                        {
                            if (divider > 1) phase = (int)((vsync + 1) % divider);
                        }
                        else
                        {
                            Tick(); next++;
                            // More than two slots behind produces a second frame on the same
                            // refresh, so the clock catches up at twice the pace instead of
                            // drifting.
                            if (lag > 2.1) { Tick(); next++; }
                        }
                    }
                }
            }
        }
        _lockedToDisplay = false;
    }

    private void Tick()
    {
        try { ComposeTick(); }
        catch (Exception ex)
        {
            // After an exception the next tick recomposes, even if the layers have not changed.
            lock (_subs) _lastSignature = -1;
            FrameErrors.Report("compositor do programa", ex);
        }
    }

    private void ComposeTick()
    {
        if (_publishesClock) ProgramClock.Publish(FrameIndex + 1 + _skippedSlots, Fps);
        _layers.Clear();
        _incoming.Clear();
        _groups.Clear();
        double blend, mix;
        var covered = false;
        var cover = _cover?.Invoke();
        if (cover.HasValue)
        {
            _layers.Add(cover.GetValueOrDefault());
            blend = mix = 0;
            covered = true;
        }
        else if (GroupedSource is { } grouped)
        {
            blend = grouped(_layers, _groups);
            mix = _groups.Count != 0 ? 0 : Incoming?.Invoke(_incoming) ?? 0;
        }
        else
        {
            blend = Source?.Invoke(_layers) ?? 0;
            mix = Incoming?.Invoke(_incoming) ?? 0;
        }
        // If the mix is disabled, incoming layers neither take part in composition nor count
        // towards the signature.
        if (mix <= 0) _incoming.Clear();

        // This fingerprint decides whether the canvas must be recomposed. Each count gets its own
        // multiplier (31, 131, 977, 7919) so that different combinations rarely collide. Per-layer
        // fingerprints are added only when blend < 1 or mix > 0.
        var signature = (long)(blend * 1000) * 31 + _layers.Count + (long)(mix * 1000) * 131 + _incoming.Count * 977 + _groups.Count * 7919L;
        if (blend < 1 || mix > 0)
        {
            foreach (var layer in _layers) signature = LayerSig(signature, layer);
            foreach (var layer in _incoming) signature = LayerSig(signature, layer);
            foreach (var group in _groups) signature = LayerGroup.Sig(signature, in group);
        }
        // This separates a cover frame from the same layers composed without a cover.
        if (covered) signature = signature * 31 - 3;

        long index;
        lock (_subs)
        {
            // A change in host size or backend invalidates the signature, so the new canvas is
            // composed even if the layers did not change.
            if (_host.Follow()) _lastSignature = -1;
            if (_host.EnsureSize()) _lastSignature = -1;
            if (signature != _lastSignature)
            {
                // The GPU canvas is read back to memory only while full-size subscribers exist.
                // Display and NV12 read on their own.
                if (_host.Current is D3DFrameCompositor gpu) gpu.ReadBackCanvas = _fullCount > 0;
                bool composed;
                if (_groups.Count > 0) composed = _host.ComposeGroups(CollectionsMarshal.AsSpan(_layers), CollectionsMarshal.AsSpan(_groups), blend);
                else if (mix > 0) composed = _host.ComposeMix(CollectionsMarshal.AsSpan(_layers), CollectionsMarshal.AsSpan(_incoming), mix, blend);
                else composed = _host.Compose(CollectionsMarshal.AsSpan(_layers), blend);
                // If composition fails, the signature is not stored, so the next tick tries again.
                if (composed)
                {
                    _lastSignature = signature;
                    _displayValid = _nv12Valid = false;
                    Interlocked.Increment(ref _contentVersion);
                    PublishOutput();
                }
            }
            var frame = Interlocked.Increment(ref _frameIndex);
            CountFrame(frame);
            // The absolute index includes the skipped slots, so it moves forward with real time.
            index = frame + _skippedSlots;
            Deliver(index);
        }
        // The event is raised outside the lock and any exception it throws is swallowed, so a
        // handler cannot stop the loop or block subscriptions.
        var ticked = Ticked;
        if (ticked != null)
        {
            try { ticked(index); } catch { }
        }
    }

    private void Deliver(long index)
    {
        var compositor = _host.Current;
        var gpu = compositor as D3DFrameCompositor;
        try
        {
            bool wantDisplay = _displayCount > 0 && !_displayValid, wantNv12 = _nv12Count > 0 && !_nv12Valid;
            // Display and NV12 both pending on the GPU: one combined read serves both, and the
            // separate paths below are then skipped because both are already valid.
            if (gpu != null && wantDisplay && wantNv12)
            {
                // Display y NV12 a la vez en la GPU: una sola lectura para los dos.
                var encoder = EncoderFrameSize;
                var stage = RentNv12(encoder.Width, encoder.Height);
                try { _display = gpu.ReadScaledAndNv12(_displayWidth, out _displayW, out _displayH, stage.Data, EncoderMatrix, encoder.Width, encoder.Height); }
                catch { stage.Release(); throw; }
                // The pool buffer goes back only when the last reference is released, so a
                // consumer that is still holding the previous NV12 keeps it intact.
                _nv12?.Release();                   // El productor suelta su referencia; cada consumidor suelta la suya
                _nv12 = stage; _displayValid = _nv12Valid = true;
            }
            if (wantDisplay && !_displayValid)
            {
                // On the CPU, display uses the full canvas with no scaling or copy.
                if (gpu != null) _display = gpu.ReadScaled(_displayWidth, out _displayW, out _displayH);
                else { _display = compositor.Canvas; _displayW = compositor.Width; _displayH = compositor.Height; }
                _displayValid = true;
            }
            if (wantNv12 && !_nv12Valid)
            {
                var encoder = EncoderFrameSize;
                var stage = RentNv12(encoder.Width, encoder.Height);
                try
                {
                    if (gpu != null) gpu.ReadNv12(stage.Data, EncoderMatrix, encoder.Width, encoder.Height);
                    else ToNv12(compositor, stage.Data, encoder.Width, encoder.Height);
                }
                catch { stage.Release(); throw; }
                _nv12?.Release();
                _nv12 = stage;
                _nv12Valid = true;
            }
        }
        catch (Exception ex) when (gpu != null)
        {
            // A GPU failure is passed to the device and clears the signature to force
            // recomposition. No subscriber receives a frame on this tick.
            gpu.Device.Fail(ex);
            _lastSignature = -1;
            return;
        }
        foreach (var subscriber in _subscriberArray)
        {
            // Un consumidor que lanza no tumba el reloj del programa.
            try
            {
                if (subscriber.Kind == Kind.Full) subscriber.Bgra!(compositor.Canvas, compositor.Width, compositor.Height, compositor.Stride, index);
                else if (subscriber.Kind == Kind.Display) subscriber.Bgra!(_display, _displayW, _displayH, _displayW * 4, index);
                else { var frame = _nv12; if (frame is not null) subscriber.Nv12!(frame, index); }  // Tipo Nv12: datos del TAMAÑO DE CODIFICACIÓN
            }
            catch { }
        }
    }

    /// <summary>Publica el lienzo compuesto en Output si hay consumidores: con el backend GPU se publica el fotograma de la GPU; con el de CPU, los píxeles del lienzo.</summary>
    private void PublishOutput()
    {
        if (_outputUsers <= 0) return;
        var compositor = _host.Current;
        if (compositor is D3DFrameCompositor gpu) { Output.WriteGpu(gpu.OutputFrame); return; }
        Output.Write(compositor.Canvas, compositor.Width, compositor.Height, compositor.Stride, false);
    }

    private Nv12Frame RentNv12(int width, int height)
    {
        // NV12 takes a full Y plane plus a UV plane at half height. For example, 1920×1080 needs
        // 3,110,400 bytes.
        var size = width * height * 3 / 2;
        byte[]? buffer = null;
        lock (_nv12Pool)
        {
            // The pool only holds buffers of the current size. A size change empties it, and
            // ReturnNv12 discards returns of another size.
            if (size != _nv12PoolSize) { _nv12Pool.Clear(); _nv12PoolSize = size; }    // El tamaño ha cambiado: búferes viejos fuera
            if (_nv12Pool.Count > 0) buffer = _nv12Pool.Pop();
        }
        return new Nv12Frame(buffer ?? new byte[size], width, height, frame => ReturnNv12(frame));
    }

    private void ReturnNv12(Nv12Frame frame)
    {
        // The pool keeps at most eight buffers. Extra ones are left to the garbage collector.
        lock (_nv12Pool) if (frame.Data.Length == _nv12PoolSize && _nv12Pool.Count < 8) _nv12Pool.Push(frame.Data);
    }

    /// <summary>
    /// Convierte el lienzo BGRA al NV12 del codificador con swscale; si el lienzo no llena la salida,
    /// se encaja en ella y el resto se rellena de negro.
    /// </summary>
    private unsafe void ToNv12(IFrameCompositor compositor, byte[] nv12, int outWidth, int outHeight)
    {
        var width = compositor.Width;
        var height = compositor.Height;
        var (dx, dy, cw, ch) = EncoderFit(width, height, outWidth, outHeight);
        if (cw != outWidth || ch != outHeight)
        {
            // El lienzo no llena la salida: negro de fondo.
            nv12.AsSpan(0, outWidth * outHeight).Fill(16);
            nv12.AsSpan(outWidth * outHeight, outWidth * outHeight / 2).Fill(128);
        }
        _nv12Sws = sws_getCachedContext(_nv12Sws, width, height, AVPixelFormat.Bgra, cw, ch, AVPixelFormat.Nv12,
            SwsFlags.Bilinear, null, null, null);
        if (_nv12Sws == null) return;
        // The source is full-range BGRA (1) and the output is limited-range NV12 (0). Coefficients
        // 1 are used at 720 lines or more and 5 below, following EncoderMatrix.
        sws_setColorspaceDetails(_nv12Sws, sws_getCoefficients(5), 1,
            sws_getCoefficients(EncoderMatrix == 1 ? 1 : 5), 0, 0, 1 << 16, 1 << 16);
        fixed (byte* src = compositor.Canvas, dst = nv12)
        {
            var srcData = stackalloc byte*[4]; var srcStride = stackalloc int[4];
            *srcData = src; *srcStride = compositor.Stride;
            var dstData = stackalloc byte*[4]; var dstStride = stackalloc int[4];
            // The destination starts at (dx, dy) so the scaled canvas lands centred in the fit
            // returned by EncoderFit.
            dstData[0] = dst + (long)dy * outWidth + dx; dstStride[0] = outWidth;                        // Y
            // The UV plane starts after outWidth×outHeight bytes of luma. It is offset by dy/2
            // rows because it has half the height, and by dx bytes because each UV pair covers two
            // columns.
            dstData[1] = dst + (long)outWidth * outHeight + (long)(dy / 2) * outWidth + dx; dstStride[1] = outWidth;  // UV
            sws_scale(_nv12Sws, srcData, srcStride, 0, height, dstData, dstStride);
        }
    }

    private void CountFrame(long index)
    {
        var now = Stopwatch.GetTimestamp();
        var start = Interlocked.Read(ref _windowStart);
        // The first frame only opens the window. A value is measured once at least one second has
        // passed.
        if (start == 0) { Interlocked.Exchange(ref _windowStartIndex, index); Interlocked.Exchange(ref _windowStart, now); return; }
        var delta = (double)(now - start) / Stopwatch.Frequency;
        if (delta < 1) return;
        Volatile.Write(ref _measuredFps, (index - Interlocked.Read(ref _windowStartIndex)) / delta);
        Interlocked.Exchange(ref _windowStartIndex, index);
        Interlocked.Exchange(ref _windowStart, now);
    }

    /// <summary>Huella de una capa para saber si el lienzo tiene que recomponerse.</summary>
    public static long LayerSig(long sig, LayerInput l)
    {
        var def = l.Definition;
        var chroma = def.ChromaKey
            ? 5L + (long)((def.ChromaSimilarity * 13d + def.ChromaSmoothness * 17d) * 1000d) + def.ChromaColor.GetHashCode() % 1000 + (def.ChromaSpill ? 2 : 0)
            : 0L;
        // Multiplying by a large prime before adding makes the result depend on layer order, not
        // just on which layers are present.
        return sig * 1000003L + FrameSig(l.Frame)
            + (long)(def.X * 7d + def.Y * 13d + def.Width * 17d + def.Height * 19d + def.Opacity * 1000d)
            + (def.Visible != false ? 1 : 0) + (l.AutoFit ? 3 : 0) + chroma
            + (long)(l.Gain * 1000d) * 7L
            + (long)((def.CropLeft * 3d + def.CropTop * 5d + def.CropRight * 7d + def.CropBottom * 11d) * 10000d)
            + (int)l.Blend * 7919L;
    }

    /// <summary>
    /// A missing frame slot gives -1, which is different from any frame with Id and Version 0.
    /// </summary>
    private static long FrameSig(FrameSlot? frame) => frame != null ? frame.Id * 1000000007L + frame.Version : -1L;

    public void Dispose()
    {
        _running = false;
        // Waits at most half a second for the loop, then frees the host and the swscale context.
        try { _thread?.Join(500); } catch { }
        _host.Dispose();
        unsafe { if (_nv12Sws != null) sws_freeContext(_nv12Sws); _nv12Sws = null; }
        _nv12?.Release(); _nv12 = null;
    }

    private sealed class Release : IDisposable
    {
        private Action? _release;
        public Release(Action release) => _release = release;
        /// <summary>
        /// Exchange guarantees that the release action runs only once, even if Dispose is called
        /// several times or from several threads.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
    }
}
