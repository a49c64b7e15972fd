namespace RalvaNo.Core.Models;

/// <summary>
/// O plano de uma conversão: codec, tamanho, corte e matriz de cor, e os argumentos com que o
/// FFmpeg grava a saída.
/// </summary>
public sealed record ConversionPlan
{
    /// <summary>
    /// Decides whether the HAP or the H.264 path is taken for the filters, encoder and container.
    /// </summary>
    public ConversionCodec Codec { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    /// <summary>
    /// Only kept for the plan; the filters set the frame rate through Rate alone.
    /// </summary>
    public double Fps { get; init; }
    /// <summary>
    /// A taxa de quadros da saída, aplicada pelo filtro <c>fps</c>. <c>null</c> mantém a da entrada.
    /// </summary>
    public string? Rate { get; init; }
    /// <summary>
    /// O retângulo tirado da <em>entrada</em>, antes da escala. <c>null</c> quando não há corte.
    /// </summary>
    public CropRect? Crop { get; init; }
    /// <summary>O perfil sobre que a conta foi feita, para a janela dizer o que entrou.</summary>
    public InputGeometry Geometry { get; init; }
    public string Target { get; init; } = string.Empty;
    /// <summary>
    /// Tamanho estimado do arquivo de saída, em bytes.
    /// </summary>
    public long EstimatedBytes { get; init; }
    public string Summary { get; init; } = string.Empty;
    /// <summary>
    /// Número de partes (<c>-chunks</c>) em que o codificador HAP divide cada quadro.
    /// </summary>
    public int Chunks { get; init; } = 1;
    /// <summary>
    /// A matriz de cor da entrada pelo texto que o <c>scale</c> entende: <c>bt709</c> ou
    /// <c>smpte170m</c>, que é a BT.601.
    /// </summary>
    public string Matrix { get; init; } = "bt709";

    public IReadOnlyList<string> Filters
    {
        get
        {
            var f = new List<string>();
            // Crop comes before scale, so X, Y, Width and Height are in input pixels, not output
            // pixels.
            if (Crop is { } c) f.Add($"crop={c.Width}:{c.Height}:{c.X}:{c.Y}");
            // HAP stays in RGB, so only H.264 converts to the BT.709 output matrix; the input
            // matrix is always stated so BT.601 sources keep their colours.
            f.Add($"scale={Width}:{Height}:flags=lanczos:in_color_matrix={Matrix}"
                + (Codec.IsHap() ? "" : ":out_color_matrix=bt709"));
            // The fps filter runs after scaling, so any duplicated or dropped frames are already
            // at the output size.
            if (Rate is { } r) f.Add($"fps={r}");
            // HAP is fed RGBA, and H.264 uses 4:2:0 for wide player support.
            f.Add(Codec.IsHap() ? "format=rgba" : "format=yuv420p");
            return f;
        }
    }

    public List<string> Arguments(string source, string output, IEnumerable<string>? h264Encoder = null)
    {
        // "-progress pipe:1" sends progress to stdout as key=value lines; "0:a:0?" maps the first
        // audio track only if one exists, so silent clips still convert.
        var a = new List<string>
        {
            "-hide_banner", "-nostdin", "-y", "-loglevel", "error", "-nostats", "-progress", "pipe:1", "-i", source,
            "-map", "0:v:0", "-map", "0:a:0?", "-vf", string.Join(",", Filters)
        };
        switch (Codec)
        {
            case ConversionCodec.Hap:
                a.AddRange(["-c:v", "hap", "-format", "hap", "-chunks", Chunks.ToString(), "-compressor", "snappy"]);
                break;
            case ConversionCodec.HapQ:
                a.AddRange(["-c:v", "hap", "-format", "hap_q", "-chunks", Chunks.ToString(), "-compressor", "snappy"]);
                break;
            default:
                // The H.264 encoder and its options come from the caller; without them no video
                // codec is set here and FFmpeg picks its default for mp4.
                a.AddRange(h264Encoder ?? []);
                break;
        }
        if (Codec.IsHap())
        {
            // HAP goes into MOV with uncompressed 48 kHz stereo PCM audio.
            a.AddRange(["-c:a", "pcm_s16le", "-ar", "48000", "-ac", "2", "-f", "mov"]);
        }
        else
        {
            // The BT.709 tags match the out_color_matrix set in the filters; faststart moves the
            // index to the front of the file.
            a.AddRange([
                "-colorspace", "bt709", "-color_primaries", "bt709", "-color_trc", "bt709",
                "-c:a", "aac", "-b:a", "192k", "-ar", "48000", "-ac", "2", "-movflags", "+faststart", "-f", "mp4"
            ]);
        }
        a.Add(output);
        return a;
    }

    /// <summary>
    /// O retângulo extraído da entrada.
    /// </summary>
    public sealed record CropRect(int X, int Y, int Width, int Height);
}
