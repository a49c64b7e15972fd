using RalvaNo.Core.Models;
using AG = FFmpeg.AutoGen;

namespace RalvaNo.Media.Video;

/// <summary>
/// Uma fonte de vídeo como o libavformat a abre: arquivo, stream de rede ou dispositivo
/// («fmt://dshow?video=NOME&amp;framerate=60», lido por <see cref="DeviceUrl"/>).
/// </summary>
public sealed class SourceUrl
{
    /// <summary>Protocolos de rede que só transmitem ao vivo.</summary>
    private static readonly string[] LiveSchemes = ["rtmp://", "rtmps://", "rtsp://", "rtp://", "srt://", "udp://", "tcp://"];

    private SourceUrl(string url, string? inputFormat, Dictionary<string, string> options, bool isLive)
    {
        Url = url;
        InputFormat = inputFormat;
        Options = options;
        IsLive = isLive;
    }

    /// <summary>O que avformat_open_input abre: o caminho, a URL de rede ou o nome do dispositivo.</summary>
    public string Url { get; }

    /// <summary>O formato de entrada pedido (dshow, gdigrab…), ou null para detectar.</summary>
    public string? InputFormat { get; }

    /// <summary>Opções do formato de entrada (framerate, video_size…).</summary>
    public Dictionary<string, string> Options { get; }

    /// <summary>Dispositivos e streams de rede: sem duração nem seek.</summary>
    public bool IsLive { get; }

    /// <summary>O codec pedido ao dispositivo («vcodec=mjpeg», «vcodec=h264»): o dshow o lê de
    /// AVFormatContext.video_codec_id, não das opções; NONE deixa a escolha com o driver.</summary>
    public AG.AVCodecID VideoCodec =>
        Options.TryGetValue("vcodec", out var name) && Enum.TryParse<AG.AVCodecID>("AV_CODEC_ID_" + name, true, out var id)
            ? id : AG.AVCodecID.AV_CODEC_ID_NONE;

    public static SourceUrl Parse(string source)
    {
        var device = DeviceUrl.Parse(source);
        if (device.Format.Length == 0)
            return new SourceUrl(source, null, new(StringComparer.OrdinalIgnoreCase),
                LiveSchemes.Any(s => source.StartsWith(s, StringComparison.OrdinalIgnoreCase)));

        var options = new Dictionary<string, string>(device.Options, StringComparer.OrdinalIgnoreCase);
        string url;
        if (options.Remove("url", out var given)) url = given;
        else if (device.Format == "dshow")
        {
            // dshow opens "video=NAME" (a device path works as the name too).
            url = "video=" + device.Get("video");
            options.Remove("video");
        }
        else url = device.Get("video") ?? device.Get("name") ?? string.Empty;
        return new SourceUrl(url, device.Format, options, true);
    }
}
