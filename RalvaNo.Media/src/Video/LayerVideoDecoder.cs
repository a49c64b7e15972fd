using System.Diagnostics;
using System.IO;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Flyleaf.FFmpeg;
using RalvaNo.Core.Models;
using RalvaNo.Media.Gpu;

namespace RalvaNo.Media.Video;

/// <summary>
/// Abstração de uma fonte de frames, controlável por play/pause/seek.
/// </summary>
public interface IFrameSource
{
    void Start();
    void Pause();
    void Resume();
    void Seek(double seconds);
    void Dispose();
    double DurationSeconds { get; }
    double PositionSeconds { get; }
    int SourceWidth { get; }
    int SourceHeight { get; }
}

/// <summary>
/// Decoder de vídeo que publica os frames no <see cref="Frame"/> e, opcionalmente,
/// num <see cref="Bitmap"/>.
/// </summary>
public sealed partial class LayerVideoDecoder : IFrameSource, IDisposable
{
    private readonly Dispatcher _dispatcher;
    private readonly SourceUrl _source;
    private readonly int _maxWidth;

    private Thread _thread;
    private volatile bool _running;
    private volatile bool _paused;
    private volatile bool _loop;
    private byte[] _buffer;
    private int _bufW, _bufH, _bufStride;
    private bool _pending;
    private double _clockOffset;
    private GpuFrame _hapFrame;
    private GpuFrame _decodedFrame;

    /// <summary>Device usado pela decodificação por hardware, ou null.</summary>
    private RalvaNo.Media.Gpu.GpuDevice _hwGpu;
    private double _seekTo = -1;
    private double _scrubTarget = -1;
    private volatile bool _needFrame = true;
    private readonly AutoResetEvent _wake = new(false);
    private double _skipBefore = -1;
    private readonly object _bufferLock = new();
    private readonly Stopwatch _clock = new();

    public FrameSlot Frame { get; } = new();

    private volatile bool _publishBitmap = true;

    /// <summary>
    /// Indica se a fonte tem stream de vídeo.
    /// </summary>
    public bool HasVideoStream { get; private set; } = true;

    public LayerVideoDecoder(string source, Dispatcher dispatcher, bool loop = false, int maxWidth = 0)
    {
        _source = SourceUrl.Parse(source);
        _dispatcher = dispatcher;
        _loop = loop;
        // With no limit given, the width limit is at least 1920 or the canvas width if that is
        // larger.
        _maxWidth = maxWidth > 0 ? maxWidth : Math.Max(1920, (int)CompositeCanvas.Width);
    }

    /// <summary>
    /// Liga/desliga a publicação do <see cref="Bitmap"/>.
    /// </summary>
    public bool PublishBitmap
    {
        get => _publishBitmap;
        set => _publishBitmap = value;
    }

    /// <summary>
    /// Saída WriteableBitmap Pbgra32; recriada quando o tamanho do frame muda.
    /// </summary>
    public WriteableBitmap Bitmap { get; private set; }
    public event Action<WriteableBitmap> BitmapChanged;
    public event Action Ended;
    public event Action<string> Error;

    /// <summary>
    /// Relógio externo para o pacing. Quando null, usa o relógio interno do decoder.
    /// </summary>
    public Func<double> ExternalClock { get; set; }

    /// <summary>
    /// Indica se a fonte é ao vivo (sem duração nem seek).
    /// </summary>
    public bool IsLive => _source.IsLive;
    public double DurationSeconds { get; private set; }
    public double PositionSeconds { get; private set; }
    /// <summary>Largura x altura originais da fonte.</summary>
    public int SourceWidth { get; private set; }
    public int SourceHeight { get; private set; }
    /// <summary>Frame rate do stream.</summary>
    public double StreamFps { get; private set; }

    /// <summary>Se a reprodução recomeça do início ao chegar ao fim.</summary>
    public bool Loop
    {
        get => _loop;
        // Wakes the decode thread so a paused or ended loop sees the new setting at once.
        set { _loop = value; _wake.Set(); }
    }

