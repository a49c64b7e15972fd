using System.Text.Json.Serialization;
using System.Xml.Serialization;

namespace RalvaNo.Core.Models;

/// <summary>
/// Um item da playlist: um arquivo (vídeo, imagem, áudio), uma entrada ao vivo (NDI, captura de
/// dispositivo ou de tela) ou um composto de camadas.
/// </summary>
public sealed class MediaItem
{
    /// <summary>Extensões tratadas como só áudio ao importar.</summary>
    public static readonly string[] AudioExtensions =
        [".mp3", ".wav", ".flac", ".aac", ".m4a", ".ogg", ".oga", ".opus", ".wma", ".aif", ".aiff", ".ac3"];

    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff"];

    public Guid Id { get; set; } = Guid.NewGuid();
    public MediaKind Kind { get; set; }

    /// <summary>Arquivo, nome da fonte NDI ou URL do dispositivo, conforme o tipo.</summary>
    public string Path { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;

    // Filled in by the probe; zero while unknown.
    public TimeSpan Duration { get; set; }
    public long SizeBytes { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public double Fps { get; set; }
    public string Codec { get; set; } = string.Empty;

    public bool Loop { get; set; }

    /// <summary>Corte do clipe. Out zero: vai até o fim.</summary>
    public TimeSpan InPoint { get; set; }
    public TimeSpan OutPoint { get; set; }
    public int FadeInMs { get; set; }
    public int FadeOutMs { get; set; }

    /// <summary>Recolhido na lista.</summary>
    public bool Collapsed { get; set; }

    /// <summary>O clipe que entra quando este acaba, com a transição e o tempo até ele; null não encadeia.</summary>
    public Guid? NextId { get; set; }
    public TransitionKind NextTransition { get; set; }
    public int NextAfterSeconds { get; set; }

    /// <summary>Camadas do composto (vazia nos outros tipos).</summary>
    public List<CompositeLayer> Layers { get; set; } = new();

    /// <summary>Posição e corte ajustados à mão; null encaixa a fonte no canvas.</summary>
    public InputGeometry? Geometry { get; set; }

    /// <summary>Miniatura gerada pela sonda; não vai para o arquivo de projeto.</summary>
    public string? ThumbnailPath { get; set; }

    /// <summary>Only these kinds have a file on disk behind them.</summary>
    [JsonIgnore] public bool IsFileBacked => Kind is MediaKind.File or MediaKind.Image or MediaKind.Audio;
    [JsonIgnore] public bool IsLive => Kind is MediaKind.Ndi or MediaKind.Capture;
    [JsonIgnore] public bool IsImage => Kind == MediaKind.Image;
    [JsonIgnore] public bool IsAudio => Kind == MediaKind.Audio;
    [JsonIgnore] public bool IsComposite => Kind == MediaKind.Composite;

    /// <summary>A capture of a desktop region rather than of a device.</summary>
    [JsonIgnore] public bool IsScreen => Kind == MediaKind.Capture && DeviceUrl.IsScreen(Path);

    /// <summary>Gerador: composto de uma camada só de cor ou de padrão de teste.</summary>
    [JsonIgnore] public bool IsGenerator => Kind == MediaKind.Composite && Layers.Count == 1
        && Layers[0].Kind is LayerSourceKind.Color or LayerSourceKind.Pattern;

    [JsonIgnore] public bool HasOutPoint => OutPoint > TimeSpan.Zero;
    [JsonIgnore] public bool IsTrimmed => InPoint > TimeSpan.Zero || HasOutPoint;

    /// <summary>O que toca entre In e Out (Out além do fim vale o fim).</summary>
    [JsonIgnore] public TimeSpan EffectiveDuration => TimeSpan.FromMilliseconds(Playback.ClipTime.LengthMs(
        Duration.TotalSeconds, InPoint.TotalSeconds, OutPoint.TotalSeconds, HasOutPoint));

    /// <summary>Largura × altura; vazio enquanto não sondado.</summary>
    [JsonIgnore] public string Resolution => Width > 0 && Height > 0 ? $"{Width} × {Height}" : string.Empty;

    /// <summary>Um arquivo; o tipo vem da extensão, o resto da sonda.</summary>
    public static MediaItem FromFile(string path)
    {
        var ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
        return new MediaItem
        {
            Kind = AudioExtensions.Contains(ext) ? MediaKind.Audio
                : ImageExtensions.Contains(ext) ? MediaKind.Image : MediaKind.File,
            Path = path,
            Name = System.IO.Path.GetFileNameWithoutExtension(path),
        };
    }

    /// <summary>Captura do monitor <paramref name="monitor"/> (contado de 1), na área e taxa dadas.</summary>
    public static MediaItem FromScreen(int monitor, int left, int top, int width, int height, int fps, bool showCursor = false) => new()
    {
        Kind = MediaKind.Capture,
        Path = DeviceUrl.ScreenUrl(left, top, width, height, fps, showCursor),
        Name = $"Tela {monitor}",
        Width = width,
        Height = height,
        Fps = fps,
    };

    public static MediaItem FromNdi(string source) => new() { Kind = MediaKind.Ndi, Path = source, Name = source };

    public static MediaItem FromCapture(string url, string name) => new() { Kind = MediaKind.Capture, Path = url, Name = name };

    public static MediaItem FromComposite(string name) => new() { Kind = MediaKind.Composite, Name = name };
}
