/*
 * Decodes a file's audio on a background thread and buffers it for the mixer. The thread opens the
 * file with FFmpeg, converts each decoded frame to interleaved stereo float, and appends it to a
 * one-second ring buffer; Read drains that ring for the mixer. All ring state, the position clock
 * and pending seeks are shared under _gate. Each Seek bumps a generation number, so frames decoded
 * before it are thrown away. When no reader has called Read for a quarter second, or the file has
 * no audio, AdvanceIdle moves the clock by wall time instead. Start launches the thread and
 * Dispose stops it.
 */
using System.Diagnostics;
using System.IO;
using FFmpeg.AutoGen;

namespace RalvaNo.Media.Audio;

/// <summary>
/// O áudio de um arquivo, decodificado pelo FFmpeg e convertido (swresample) para estéreo float a
/// <see cref="AudioMixer.SampleRate"/>, com até 1 s decodificado à frente. <see cref="PositionSeconds"/>
/// é o relógio do clipe: anda com o que o mixer lê e, sem leitor (ou sem áudio no arquivo), com o
/// relógio de parede, descartando o áudio que passou. O vídeo do clipe segue esse relógio.
/// </summary>
public sealed unsafe class ClipAudioDecoder : IClipAudio, IDisposable
{
    private const int Rate = AudioMixer.SampleRate;
    /// <summary>
    /// The ring holds Rate frames, so one second of audio; _ring has two floats per frame, left
    /// then right.
    /// </summary>
    private const int RingFrames = Rate;
    private static readonly long ReaderTimeout = Stopwatch.Frequency / 4;

    private readonly string _path;
    private readonly object _gate = new();
    private readonly float[] _ring = new float[RingFrames * 2];
    private readonly Stopwatch _wall = Stopwatch.StartNew();
    private readonly AutoResetEvent _wake = new(false);
    /// <summary>
    /// _ringRead is the oldest queued frame and _ringCount is how many follow it; the write
    /// position is derived from the two.
    /// </summary>
    private int _ringRead, _ringCount;
    // Frames left in the ring before the clip starts over (-1: no loop point queued).
    private int _loopAt = -1;
    private double _position;
    /// <summary>
    /// Starting far in the past makes the reader count as absent until the first Read; halving
    /// long.MinValue keeps now - _lastRead from overflowing.
    /// </summary>
    private long _lastRead = long.MinValue / 2, _idleMark;
    /// <summary>
    /// Keeps the fractional frame left between idle advances: if dt * Rate is 470.6, 470 frames are
    /// dropped and 0.6 carries over.
    /// </summary>
    private double _idleCarry;
    /// <summary>
    /// -1 means no seek is pending; Run takes the value and resets it.
    /// </summary>
    private double _seekTo = -1;
    private int _generation;
    /// <summary>
    /// _endedRaised makes Ended fire once per end; Seek clears both flags.
    /// </summary>
    private bool _eof, _endedRaised;
    private Thread? _thread;
    private volatile bool _running, _paused, _loop;

    public ClipAudioDecoder(string path, bool loop)
    {
        _path = path;
        _loop = loop;
    }

    public float Gain { get; set; } = 1f;
    public float Peak { get; private set; }
    /// <summary>Fim do clipe sem loop; chega fora do thread da UI.</summary>
    public event Action? Ended;
    public double PositionSeconds { get { lock (_gate) return _position; } }
    public double DurationSeconds { get; private set; }
    public string? Error { get; private set; }
    /// <summary>O arquivo tem uma faixa de áudio que abriu.</summary>
    public bool HasAudio { get; private set; }

    public bool Loop
    {
        get => _loop;
        // Waking the thread lets a decoder that has reached the end start the next pass without
        // waiting out its 10 ms sleep.
        set { _loop = value; _wake.Set(); }
    }

    public void Start()
    {
        if (_running) return;
        _running = true;
        // Resets the idle mark so the first AdvanceIdle does not count the time since
        // construction.
        lock (_gate) _idleMark = _wall.ElapsedTicks;
        _thread = new Thread(Run) { IsBackground = true, Name = "Clip audio " + Path.GetFileName(_path) };
        _thread.Start();
    }

