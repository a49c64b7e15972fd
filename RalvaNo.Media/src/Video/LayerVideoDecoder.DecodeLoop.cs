using System.Runtime.InteropServices;
using System.Windows.Threading;
using RalvaNo.Core.Models;
using RalvaNo.Media.Gpu;
using AG = FFmpeg.AutoGen;

namespace RalvaNo.Media.Video;

public sealed partial class LayerVideoDecoder
{
    // swscale for what the slot does not keep as is: RGB and alpha become BGRA, other YUV
    // layouts I420, both within the width limit.
    private unsafe AG.SwsContext* _conv;
    private byte[] _convBuffer = [];

    /// <summary>
    /// O thread de decode: abre a fonte, decodifica o stream de vídeo e publica cada frame no
    /// ritmo do relógio, atendendo seek, loop e pausa, até o <see cref="Dispose"/>.
    /// </summary>
    private unsafe void Run()
    {
        AVFormatContext* fmt = null;
        AVCodecContext* ctx = null;
        var packet = ffmpeg.av_packet_alloc();
        var frame = ffmpeg.av_frame_alloc();
        try
        {
            fmt = Open();
            var index = ffmpeg.av_find_best_stream(fmt, AG.AVMediaType.AVMEDIA_TYPE_VIDEO, -1, -1, null, 0);
            if (!IsLive && fmt->duration > 0) DurationSeconds = fmt->duration / (double)ffmpeg.AV_TIME_BASE;
            // Audio only, or only a cover picture: the layer has no picture to show.
            if (index < 0 || (fmt->streams[index]->disposition & ffmpeg.AV_DISPOSITION_ATTACHED_PIC) != 0)
            {
                HasVideoStream = false;
                return;
            }
            var stream = fmt->streams[index];
            for (var i = 0; i < fmt->nb_streams; i++)
                if (i != index) fmt->streams[i]->discard = AG.AVDiscard.AVDISCARD_ALL;
            var info = new StreamInfo
            {
                stream = stream,
                codec = ffmpeg.avcodec_find_decoder(stream->codecpar->codec_id),
                isHap = stream->codecpar->codec_id == AG.AVCodecID.AV_CODEC_ID_HAP,
            };
            if (info.codec == null) throw new InvalidOperationException("Codec não suportado.");
            var timeBase = ffmpeg.av_q2d(stream->time_base);
            var start = stream->start_time != ffmpeg.AV_NOPTS_VALUE ? stream->start_time : 0;
            if (!IsLive && DurationSeconds <= 0 && stream->duration > 0) DurationSeconds = stream->duration * timeBase;
            var rate = ffmpeg.av_guess_frame_rate(fmt, stream, null);
            StreamFps = rate.num > 0 && rate.den > 0 ? ffmpeg.av_q2d(rate) : 0;
            SourceWidth = stream->codecpar->width;
            SourceHeight = stream->codecpar->height;
            var hap = info.isHap ? new HapFrameDecoder() : null;
            var ended = false;
            // The internal clock counts from the first packet, so the time spent opening does not
            // make the first frames late.
            _clock.Restart();
            if (_paused) _clock.Stop();

            while (_running)
            {
                var seek = Interlocked.Exchange(ref _seekTo, -1);
                if (seek >= 0 && !IsLive)
                {
                    SeekTo(fmt, ctx, stream, start + (long)(seek / timeBase));
                    // Paused, the first frame at the target shows at once; playing, the frames
                    // before it are dropped.
                    if (_paused) Volatile.Write(ref _scrubTarget, seek);
                    else _skipBefore = seek;
                    _needFrame = true;
                    if (ExternalClock == null) SyncOwnClock(seek);
                    ended = false;
                }
                if (ended)
                {
                    if (!_loop || IsLive) { _wake.WaitOne(50); continue; }
                    Rewind(fmt, ctx, stream, start);
                    ended = false;
                }
                // Hardware frames give no CPU bitmap, and a lost or replaced device gives nothing:
                // the codec reopens in software from the current position.
                if (ctx != null && _hwGpu != null
                    && (PublishBitmap || _hwGpu.IsFailed || !ReferenceEquals(GpuDevice.Current, _hwGpu)))
                {
                    Reopen(ref ctx, ref info);
                    continue;
                }

                var read = ffmpeg.av_read_frame(fmt, packet);
                if (read == ffmpeg.AVERROR(ffmpeg.EAGAIN)) { Thread.Sleep(1); continue; }
                if (read == ffmpeg.AVERROR_EOF)
                {
                    // The frames still in the decoder come out before the end or the loop.
                    if (ctx != null)
                    {
                        ffmpeg.avcodec_send_packet(ctx, null);
                        Receive(ctx, frame, start, timeBase);
                        ffmpeg.avcodec_flush_buffers(ctx);
                    }
                    if (_loop && !IsLive) Rewind(fmt, ctx, stream, start);
                    else
                    {
                        ended = true;
                        _dispatcher.BeginInvoke(() => Ended?.Invoke());
                    }
                    continue;
                }
                if (read < 0) throw new InvalidOperationException("Falha ao ler a fonte: " + Message(read));

                try
                {
                    if (packet->stream_index != index) continue;
                    if (hap != null && !PublishBitmap && GpuDevice.Current is { IsFailed: false } gpu)
                    {
                        if (PresentHap(packet, stream, timeBase, gpu, hap)) continue;
                        // A layout the GPU path does not take goes to FFmpeg's decoder from now on.
                        hap = null;
                    }
                    if (ctx == null) ctx = OpenDecoder(ref info);
                    var sent = ffmpeg.avcodec_send_packet(ctx, packet);
                    // A broken packet is skipped; on the card it means the card refused the stream.
                    if ((sent < 0 && sent != ffmpeg.AVERROR(ffmpeg.EAGAIN) || !Receive(ctx, frame, start, timeBase))
                        && _hwGpu != null)
                    {
                        info.cardRefused = true;
                        Reopen(ref ctx, ref info);
                    }
                }
                finally { ffmpeg.av_packet_unref(packet); }
            }
        }
        catch (Exception ex)
        {
            if (_running) _dispatcher.BeginInvoke(() => Error?.Invoke(ex.Message));
        }
        finally
        {
            if (ctx != null) ffmpeg.avcodec_free_context(&ctx);
            if (fmt != null) ffmpeg.avformat_close_input(&fmt);
            ffmpeg.av_frame_free(&frame);
            ffmpeg.av_packet_free(&packet);
            if (_conv != null) { ffmpeg.sws_freeContext(_conv); _conv = null; }
            if (!_running)
            {
                // Disposed: the slot lets go of the textures before they are released.
                Frame.Clear();
                _hapFrame?.Dispose();
                _decodedFrame?.Dispose();
                _hapFrame = _decodedFrame = null;
            }
        }
    }

