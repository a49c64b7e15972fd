namespace RalvaNo.Core.Models;

/// <summary>
/// Rótulos, extensões e família de cada codec da tela de conversão. HAP sai em MOV; H.264 sai
/// em MP4.
/// </summary>
public static class ConversionCodecs
{
    public static string Label(this ConversionCodec c) => c switch
    {
        ConversionCodec.Hap => "HAP",
        ConversionCodec.HapQ => "HAP Q",
        _ => "H.264",
    };

    /// <summary>
    /// A extensão de cada saída deste app: MOV para os codecs HAP, MP4 para o H.264.
    /// </summary>
    public static string FileExtension(this ConversionCodec c) => c == ConversionCodec.H264 ? "mp4" : "mov";

    /// <summary>
    /// Anything that is not H.264 counts as HAP, so a new enum value would take the HAP path in
    /// filters and arguments.
    /// </summary>
    public static bool IsHap(this ConversionCodec c) => c != ConversionCodec.H264;
}