    public void Pause() => _paused = true;

    public void Resume()
    {
        _paused = false;
        _wake.Set();
    }

    public void Seek(double seconds)
    {
        lock (_gate)
        {
            _seekTo = Math.Max(0, seconds);
            _position = _seekTo;
            _ringCount = 0;
            _loopAt = -1;
            _eof = _endedRaised = false;
            // Any Append still holding the old generation drops its frames.
            _generation++;
        }
        _wake.Set();
    }

    public int Read(float[] dst, int frames)
    {
        var n = 0;
        lock (_gate)
        {
            // Stamped even while paused, so the wall clock does not take over while a reader is
            // present.
            _lastRead = _wall.ElapsedTicks;
            if (_running && !_paused) n = Consume(dst, frames);
        }
        var peak = 0f;
        for (var i = 0; i < n * 2; i++) peak = Math.Max(peak, Math.Abs(dst[i]));
        // The caller's buffer must hold frames * 2 floats; whatever the ring could not supply is
        // silence.
        Array.Clear(dst, n * 2, (frames - n) * 2);
        // Measured on the samples as decoded: Gain is not applied here.
        Peak = peak;
        return n;
    }

    /// <summary>Takes frames from the ring (into dst, or dropped) and moves the clock; under the gate.</summary>
    private int Consume(float[]? dst, int frames)
    {
        var n = Math.Min(frames, _ringCount);
        for (var i = 0; i < n; i++)
        {
            if (dst != null)
            {
                dst[2 * i] = _ring[2 * _ringRead];
                dst[2 * i + 1] = _ring[2 * _ringRead + 1];
            }
            _ringRead = (_ringRead + 1) % RingFrames;
        }
        _ringCount -= n;
        // The clip restarts partway through this read: with _loopAt 100 and n 256, the clock
        // becomes 156 / Rate seconds.
        if (_loopAt >= 0 && n >= _loopAt)
        {
            _position = (n - _loopAt) / (double)Rate;
            _loopAt = -1;
        }
        else
        {
            if (_loopAt >= 0) _loopAt -= n;
            _position += n / (double)Rate;
        }
        return n;
    }

    /// <summary>Without a reader (or without audio) the clock follows the wall clock; under the gate.</summary>
    private void AdvanceIdle()
    {
        var now = _wall.ElapsedTicks;
        var dt = (now - _idleMark) / (double)Stopwatch.Frequency;
        _idleMark = now;
        // The clock stands still while stopped, paused or with a seek pending.
        if (!_running || _paused || _seekTo >= 0) return;
        if (HasAudio)
        {
            // A reader seen within the last quarter second drives the clock through Read.
            if (now - _lastRead < ReaderTimeout) return;
            _idleCarry += dt * Rate;
            var frames = (int)_idleCarry;
            _idleCarry -= frames;
            // Frames are dropped, not delivered; if fewer are queued, the clock moves only by what
            // was there.
            Consume(null, frames);
        }
        else if (!_eof)
        {
            // Without an audio track the clock runs on wall time; with a duration of 10 s and a
            // position of 10.3 s, looping gives 0.3 s.
            _position += dt;
            if (DurationSeconds > 0 && _position >= DurationSeconds)
            {
                if (_loop) _position %= DurationSeconds;
                else { _position = DurationSeconds; _eof = true; }
            }
        }
    }

