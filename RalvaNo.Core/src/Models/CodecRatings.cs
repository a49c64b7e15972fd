namespace RalvaNo.Core.Models;

/// <summary>
/// O grau do codec de uma mídia para reprodução em tempo real.
/// </summary>
/// <remarks>
/// <para><b>Só vídeo entra no aviso.</b> Uma mídia sem vídeo, ou um vídeo que ainda não foi
/// sondado (largura zero), fica sem grau.</para>
/// </remarks>
public enum CodecRating
{
    /// <summary>Não é vídeo neste app, ou o codec ainda não foi lido.</summary>
    None,

    /// <summary>Liso em qualquer GPU.</summary>
    Ideal,

    /// <summary>
    /// Aceitável, mas não ideal: os formatos Long GOP custam mais para decodificar.
    /// </summary>
    Ok,

    /// <summary>
    /// Pesado em tempo real, que é o motivo de o RalvaNo Panel ter HAP.
    /// </summary>
    Heavy,
}

/// <summary>
/// O grau de cada codec para o aviso de mídia.
/// </summary>
public static class CodecRatings
{
    /// <summary>O grau de um item de mídia pelo codec que seu vídeo usa.</summary>
    public static CodecRating Of(MediaItem m) => m.Kind != MediaKind.File || m.Width <= 0
        ? CodecRating.None
        : Of(m.Codec);

    /// <summary>O grau de um codec pelo rótulo que o sondador devolve, como <c>h264</c>.</summary>
    public static CodecRating Of(string codec) => codec.ToLowerInvariant() switch
    {
        "" => CodecRating.None,
        "hap" or "dxv" => CodecRating.Ideal,
        "h264" or "hevc" => CodecRating.Ok,
        _ => CodecRating.Heavy,
    };
}