    /// <summary>
    /// Inicia o thread de decode.
    /// </summary>
    public void Start()
    {
        if (_running) return;
        _running = true;
        // The internal clock starts at zero plus _clockOffset when decoding begins.
        _clock.Restart();
        _thread = new Thread(Run) { IsBackground = true, Name = "Layer " + _source.Url, Priority = ThreadPriority.AboveNormal };
        _thread.Start();
    }
    public void Pause()
    {
        if (_paused) return;
        _paused = true;
        // Stopping the Stopwatch freezes the internal clock, so playback resumes where it stopped.
        _clock.Stop();
    }
    public void Resume()
    {
        if (!_paused) return;
        _paused = false;
        _clock.Start();
        _wake.Set();
    }

    /// <summary>
    /// Pede ao thread de decode que posicione a reprodução no instante dado.
    /// </summary>
    public void Seek(double seconds)
    {
        // A negative value means no seek; times are clamped to zero so a request is never lost as
        // "none".
        Interlocked.Exchange(ref _seekTo, Math.Max(0, seconds));
        _wake.Set();
    }

    /// <summary>
    /// Acerta o relógio interno do decoder para o instante dado.
    /// </summary>
    public void SyncOwnClock(double seconds)
    {
        _clockOffset = seconds;
        _clock.Restart();
        // The clock stays frozen if this is called while paused.
        if (_paused) _clock.Stop();
    }
    /// <summary>
    /// An external clock, when set, replaces the internal one and ignores the offset and pause
    /// state.
    /// </summary>
    private double Clock => ExternalClock?.Invoke() ?? _clock.Elapsed.TotalSeconds + _clockOffset;

    private unsafe struct StreamInfo
    {
        public AVCodec* codec;
        public AVStream* stream;
        public bool isHap;
        public bool cardRefused;
    }

    private unsafe AVCodecContext* OpenCodec(ref StreamInfo info)
    {
        var ctx = Raw.avcodec_alloc_context3(info.codec);
        Raw.avcodec_parameters_to_context(ctx, info.stream->codecpar);
        // Half the cores, between 1 and 8: 16 cores gives 8 threads, 1 core gives 1.
        ctx->thread_count = Math.Clamp(Environment.ProcessorCount / 2, 1, 8);
        // Ao vivo: threads por slice, sem a latência dos threads por frame.
        if (IsLive) ctx->thread_type = ThreadTypeFlags.Slice;
        // Reset on each open so a stale device is not kept when hardware decoding is not attached
        // this time.
        _hwGpu = null;
        // D3D11VA só quando ninguém precisa do bitmap de CPU.
        if (!info.isHap && !PublishBitmap && !info.cardRefused)
        {
            var gpu = RalvaNo.Media.Gpu.GpuDevice.Current;
            if (gpu is { HasVideo: true }
                && D3D11Va.Decodes(info.stream->codecpar) && D3D11Va.Supports(info.codec)
                && D3D11Va.Attach(ctx, gpu))
                _hwGpu = gpu;
        }
        if (Raw.avcodec_open2(ctx, info.codec, null) < 0)
        {
            // Frees the context on failure so the throw leaves nothing allocated.
            Raw.avcodec_free_context(&ctx);
            throw new InvalidOperationException("Codec não suportado.");
        }
        return ctx;
    }

    /// <summary>Premultiplica o alfa de cada pixel BGRA: R/G/B → valor*alfa/255.</summary>
    /// <remarks>Com SIMD, 4 pixels por vez; pixels opacos ficam como estão.</remarks>
    /// <param name="bgra">Buffer BGRA.</param>
    /// <param name="width">Largura em pixels.</param>
    /// <param name="height">Altura em pixels.</param>
    /// <param name="stride">Bytes por linha.</param>
    internal static unsafe void Premultiply(byte* bgra, int width, int height, int stride)
    {
        var hasWt = Vector128.IsHardwareAccelerated;
        // Per-pixel mask of the alpha byte (byte 3 of each BGRA pixel).
        var mask = Vector128.AsByte(Vector128.Create(0xFF00_0000u));
        // Copies each pixel's alpha into all four of its channels.
        var shuffle = Vector128.Create((byte)3, 3, 3, 3, 7, 7, 7, 7, 11, 11, 11, 11, 15, 15, 15, 15);
        // Adding 128 before the divide rounds to nearest instead of truncating.
        var half = Vector128.Create((ushort)128);

        for (var y = 0; y < height; y++)
        {
            var px = bgra + y * (long)stride;
            var x = 0;

            if (hasWt)
            {
                while (x + 4 <= width)
                {
                    var p = Vector128.Load(px);
                    // 4 pixels opacos: nada a fazer.
                    if (!Vector128.EqualsAll(p & mask, mask))
                    {
                        var (lo, hi) = Vector128.Widen(p);
                        // Alpha is multiplied by itself too; ConditionalSelect later puts the
                        // original alpha back.
                        var (a, a1) = Vector128.Widen(Vector128.Shuffle(p, shuffle));

                        lo = lo * a + half;
                        hi = hi * a1 + half;
                        // (v + (v >> 8)) >> 8 ≈ v / 255
                        lo = Vector128.ShiftRightLogical(lo + Vector128.ShiftRightLogical(lo, 8), 8);
                        hi = Vector128.ShiftRightLogical(hi + Vector128.ShiftRightLogical(hi, 8), 8);

                        Vector128.Store(Vector128.ConditionalSelect(mask, p, Vector128.Narrow(lo, hi)), px);
                    }
                    x += 4;
                    px += 16;
                }
            }

            // Handles the last 0 to 3 pixels, or every pixel when SIMD is not available.
            for (; x < width; x++, px += 4)
            {
                var a = px[3];
                if (a == 255) continue;
                // +127 before /255 rounds to nearest, matching the SIMD path.
                px[0] = (byte)((px[0] * a + 127) / 255);
                px[1] = (byte)((px[1] * a + 127) / 255);
                px[2] = (byte)((px[2] * a + 127) / 255);
            }
        }
    }