    private void Run()
    {
        AVFormatContext* fmt = null;
        AVCodecContext* ctx = null;
        SwrContext* swr = null;
        var packet = ffmpeg.av_packet_alloc();
        var frame = ffmpeg.av_frame_alloc();
        var stream = -1;
        double timeBase = 0;
        // Positions count from the file's start time, as the video decoder's do.
        long origin = 0;
        try
        {
            if (ffmpeg.avformat_open_input(&fmt, _path, null, null) < 0) throw new InvalidOperationException("Não foi possível abrir o áudio de " + Path.GetFileName(_path) + ".");
            ffmpeg.avformat_find_stream_info(fmt, null);
            // FFmpeg gives the duration in AV_TIME_BASE units; 0 means unknown, which disables the
            // end check in AdvanceIdle.
            DurationSeconds = fmt->duration > 0 ? fmt->duration / (double)ffmpeg.AV_TIME_BASE : 0;
            if (fmt->start_time != ffmpeg.AV_NOPTS_VALUE) origin = fmt->start_time;
            AVCodec* codec = null;
            stream = ffmpeg.av_find_best_stream(fmt, AVMediaType.AVMEDIA_TYPE_AUDIO, -1, -1, &codec, 0);
            // A file without an audio track is not an error: ctx stays null and HasAudio stays
            // false.
            if (stream >= 0 && codec != null)
            {
                ctx = ffmpeg.avcodec_alloc_context3(codec);
                ffmpeg.avcodec_parameters_to_context(ctx, fmt->streams[stream]->codecpar);
                if (ffmpeg.avcodec_open2(ctx, codec, null) < 0) throw new InvalidOperationException("O decodificador de áudio não abriu.");
                var input = ctx->ch_layout;
                // An unspecified channel order is replaced by the default layout for its channel
                // count, so the resampler can map it to stereo.
                if (input.order == AVChannelOrder.AV_CHANNEL_ORDER_UNSPEC) ffmpeg.av_channel_layout_default(&input, ctx->ch_layout.nb_channels);
                AVChannelLayout stereo;
                ffmpeg.av_channel_layout_default(&stereo, 2);
                if (ffmpeg.swr_alloc_set_opts2(&swr, &stereo, AVSampleFormat.AV_SAMPLE_FMT_FLT, Rate,
                        &input, ctx->sample_fmt, ctx->sample_rate, 0, null) < 0 || ffmpeg.swr_init(swr) < 0)
                    throw new InvalidOperationException("A conversão do áudio não abriu.");
                timeBase = ffmpeg.av_q2d(fmt->streams[stream]->time_base);
                HasAudio = true;
            }
        }
        catch (Exception ex)
        {
            Error = ex.Message;
            if (ctx != null) ffmpeg.avcodec_free_context(&ctx);
            // With no decoder the loop below only ticks the idle clock; an allocated resampler is
            // freed in finally.
            stream = -1;
        }

        var converted = new float[8192 * 2];
        // After a seek, decoded audio before this time (in seconds) is trimmed.
        var skipUntil = -1.0;
        var decodeEof = false;
        var generation = 0;
        try
        {
            while (_running)
            {
                double seek;
                bool ended, full, waitLoop;
                lock (_gate)
                {
                    AdvanceIdle();
                    seek = _seekTo;
                    _seekTo = -1;
                    if (seek >= 0) generation = _generation;
                    ended = _eof && _ringCount == 0 && !_endedRaised;
                    if (ended) _endedRaised = true;
                    // Full means fewer than 16384 frames of room remain.
                    full = _ringCount > RingFrames - 16384;
                    waitLoop = _loopAt >= 0;
                }
                // Raised outside the lock, on the decoder thread.
                if (ended) Ended?.Invoke();
                if (ctx == null) { _wake.WaitOne(10); continue; }
                if (seek >= 0)
                {
                    // The target is offset by the file's start time, in AV_TIME_BASE units; the
                    // demuxer may land before it, and skipUntil trims the excess.
                    var ts = origin + (long)(seek * ffmpeg.AV_TIME_BASE);
                    ffmpeg.avformat_seek_file(fmt, -1, long.MinValue, ts, ts, 0);
                    ffmpeg.avcodec_flush_buffers(ctx);
                    ffmpeg.swr_init(swr);
                    skipUntil = seek;
                    decodeEof = false;
                }
                // Only one loop point is tracked, so the next pass waits until the reader has
                // reached the pending one.
                if (_paused || full || (decodeEof && (!_loop || waitLoop))) { _wake.WaitOne(10); continue; }
                if (decodeEof)
                {
                    // Loop: the reader's clock starts over once it reaches what is queued now.
                    lock (_gate) { _loopAt = _ringCount; _eof = false; }
                    ffmpeg.avformat_seek_file(fmt, -1, long.MinValue, origin, origin, 0);
                    ffmpeg.avcodec_flush_buffers(ctx);
                    decodeEof = false;
                    continue;
                }

                var read = ffmpeg.av_read_frame(fmt, packet);
                if (read < 0)
                {
                    // End of file: drain the decoder, then mark the end.
                    ffmpeg.avcodec_send_packet(ctx, null);
                    decodeEof = true;
                }
                else if (packet->stream_index != stream) { ffmpeg.av_packet_unref(packet); continue; }
                else
                {
                    ffmpeg.avcodec_send_packet(ctx, packet);
                    ffmpeg.av_packet_unref(packet);
                }

                while (ffmpeg.avcodec_receive_frame(ctx, frame) >= 0)
                {
                    // An upper bound that includes samples still held inside the resampler.
                    var max = ffmpeg.swr_get_out_samples(swr, frame->nb_samples);
                    if (converted.Length < max * 2) converted = new float[max * 2];
                    int count;
                    fixed (float* o = converted)
                    {
                        var outPtr = (byte*)o;
                        count = ffmpeg.swr_convert(swr, &outPtr, max, frame->extended_data, frame->nb_samples);
                    }
                    var start = 0;
                    if (skipUntil >= 0 && count > 0)
                    {
                        var ts = frame->best_effort_timestamp;
                        // Frame time in seconds from the file's start; a frame without a timestamp
                        // is taken as exactly at the target, so nothing is trimmed.
                        var t = ts == ffmpeg.AV_NOPTS_VALUE ? skipUntil : ts * timeBase - origin / (double)ffmpeg.AV_TIME_BASE;
                        // With skipUntil 5.0 s and a frame at 4.98 s, the first 0.02 * Rate frames
                        // are skipped; a frame wholly before the target is skipped entirely and
                        // the trim goes on.
                        start = Math.Clamp((int)((skipUntil - t) * Rate), 0, count);
                        if (start < count) skipUntil = -1;
                    }
                    ffmpeg.av_frame_unref(frame);
                    if (count > start) Append(converted, start, count - start, generation);
                }
                // The end is marked only if no seek came in meanwhile; with looping on, the next
                // iteration starts the next pass instead.
                if (decodeEof && !_loop) lock (_gate) if (generation == _generation) _eof = true;
            }
        }
        finally
        {
            ffmpeg.av_frame_free(&frame);
            ffmpeg.av_packet_free(&packet);
            if (swr != null) ffmpeg.swr_free(&swr);
            if (ctx != null) ffmpeg.avcodec_free_context(&ctx);
            if (fmt != null) ffmpeg.avformat_close_input(&fmt);
        }
    }

