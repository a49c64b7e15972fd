/*
 * Connects to one NDI source by name on a background thread and turns what it captures into state
 * that other threads read. Video goes into the frame slot, premultiplied first when it carries
 * alpha, and audio goes into the live feed. A status string reports a failed open, a dropped
 * connection or a silent source. The capture thread only queues work on the dispatcher, so bitmap
 * copies and status events run on the dispatcher's thread. A pending flag keeps at most one bitmap
 * refresh queued, and Dispose stops the loop, whose finally block destroys the receiver.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using NewTek;
using NewTek.NDI;
using RalvaNo.Media.Audio;
using RalvaNo.Media.Video;

namespace RalvaNo.Media.Ndi;

/// <summary>
/// Recebe uma fonte NDI: o vídeo (BGRX/BGRA) vai para <see cref="Frame"/> e, com
/// <see cref="PublishBitmap"/>, para um bitmap da UI; o áudio, com <see cref="ReceiveAudio"/>,
/// para <see cref="Audio"/>. As opções valem a partir do <see cref="Start"/>.
/// </summary>
public sealed class NdiReceiver : IDisposable
{
    /// <summary>
    /// How long after the last video frame a capture timeout reports no signal; it is checked only
    /// once a frame has arrived, so a source that never sends keeps the connecting status.
    /// </summary>
    private static readonly TimeSpan NoSignal = TimeSpan.FromSeconds(3);

    private readonly Dispatcher _dispatcher;
    private readonly LiveAudioFeed _audio = new();
    private readonly object _bufferLock = new();
    private Thread? _thread;
    private volatile bool _running, _disposed;
    private volatile bool _hasAlpha;
    /// <summary>
    /// Set to 1 while a Present call is queued on the dispatcher and 0 otherwise; the capture
    /// thread sets it and Present clears it.
    /// </summary>
    private int _pending;
    private byte[] _buffer = [];
    private WriteableBitmap? _bitmap;
    private long _framesReceived;
    private string? _status;

    public NdiReceiver(string sourceName, Dispatcher dispatcher)
    {
        SourceName = sourceName;
        _dispatcher = dispatcher;
        _status = $"Conectando a “{sourceName}”…";
    }

    public string SourceName { get; }
    public bool PublishBitmap { get; set; }
    public bool ReceiveAudio { get; set; }
    /// <summary>Pede o stream reduzido da fonte (prévia).</summary>
    public bool LowBandwidth { get; set; }
    /// <summary>Solta a conexão depois do primeiro quadro.</summary>
    public bool SingleFrame { get; set; }

    public FrameSlot Frame { get; } = new();
    /// <summary>O áudio da fonte, quando <see cref="ReceiveAudio"/>.</summary>
    public LiveAudioFeed? Audio => ReceiveAudio ? _audio : null;

    public event Action<WriteableBitmap?>? BitmapChanged;
    /// <summary>Mudou <see cref="Status"/>; chega no thread da UI.</summary>
    public event Action<string?>? StatusChanged;

    /// <summary>O que falta para haver imagem (conectando, sem sinal); null recebendo.</summary>
    public string? Status => Volatile.Read(ref _status);

    public long FramesReceived => Interlocked.Read(ref _framesReceived);
    public DateTime LastFrameAt { get; private set; }
    public int Width { get; private set; }
    public int Height { get; private set; }
    public double FrameRate { get; private set; }
    /// <summary>O tamanho em que a fonte chega (o do último quadro).</summary>
    public int SourceWidth => Width;
    public int SourceHeight => Height;

    public void Start()
    {
        if (_running) return;
        _running = true;
        _thread = new Thread(Run) { IsBackground = true, Name = "NDI " + SourceName };
        _thread.Start();
    }

    private void Run()
    {
        var recv = IntPtr.Zero;
        try
        {
            // The UTF-8 copy of the name is freed right after the create call, even if that call
            // throws.
            var name = UTF.StringToUtf8(SourceName);
            try
            {
                var create = new NDIlib.recv_create_v3_t
                {
                    source_to_connect_to = new NDIlib.source_t { p_ndi_name = name },
                    color_format = NDIlib.recv_color_format_e.recv_color_format_BGRX_BGRA,
                    bandwidth = LowBandwidth ? NDIlib.recv_bandwidth_e.recv_bandwidth_lowest : NDIlib.recv_bandwidth_e.recv_bandwidth_highest,
                    allow_video_fields = false,
                };
                recv = NDIlib.recv_create_v3(ref create);
            }
            finally { Marshal.FreeHGlobal(name); }
            if (recv == IntPtr.Zero)
            {
                SetStatus($"O NDI não abriu a fonte “{SourceName}”.");
                return;
            }

            var video = new NDIlib.video_frame_v2_t();
            var audio = new NDIlib.audio_frame_v2_t();
            var metadata = new NDIlib.metadata_frame_t();
            // LowBandwidth is read only at creation above, while SingleFrame, ReceiveAudio and
            // PublishBitmap are read per captured frame, so changing them mid-stream takes effect
            // on the next frame.
            while (_running)
            {
                // Each call waits up to 500 ms, so clearing _running ends the loop within about
                // that time plus the handling of one frame.
                switch (NDIlib.recv_capture_v2(recv, ref video, ref audio, ref metadata, 500))
                {
                    case NDIlib.frame_type_e.frame_type_video:
                        try { OnVideo(in video); }
                        finally { NDIlib.recv_free_video_v2(recv, ref video); }
                        if (SingleFrame) _running = false;
                        break;
                    case NDIlib.frame_type_e.frame_type_audio:
                        if (ReceiveAudio)
                            _audio.Push(audio.p_data, audio.no_channels, audio.no_samples, audio.channel_stride_in_bytes, audio.sample_rate);
                        NDIlib.recv_free_audio_v2(recv, ref audio);
                        break;
                    case NDIlib.frame_type_e.frame_type_metadata:
                        NDIlib.recv_free_metadata(recv, ref metadata);
                        break;
                    case NDIlib.frame_type_e.frame_type_error:
                        SetStatus($"A conexão com “{SourceName}” caiu.");
                        break;
                    case NDIlib.frame_type_e.frame_type_none:
                        // Example: with the last frame at 10:00:00, a timeout at 10:00:02 leaves
                        // the status alone, one at 10:00:03.5 exceeds 3 s and sets no signal, and
                        // the next frame clears it.
                        if (FramesReceived > 0 && DateTime.Now - LastFrameAt > NoSignal)
                            SetStatus($"Sem sinal de “{SourceName}”.");
                        break;
                }
            }
        }
        catch (Exception ex) { SetStatus(ex.Message); }
        finally
        {
            // Only this thread destroys the receiver, after its loop exits; Dispose just clears
            // the flag and waits.
            if (recv != IntPtr.Zero) NDIlib.recv_destroy(recv);
        }
    }

    private unsafe void OnVideo(in NDIlib.video_frame_v2_t video)
    {
        if (video.p_data == IntPtr.Zero || video.xres <= 0 || video.yres <= 0) return;
        // A BGRA FourCC means the frame has alpha; BGRX frames are treated as opaque and shown as
        // Bgr32.
        _hasAlpha = video.FourCC == NDIlib.FourCC_type_e.FourCC_type_BGRA;
        // NDI's alpha is straight; the slot holds premultiplied BGRA (done in the received copy).
        if (_hasAlpha) LayerVideoDecoder.Premultiply((byte*)video.p_data, video.xres, video.yres, video.line_stride_in_bytes);
        Frame.Write(video.p_data, video.xres, video.yres, video.line_stride_in_bytes, _hasAlpha);
        Width = video.xres;
        Height = video.yres;
        // Example: 30000 over 1001 gives about 29.97; a zero denominator leaves the previous rate.
        if (video.frame_rate_D > 0) FrameRate = (double)video.frame_rate_N / video.frame_rate_D;
        LastFrameAt = DateTime.Now;
        Interlocked.Increment(ref _framesReceived);
        if (Status != null) SetStatus(null);
        // One presentation queued at a time; a frame arriving meanwhile is picked up by it.
        if (PublishBitmap && Interlocked.Exchange(ref _pending, 1) == 0)
            _dispatcher.BeginInvoke(Present);
    }

    /// <summary>Copia o quadro corrente para o bitmap, recriando-o se o tamanho mudou.</summary>
    private void Present()
    {
        lock (_bufferLock)
        {
            // Cleared before the copy, so a frame written while this copy runs queues another
            // Present instead of being missed.
            Volatile.Write(ref _pending, 0);
            if (_disposed || !Frame.CopyTo(ref _buffer, out var w, out var h, out var stride)) return;
            // Pbgra32 matches the premultiplied data the slot holds for alpha frames.
            var format = _hasAlpha ? PixelFormats.Pbgra32 : PixelFormats.Bgr32;
            // A new bitmap is announced through BitmapChanged only when size or format changes;
            // otherwise the existing one is overwritten in place.
            if (_bitmap == null || _bitmap.PixelWidth != w || _bitmap.PixelHeight != h || _bitmap.Format != format)
            {
                _bitmap = new WriteableBitmap(w, h, 96, 96, format, null);
                BitmapChanged?.Invoke(_bitmap);
            }
            _bitmap.WritePixels(new Int32Rect(0, 0, w, h), _buffer, stride, 0);
        }
    }

    private void SetStatus(string? status)
    {
        // Exchange returns the old value, and an equal string posts no event, so repeated timeouts
        // without signal raise StatusChanged once.
        if (Interlocked.Exchange(ref _status, status) == status) return;
        _dispatcher.BeginInvoke(() => StatusChanged?.Invoke(status));
    }

    public void Dispose()
    {
        _disposed = true;
        _running = false;
        // Waits up to one second for the loop to see the flag; a Present already queued sees
        // _disposed and returns.
        _thread?.Join(1000);
        _bitmap = null;
    }
}