    /// <summary>Abre a fonte com o formato e as opções da URL e lê as informações dos streams.</summary>
    private unsafe AVFormatContext* Open()
    {
        AG.AVInputFormat* input = null;
        if (InputFormatOf(_source) is { } name && (input = ffmpeg.av_find_input_format(name)) == null)
            throw new InvalidOperationException("Formato de entrada indisponível: " + name);
        // dshow takes a chosen MJPG/H264 mode from the context, so it is set before opening.
        AVFormatContext* fmt = ffmpeg.avformat_alloc_context();
        fmt->video_codec_id = _source.VideoCodec;
        AG.AVDictionary* options = null;
        foreach (var (key, value) in _source.Options) ffmpeg.av_dict_set(&options, key, value, 0);
        var r = ffmpeg.avformat_open_input(&fmt, _source.Url, input, &options);
        ffmpeg.av_dict_free(&options);
        if (r < 0) throw new InvalidOperationException("Não foi possível abrir a fonte: " + Message(r));
        r = ffmpeg.avformat_find_stream_info(fmt, null);
        if (r < 0)
        {
            ffmpeg.avformat_close_input(&fmt);
            throw new InvalidOperationException("Fonte sem streams legíveis: " + Message(r));
        }
        return fmt;
    }

    /// <summary><see cref="OpenCodec"/>, em software quando a placa não abre o codec.</summary>
    private unsafe AVCodecContext* OpenDecoder(ref StreamInfo info)
    {
        try { return OpenCodec(ref info); }
        catch (InvalidOperationException) when (_hwGpu != null)
        {
            info.cardRefused = true;
            return OpenCodec(ref info);
        }
    }

    /// <summary>Fecha o codec; o próximo pacote o reabre, e um arquivo volta à posição atual
    /// para recomeçar de um quadro-chave.</summary>
    private unsafe void Reopen(ref AVCodecContext* ctx, ref StreamInfo info)
    {
        fixed (AVCodecContext** p = &ctx) ffmpeg.avcodec_free_context(p);
        _hwGpu = null;
        if (!IsLive) Interlocked.CompareExchange(ref _seekTo, PositionSeconds, -1);
    }