    /// <summary>Queues decoded frames, waiting for room; a seek in between drops them.</summary>
    private void Append(float[] src, int start, int frames, int generation)
    {
        // Blocks until every frame is queued, a seek makes them stale, or the decoder stops.
        while (frames > 0 && _running)
        {
            lock (_gate)
            {
                if (generation != _generation) return;
                var n = Math.Min(frames, RingFrames - _ringCount);
                for (var i = 0; i < n; i++)
                {
                    // Writes go just past the queued frames, wrapping at the ring's end.
                    var w = (_ringRead + _ringCount + i) % RingFrames;
                    _ring[2 * w] = src[2 * (start + i)];
                    _ring[2 * w + 1] = src[2 * (start + i) + 1];
                }
                _ringCount += n;
                start += n;
                frames -= n;
                // The decoder thread waits here rather than in Run, so the idle clock must keep
                // draining the ring; without a reader the ring would never make room.
                if (frames > 0) AdvanceIdle();
            }
            // Seek, Resume, Loop and Dispose set _wake and cut this wait short.
            if (frames > 0) _wake.WaitOne(5);
        }
    }

    public void Dispose()
    {
        _running = false;
        _wake.Set();
        // The thread frees the FFmpeg objects in its finally block; Join waits up to one second
        // for that.
        _thread?.Join(1000);
    }
}
