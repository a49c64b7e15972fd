namespace RalvaNo.Core.Models;

/// <summary>Uma camada da mesa: até <see cref="CompositionOptions.MaxLayers"/> delas.</summary>
public sealed class CompositionLayer
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";

    /// <summary>Tira a camada da saída sem mandar ela parar.</summary>
    public bool Bypass { get; set; }

    /// <summary>PFL por camada: ouve uma camada enquanto a saída principal segue intacta.</summary>
    public bool Solo { get; set; }

    /// <summary>Trava de edição.</summary>
    public bool Locked { get; set; }

    /// <summary>
    /// When set, firing a column does not change this layer.
    /// </summary>
    public bool IgnoreColumnTrigger { get; set; }

    /// <summary>0 a 1, decide quanto a camada aparece.</summary>
    public double Opacity { get; set; } = 1.0;

    /// <summary>0 a 1 do som desta camada.</summary>
    public double Volume { get; set; } = 1.0;

    /// <summary><see cref="CompositionOptions.ParseBlend"/>: Alpha normal, ou Add/Screen/Multiply/LumaKey.</summary>
    public string Blend { get; set; } = CompositionOptions.BlendAlpha;

    /// <summary>Duração da transição, em milissegundos.</summary>
    public int TransitionMs { get; set; } = 500;

    /// <summary><see cref="CompositionOptions.ParseTransition"/>: Fade ou Cut.</summary>
    public string Transition { get; set; } = CompositionOptions.TransitionFade;

    /// <summary><see cref="CompositionOptions.ParseAutopilot"/>.</summary>
    public string Autopilot { get; set; } = CompositionOptions.AutopilotOff;

    /// <summary><see cref="CompositionOptions.ParseAutopilotWhen"/>.</summary>
    public string AutopilotWhen { get; set; } = CompositionOptions.WhenEnd;

    /// <summary>
    /// Count used when AutopilotWhen is Loops or Seconds.
    /// </summary>
    public int AutopilotAfter { get; set; } = 1;

    /// <summary>
    /// Cells are matched to columns by ColumnId, not by position in the list.
    /// </summary>
    public List<CompositionCell> Cells { get; set; } = new();
}