    private static unsafe void SeekTo(AVFormatContext* fmt, AVCodecContext* ctx, AVStream* stream, long timestamp)
    {
        ffmpeg.av_seek_frame(fmt, stream->index, timestamp, ffmpeg.AVSEEK_FLAG_BACKWARD);
        if (ctx != null) ffmpeg.avcodec_flush_buffers(ctx);
    }

    /// <summary>Volta ao início para o loop.</summary>
    private unsafe void Rewind(AVFormatContext* fmt, AVCodecContext* ctx, AVStream* stream, long start)
    {
        SeekTo(fmt, ctx, stream, start);
        // The internal clock steps back by one pass, so the first frame follows the last one in
        // time; an external clock loops on its own (see Pace).
        if (ExternalClock == null) SyncOwnClock(DurationSeconds > 0 ? Math.Max(0, Clock - DurationSeconds) : 0);
    }

    /// <summary>Tira do decoder os frames prontos e os apresenta.</summary>
    /// <returns>false quando o decoder falhou.</returns>
    private unsafe bool Receive(AVCodecContext* ctx, AVFrame* frame, long start, double timeBase)
    {
        // A pending seek stops the draining: the decoder is flushed for it anyway.
        while (_running && Volatile.Read(ref _seekTo) < 0)
        {
            var r = ffmpeg.avcodec_receive_frame(ctx, frame);
            if (r == ffmpeg.AVERROR(ffmpeg.EAGAIN) || r == ffmpeg.AVERROR_EOF) return true;
            if (r < 0) return false;
            try { Deliver(ctx, frame, start, timeBase); }
            finally { ffmpeg.av_frame_unref(frame); }
        }
        return true;
    }

