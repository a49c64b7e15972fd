using System.IO;
using RalvaNo.Core.Models;

namespace RalvaNo.Media.Streaming;

/// <summary>
/// O que uma sessão do ffmpeg codifica: o NV12 do compositor (<see cref="FrameWidth"/> ×
/// <see cref="FrameHeight"/> a <see cref="FrameRate"/>), o áudio de um bus e o destino (arquivo
/// ou RTMP).
/// </summary>
public sealed class EncodeJob
{
    public int FrameWidth { get; init; }
    public int FrameHeight { get; init; }
    /// <summary>Taxa do compositor, a dos quadros que chegam no pipe.</summary>
    public double FrameRate { get; init; }
    /// <summary>Matriz do NV12: 1 = BT.709, 0 = BT.601.</summary>
    public int ColorMatrix { get; init; }
    public VideoEncoder Encoder { get; init; }
    /// <summary>Taxa de saída; 0 mantém a do compositor.</summary>
    public int Fps { get; init; }
    /// <summary>Tamanho de saída; 0 × 0 mantém o quadro.</summary>
    public int OutWidth { get; init; }
    public int OutHeight { get; init; }
    public int VideoBitrateKbps { get; init; }
    public int AudioBitrateKbps { get; init; }
    public bool CaptureAudio { get; init; }
    /// <summary>Liga o vídeo ao pipe: (pipe, 1 quadro em cada N) → quem escreve.</summary>
    public Func<Stream, int, IDisposable>? VideoSource { get; init; }
    /// <summary>Liga o áudio ao pipe: (pipe, segundos de silêncio à frente) → quem escreve.</summary>
    public Func<Stream, double, IDisposable>? AudioSource { get; init; }
    /// <summary>Arquivo de saída ou URL rtmp(s)://.</summary>
    public string Target { get; init; } = string.Empty;
    /// <summary>IPv4 da placa de rede por onde o stream sai; null deixa o Windows escolher.</summary>
    public string? LocalAddress { get; init; }

    internal bool IsNetworkTarget => Target.StartsWith("rtmp://", StringComparison.OrdinalIgnoreCase)
        || Target.StartsWith("rtmps://", StringComparison.OrdinalIgnoreCase);
}
