namespace RalvaNo.Core.Models;

/// <summary>
/// Célula: um item numa camada, na altura de uma coluna.
/// </summary>
public sealed class CompositionCell
{
    /// <summary>
    /// The cell belongs to the column with this Id, and ItemId points to the item it plays.
    /// </summary>
    public Guid ColumnId { get; set; }
    public Guid ItemId { get; set; }

    /// <summary>
    /// Null means no override; the value is read through the matching Parse method, so null or
    /// unknown text becomes the first value.
    /// </summary>
    public string? Name { get; set; }
    public string? Color { get; set; }

    /// <summary><see cref="CompositionOptions.ParsePlayMode"/>: Loop, OnceClear ou OnceHold.</summary>
    public string? PlayMode { get; set; }

    /// <summary>"Normal": aperta e toca. "Toggle": aperta de novo e a camada volta vazia.</summary>
    public string? Trigger { get; set; }

    /// <summary>Piloto automático da célula: <see cref="CompositionOptions.ParseAutopilot"/>.</summary>
    public string? Autopilot { get; set; }

    /// <summary>Quando o piloto automático avança: <see cref="CompositionOptions.ParseAutopilotWhen"/>.</summary>
    public string? AutopilotWhen { get; set; }

    /// <summary>Contagem da condição — voltas em Loops, segundos em Seconds.</summary>
    public int? AutopilotAfter { get; set; }

    /// <summary>Geometria própria da célula.</summary>
    public InputGeometry? Geometry { get; set; }

    /// <summary>Volume e Mute próprios da célula.</summary>
    public double? Volume { get; set; }

    public bool? Mute { get; set; }
}