    private unsafe void Deliver(AVCodecContext* ctx, AVFrame* frame, long start, double timeBase)
    {
        var pts = frame->best_effort_timestamp;
        var seconds = pts == ffmpeg.AV_NOPTS_VALUE ? double.NaN : (pts - start) * timeBase;
        if (!Pace(seconds)) return;
        // Ao vivo em pausa: o dispositivo continua sendo lido, mas a imagem fica parada.
        if (IsLive && _paused && !_needFrame) return;
        var hardware = frame->format == (int)AG.AVPixelFormat.AV_PIX_FMT_D3D11;
        var format = hardware ? ctx->sw_pix_fmt : (AG.AVPixelFormat)frame->format;
        var color = YuvColor.Of((Flyleaf.FFmpeg.AVColorSpace)frame->colorspace, (Flyleaf.FFmpeg.AVColorRange)frame->color_range,
            frame->height, format is AG.AVPixelFormat.AV_PIX_FMT_YUVJ420P or AG.AVPixelFormat.AV_PIX_FMT_YUVJ422P
                or AG.AVPixelFormat.AV_PIX_FMT_YUVJ444P);
        if (!(hardware ? WriteHardware(frame, color) : WriteSoftware(frame, format, color))) return;
        SourceWidth = frame->width;
        SourceHeight = frame->height;
        _needFrame = false;
        if (PublishBitmap)
        {
            lock (_bufferLock)
            {
                // One Present queued at a time; it copies whatever frame is newest when it runs.
                if (_pending) return;
                _pending = true;
            }
            _dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(Present));
        }
    }

    /// <summary>Copia a textura do decoder D3D11VA para o frame de GPU publicado.</summary>
    private unsafe bool WriteHardware(AVFrame* frame, YuvColor color)
    {
        var gpu = _hwGpu!;
        var tenBit = frame->hw_frames_ctx != null
            && ((AG.AVHWFramesContext*)frame->hw_frames_ctx->data)->sw_format == AG.AVPixelFormat.AV_PIX_FMT_P010LE;
        GpuFrame? old = null;
        try
        {
            lock (gpu.Sync)
            {
                if (_decodedFrame == null || !_decodedFrame.FitsVideo(gpu, tenBit, frame->width, frame->height))
                {
                    // The old frame is released only after the new one is published.
                    old = _decodedFrame;
                    _decodedFrame = GpuFrame.ForVideo(gpu, tenBit, frame->width, frame->height);
                }
                // data[0] is the decoder's texture array and data[1] the slice of this picture.
                _decodedFrame.CopyDecoded((nint)frame->data[0u], (int)(nint)frame->data[1u]);
            }
        }
        catch (Exception ex)
        {
            // The failed device is dropped; the next packet reopens the codec in software.
            gpu.Fail(ex);
            return false;
        }
        _decodedFrame.Color = color;
        Frame.WriteGpu(_decodedFrame);
        old?.Dispose();
        return true;
    }

    /// <summary>Publica um frame de CPU: I420, NV12 e 4:2:2 packed como estão, o resto pelo swscale.</summary>
    private unsafe bool WriteSoftware(AVFrame* frame, AG.AVPixelFormat format, YuvColor color)
    {
        int w = frame->width, h = frame->height;
        var desc = ffmpeg.av_pix_fmt_desc_get(format);
        var alpha = desc != null && (desc->flags & (ulong)ffmpeg.AV_PIX_FMT_FLAG_ALPHA) != 0;
        var rgb = desc != null && (desc->flags & (ulong)ffmpeg.AV_PIX_FMT_FLAG_RGB) != 0;
        if (w <= _maxWidth && !alpha && !rgb)
        {
            nint y = (nint)frame->data[0u], u = (nint)frame->data[1u], v = (nint)frame->data[2u];
            int ys = frame->linesize[0u], us = frame->linesize[1u], vs = frame->linesize[2u];
            switch (format)
            {
                case AG.AVPixelFormat.AV_PIX_FMT_YUV420P or AG.AVPixelFormat.AV_PIX_FMT_YUVJ420P:
                    Frame.WriteYuv(FramePixels.I420, y, ys, u, us, v, vs, w, h, color);
                    return true;
                case AG.AVPixelFormat.AV_PIX_FMT_NV12:
                    Frame.WriteYuv(FramePixels.Nv12, y, ys, u, us, 0, 0, w, h, color);
                    return true;
                case AG.AVPixelFormat.AV_PIX_FMT_UYVY422 when (w & 1) == 0:
                    Frame.WritePacked(FramePixels.Uyvy, y, ys, w, h, color);
                    return true;
                case AG.AVPixelFormat.AV_PIX_FMT_YUYV422 when (w & 1) == 0:
                    Frame.WritePacked(FramePixels.Yuyv, y, ys, w, h, color);
                    return true;
            }
        }

        var bgra = alpha || rgb;
        // Over the width limit the picture is scaled down, keeping its aspect.
        var dw = Math.Min(w, _maxWidth);
        var dh = w > _maxWidth ? Math.Max(1, (int)Math.Round((double)h * _maxWidth / w)) : h;
        _conv = ffmpeg.sws_getCachedContext(_conv, w, h, format, dw, dh,
            bgra ? AG.AVPixelFormat.AV_PIX_FMT_BGRA : AG.AVPixelFormat.AV_PIX_FMT_YUV420P, ffmpeg.SWS_BILINEAR, null, null, null);
        if (_conv == null) return false;
        if (!rgb)
        {
            // YUV keeps its matrix and range into I420; into BGRA it becomes full-range RGB.
            var table = ffmpeg.sws_getCoefficients(color.SwsColorspace);
            ffmpeg.sws_setColorspaceDetails(_conv, in *(AG.int_array4*)table, color.FullRange ? 1 : 0,
                in *(AG.int_array4*)table, bgra || color.FullRange ? 1 : 0, 0, 1 << 16, 1 << 16);
        }
        int cw = (dw + 1) / 2, ch = (dh + 1) / 2;
        var size = bgra ? dw * 4 * dh : dw * dh + 2 * cw * ch;
        if (_convBuffer.Length < size) _convBuffer = new byte[size];
        fixed (byte* dst = _convBuffer)
        {
            var dstData = new byte*[4];
            var dstStride = new int[4];
            dstData[0] = dst;
            dstStride[0] = bgra ? dw * 4 : dw;
            dstData[1] = dst + dw * dh; dstStride[1] = cw;
            dstData[2] = dstData[1] + cw * ch; dstStride[2] = cw;
            ffmpeg.sws_scale(_conv, frame->data.ToArray(), frame->linesize.ToArray(), 0, h, dstData, dstStride);
            if (!bgra)
                Frame.WriteYuv(FramePixels.I420, (nint)dst, dw, (nint)dstData[1], cw, (nint)dstData[2], cw, dw, dh, color);
            else
            {
                // The compositors blend premultiplied BGRA.
                if (alpha) Premultiply(dst, dw, dh, dw * 4);
                Frame.Write((nint)dst, dw, dh, dw * 4, alpha);
            }
        }
        return true;
    }

    private static unsafe string Message(int error)
    {
        var buffer = stackalloc byte[256];
        ffmpeg.av_strerror(error, buffer, 256);
        return Marshal.PtrToStringUTF8((nint)buffer) ?? error.ToString();
    }
}
