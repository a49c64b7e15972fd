/*
 * Probes a media file with libavformat and returns its duration, frame size, frame rate, codec
 * name and byte size, plus a JPEG thumbnail path for video. ProbeAsync runs the blocking Probe on
 * the thread pool. Probe opens the container and picks the best video stream. When there is no
 * video stream, or the only one is an attached cover picture, it returns audio-only data. For
 * video, ThumbnailFile derives a cache name from path, size, write time and width, and Thumbnail
 * decodes one frame, scales it and saves it as JPEG, reusing an existing file. ColorMatrix opens
 * the file on its own and maps the video color space to a scale-filter matrix name.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FFmpeg.AutoGen;

namespace RalvaNo.Media.Probe;

/// <summary>O que a sondagem de um arquivo diz.</summary>
public sealed record MediaProbeResult(TimeSpan Duration, int Width, int Height, double Fps, string Codec,
    long SizeBytes, string? ThumbnailPath);

/// <summary>
/// Lê duração, tamanho, fps e codec de um arquivo pelo libavformat e grava uma miniatura
/// (um quadro de perto do começo, <c>width</c> pixels de largura) em JPEG na pasta dada.
/// </summary>
public sealed unsafe class MediaProbe
{
    private readonly string _thumbsDir;
    private readonly int _width;

    public MediaProbe(string thumbsDir, int width)
    {
        _thumbsDir = thumbsDir;
        // Widths below 16 are raised to 16, so 8 becomes 16.
        _width = Math.Max(16, width);
    }

    public Task<MediaProbeResult> ProbeAsync(string path) => Task.Run(() => Probe(path));

    private MediaProbeResult Probe(string path)
    {
        var info = new FileInfo(path);
        var size = info.Length;
        // fmt must start null so avformat_open_input allocates the context itself; a failed open
        // throws and never reaches the finally that closes it.
        AVFormatContext* fmt = null;
        if (ffmpeg.avformat_open_input(&fmt, path, null, null) < 0)
            throw new InvalidDataException("Formato não reconhecido: " + Path.GetFileName(path));
        try
        {
            // Its result is ignored; it fills in stream parameters and duration for containers
            // whose headers lack them.
            ffmpeg.avformat_find_stream_info(fmt, null);
            // duration is in AV_TIME_BASE units (microseconds), so 90000000 gives 90 s; an unknown
            // duration is not positive and becomes zero.
            var duration = fmt->duration > 0 ? TimeSpan.FromSeconds(fmt->duration / (double)ffmpeg.AV_TIME_BASE) : TimeSpan.Zero;
            AVCodec* codec = null;
            // The decoder found for the stream comes back in codec and is passed on to Thumbnail.
            var v = ffmpeg.av_find_best_stream(fmt, AVMediaType.AVMEDIA_TYPE_VIDEO, -1, -1, &codec, 0);
            // A cover picture in an audio file is not video.
            if (v < 0 || (fmt->streams[v]->disposition & ffmpeg.AV_DISPOSITION_ATTACHED_PIC) != 0)
            {
                var a = ffmpeg.av_find_best_stream(fmt, AVMediaType.AVMEDIA_TYPE_AUDIO, -1, -1, null, 0);
                // The codec name is empty when there is no audio stream either.
                var name = a >= 0 ? ffmpeg.avcodec_get_name(fmt->streams[a]->codecpar->codec_id) : string.Empty;
                return new MediaProbeResult(duration, 0, 0, 0, name, size, null);
            }
            var stream = fmt->streams[v];
            var rate = ffmpeg.av_guess_frame_rate(fmt, stream, null);
            // An unknown rate gives 0; 30000/1001 gives about 29.97.
            var fps = rate.num > 0 && rate.den > 0 ? ffmpeg.av_q2d(rate) : 0;
            string? thumb = null;
            // Any failure while making the thumbnail leaves ThumbnailPath null.
            try { thumb = Thumbnail(fmt, v, codec, ThumbnailFile(path, size, info.LastWriteTimeUtc), duration); }
            catch { /* sem miniatura o item continua */ }
            return new MediaProbeResult(duration, stream->codecpar->width, stream->codecpar->height, fps,
                ffmpeg.avcodec_get_name(stream->codecpar->codec_id), size, thumb);
        }
        finally { ffmpeg.avformat_close_input(&fmt); }
    }

    private string ThumbnailFile(string path, long size, DateTime written)
    {
        // Size and write time make a changed file get a new name, and width keeps thumbnails of
        // different sizes apart.
        var key = $"{Path.GetFullPath(path)}|{size}|{written.Ticks}|{_width}";
        // Only the first 20 hex digits of the SHA-256 are kept.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..20];
        return Path.Combine(_thumbsDir, hash + ".jpg");
    }

    private string? Thumbnail(AVFormatContext* fmt, int index, AVCodec* codec, string file, TimeSpan duration)
    {
        // A cached file skips decoding entirely.
        if (File.Exists(file)) return file;
        if (codec == null) return null;
        var ctx = ffmpeg.avcodec_alloc_context3(codec);
        var packet = ffmpeg.av_packet_alloc();
        var frame = ffmpeg.av_frame_alloc();
        SwsContext* sws = null;
        try
        {
            ffmpeg.avcodec_parameters_to_context(ctx, fmt->streams[index]->codecpar);
            if (ffmpeg.avcodec_open2(ctx, codec, null) < 0) return null;
            // A frame a little in (10 %, at most 5 s) skips black leaders.
            if (duration > TimeSpan.FromSeconds(2))
            {
                // 30 s seeks to 3 s, 120 s is capped at 5 s, and files of 2 s or less are read
                // from the start; stream -1 means ts is in AV_TIME_BASE units.
                var ts = (long)(Math.Min(duration.TotalSeconds * 0.1, 5) * ffmpeg.AV_TIME_BASE);
                ffmpeg.avformat_seek_file(fmt, -1, long.MinValue, ts, ts, 0);
            }
            var got = false;
            // At most 1000 packets are read, and packets of other streams count toward that limit.
            for (var packets = 0; !got && packets < 1000; packets++)
            {
                var end = ffmpeg.av_read_frame(fmt, packet) < 0;
                // At end of input a null packet flushes the decoder so buffered frames still come
                // out.
                if (end) ffmpeg.avcodec_send_packet(ctx, null);
                else if (packet->stream_index == index) ffmpeg.avcodec_send_packet(ctx, packet);
                ffmpeg.av_packet_unref(packet);
                // While the decoder needs more input, receive returns a negative code and the loop
                // reads on.
                got = ffmpeg.avcodec_receive_frame(ctx, frame) >= 0;
                if (end) break;
            }
            if (!got || frame->width <= 0 || frame->height <= 0) return null;

            var w = _width;
            // Keeps the aspect ratio, rounds, then clears the low bit to make the height even,
            // with a minimum of 2; 1920×1080 at width 320 gives 180.
            var h = Math.Max(2, (int)Math.Round((double)frame->height * w / frame->width) & ~1);
            sws = ffmpeg.sws_getContext(frame->width, frame->height, (AVPixelFormat)frame->format, w, h,
                AVPixelFormat.AV_PIX_FMT_BGRA, ffmpeg.SWS_BILINEAR, null, null, null);
            if (sws == null) return null;
            // 4 bytes per pixel, so the row stride is w * 4.
            var pixels = new byte[w * h * 4];
            fixed (byte* p = pixels)
                ffmpeg.sws_scale(sws, frame->data, frame->linesize, 0, frame->height, new[] { p }, new[] { w * 4 });

            // The BGRA bytes are read as Bgr32, so the alpha byte is ignored.
            var bitmap = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgr32, null, pixels, w * 4);
            var encoder = new JpegBitmapEncoder { QualityLevel = 85 };
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            Directory.CreateDirectory(_thumbsDir);
            using (var stream = File.Create(file)) encoder.Save(stream);
            return file;
        }
        finally
        {
            // This cleanup runs on every return path, including the early null returns.
            if (sws != null) ffmpeg.sws_freeContext(sws);
            ffmpeg.av_frame_free(&frame);
            ffmpeg.av_packet_free(&packet);
            ffmpeg.avcodec_free_context(&ctx);
        }
    }

    /// <summary>
    /// A matriz de cor do vídeo pelo nome que o filtro <c>scale</c> entende (<c>bt709</c>,
    /// <c>smpte170m</c>…); null quando o arquivo não diz.
    /// </summary>
    public static string? ColorMatrix(string path)
    {
        AVFormatContext* fmt = null;
        if (ffmpeg.avformat_open_input(&fmt, path, null, null) < 0) return null;
        try
        {
            ffmpeg.avformat_find_stream_info(fmt, null);
            var v = ffmpeg.av_find_best_stream(fmt, AVMediaType.AVMEDIA_TYPE_VIDEO, -1, -1, null, 0);
            if (v < 0) return null;
            // BT470BG and SMPTE170M share smpte170m; unspecified or other spaces give null.
            return fmt->streams[v]->codecpar->color_space switch
            {
                AVColorSpace.AVCOL_SPC_BT709 => "bt709",
                AVColorSpace.AVCOL_SPC_BT470BG or AVColorSpace.AVCOL_SPC_SMPTE170M => "smpte170m",
                AVColorSpace.AVCOL_SPC_SMPTE240M => "smpte240m",
                AVColorSpace.AVCOL_SPC_FCC => "fcc",
                AVColorSpace.AVCOL_SPC_BT2020_NCL or AVColorSpace.AVCOL_SPC_BT2020_CL => "bt2020",
                _ => null,
            };
        }
        finally { ffmpeg.avformat_close_input(&fmt); }
    }
}