    // ---------------------------------------------------------------------
    // Pacing
    // ---------------------------------------------------------------------

    /// <summary>
    /// true quando o frame está um pouco adiantado em relação ao relógio, na
    /// reprodução normal de um arquivo (sem seek ou scrub pendente).
    /// </summary>
    private bool IsEarly(double pts) =>
        !IsLive && !_paused && !double.IsNaN(pts)
        && _skipBefore < 0 && Volatile.Read(ref _scrubTarget) < 0 && Volatile.Read(ref _seekTo) < 0
        && (pts - Clock) is var ahead && ahead > 0.004 && ahead < 1.0;

    /// <summary>
    /// Espera até o instante de apresentar o frame com o pts dado.
    /// </summary>
    /// <returns>false quando o frame deve ser descartado.</returns>
    private bool Pace(double pts)
    {
        var scrub = Volatile.Read(ref _scrubTarget);
        if (scrub >= 0 && !IsLive)
        {
            // Scrub: descarta frames antes do alvo e apresenta o primeiro que chega nele.
            if (!double.IsNaN(pts) && pts < scrub - 0.02) return false;
            _skipBefore = -1;
            Volatile.Write(ref _scrubTarget, -1);
            if (!double.IsNaN(pts)) PositionSeconds = pts;
        }
        else if (!IsLive && !double.IsNaN(pts))
        {
            // Depois de um seek, descarta os frames anteriores ao alvo.
            if (_skipBefore >= 0)
            {
                if (pts < _skipBefore - 0.02) return false;
                _skipBefore = -1;
            }
            PositionSeconds = pts;
            while (_running)
            {
                if (_paused)
                {
                    // While paused, one frame is still let through when a new image is needed,
                    // such as after a seek.
                    if (_needFrame) break;
                    // A pending seek makes the paused frame stale, so it is dropped.
                    if (Volatile.Read(ref _seekTo) >= 0) return false;
                    _wake.WaitOne(50);
                    continue;
                }
                var now = Clock;
                // Relógio externo em loop: traz o instante para dentro da duração.
                if (ExternalClock != null && _loop && DurationSeconds > 0 && now >= DurationSeconds + 0.5)
                    now %= DurationSeconds;
                var ahead = pts - now;
                // A drift over 1.5 s from the external clock is treated as a jump, not a delay.
                if (ExternalClock != null && Math.Abs(ahead) > 1.5)
                {
                    // Perto do fim com o relógio já no início: espera a volta do loop; senão, seek.
                    if (ahead < 0 && DurationSeconds > 0 && now >= DurationSeconds - 1 && pts < 1.0)
                        Thread.Sleep(10);
                    else
                    {
                        // Seeks the decoder to the clock position and drops this frame.
                        Interlocked.Exchange(ref _seekTo, Math.Max(0, now));
                        return false;
                    }
                }
                else if (ahead > 0.004) Thread.Sleep((int)Math.Min(50, ahead * 1000));
                else if (ahead < -0.25) return false;
                else break;
            }
            if (!_running) return false;
        }
        return true;
    }

