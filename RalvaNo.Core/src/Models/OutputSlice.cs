using System.Text.Json.Serialization;

namespace RalvaNo.Core.Models;

/// <summary>
/// Um retângulo do mapeamento que vai para uma área da tela de saída: onde está no
/// mapeamento e para onde vai na tela de saída.
/// </summary>
public sealed class OutputSlice
{
    /// <summary>Trilha estável desde que a janela de edição começou a ler esta lista.</summary>
    [JsonInclude]
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Null or empty are both allowed.
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// Se a área entra na tela. Desligar sem apagar é o que permite testar uma área a mais e,
    /// em show, segurar um trecho do mapeamento sem perder o retângulo: acender de novo
    /// devolve exatamente o que estava lá.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Source rectangle in design-size pixels, the ScreenWidth × ScreenHeight stored alongside the
    /// slice list.
    /// </summary>
    public int InX { get; set; }
    public int InY { get; set; }
    public int InW { get; set; }
    public int InH { get; set; }

    /// <summary>Onde o retângulo cai na tela de saída. Ausente: começa na origem.</summary>
    public int? OutX { get; set; }
    public int? OutY { get; set; }

    /// <summary>Ausente ou zero: do tamanho de entrada, sem redimensionar.</summary>
    public int? OutW { get; set; }
    public int? OutH { get; set; }

    /// <summary>Quarto de volta em sentido horário: 0, 90, 180 ou 270.</summary>
    public int Rotation { get; set; }

    /// <summary>
    /// Mirroring flags, compared and cloned together with Rotation.
    /// </summary>
    public bool FlipH { get; set; }
    public bool FlipV { get; set; }
}
