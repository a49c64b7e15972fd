using System.Xml.Serialization;

namespace RalvaNo.Core.Models;

/// <summary>Source variant carried by a composition layer.</summary>
public enum LayerSourceKind {
    File,
    Image,
    Ndi,
    Capture,
    Color,
    Timer,
    Pattern,
    Text,
    /// <summary>Audio ao vivo; sem imagem própria. No palco aparece como preto.</summary>
    Audio,
    /// <summary>Ligação a uma entrada; o palco do editor não a desenha, seleciona nem alinha.</summary>
    InputLink
}