    // ---------------------------------------------------------------------
    // Decode
    // ---------------------------------------------------------------------

    /// <summary>
    /// Decodifica um pacote HAP e envia as texturas direto para a GPU.
    /// </summary>
    /// <returns>false quando o pacote não pôde ser apresentado pela GPU.</returns>
    private unsafe bool PresentHap(
        AVPacket* packet, AVStream* stream, double timeBase, GpuDevice gpu, HapFrameDecoder hap)
    {
        int w = stream->codecpar->width, h = stream->codecpar->height;
        // Rejects empty packets and sizes over 16384 before any texture size is computed.
        if (w <= 0 || h <= 0 || w > 16384 || h > 16384 || packet->data == null || packet->size <= 0) return false;
        if (!hap.Decode(new ReadOnlySpan<byte>(packet->data, packet->size)) || GpuFrame.HapKind(hap.Formats) is not { } kind)
            return false;
        // Each texture must hold at least the bytes its format needs at this size, or the upload
        // would read past it.
        for (var i = 0; i < hap.Formats.Count; i++)
            if (hap.Texture(i).Length < HapFormats.TextureBytes(hap.Formats[i], w, h)) return false;

        var pts = packet->pts != Raw.AV_NOPTS_VALUE ? packet->pts : packet->dts;
        // Time is counted from the stream start time when it is known; with no pts or dts it is
        // NaN and pacing is skipped.
        var seconds = pts == Raw.AV_NOPTS_VALUE ? double.NaN : (pts - (stream->start_time != Raw.AV_NOPTS_VALUE ? stream->start_time : 0)) * timeBase;
        // A dropped frame still returns true: the packet was handled and no fallback is wanted.
        if (!Pace(seconds)) return true;

        GpuFrame old = null;
        try
        {
            // Texture creation and upload hold the device lock, shared with other users of the
            // same device.
            lock (gpu.Sync)
            {
                if (_hapFrame == null || !_hapFrame.Fits(gpu, kind, w, h))
                {
                    // The old frame is disposed only after the new one is published, so readers
                    // never hold a disposed texture.
                    old = _hapFrame;
                    _hapFrame = GpuFrame.ForHap(gpu, hap.Formats, w, h);
                    // When creation fails, _hapFrame is left null and the old frame is not
                    // disposed.
                    if (_hapFrame == null) return false;
                }
                for (var i = 0; i < hap.Formats.Count; i++)
                    _hapFrame.Upload(i, hap.Texture(i), hap.Formats[i]);
            }
        }
        catch (Exception ex)
        {
            gpu.Fail(ex);
            return false;
        }

        // The same GpuFrame object is reused and refilled for later packets of the same size and
        // kind.
        Frame.WriteGpu(_hapFrame);
        old?.Dispose();
        SourceWidth = w; SourceHeight = h;
        _needFrame = false;
        return true;
    }

    /// <summary>
    /// Copia o frame corrente para o <see cref="Bitmap"/>, recriando-o se o tamanho mudou.
    /// </summary>
    private void Present()
    {
        lock (_bufferLock)
        {
            _pending = false;
            // Also runs on the dispatcher after stop; _running stops it from writing into a bitmap
            // being torn down.
            if (!_running || !Frame.CopyTo(ref _buffer, out _bufW, out _bufH, out _bufStride) || _buffer == null)
                return;
            if (Bitmap == null || Bitmap.PixelWidth != _bufW || Bitmap.PixelHeight != _bufH)
            {
                // 96 DPI makes one bitmap pixel equal one device-independent unit.
                Bitmap = new WriteableBitmap(_bufW, _bufH, 96, 96, PixelFormats.Pbgra32, null);
                // Subscribers must rebind because the old bitmap is replaced, not resized.
                BitmapChanged?.Invoke(Bitmap);
            }
            Bitmap.WritePixels(new Int32Rect(0, 0, _bufW, _bufH), _buffer, _bufStride, 0);
        }
    }
    public void Dispose()
    {
        _running = false;
        _wake.Set();
        // Waits at most one second; a decode thread stuck longer is left to end on its own.
        _thread?.Join(1000);
        Bitmap = null;
    }

    /// <summary>
    /// Formato de entrada da fonte.
    /// </summary>
    private static string InputFormatOf(SourceUrl s) => s.InputFormat;
}
