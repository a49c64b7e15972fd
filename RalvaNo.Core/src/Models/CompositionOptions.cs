namespace RalvaNo.Core.Models;

/// <summary>
/// Opções da mesa de sources: os valores aceitos em cada ajuste, seus rótulos
/// e os limites do recurso.
/// </summary>
public static class CompositionOptions
{
    /// <summary>Máximo de camadas numa mesa.</summary>
    public const int MaxLayers = 16;

    /// <summary>Máximo de colunas numa mesa.</summary>
    public const int MaxColumns = 100;

    public const string BlendAlpha = "Alpha";
    public const string BlendAdd = "Add";
    public const string BlendScreen = "Screen";
    public const string BlendMultiply = "Multiply";
    public const string BlendLumaKey = "LumaKey";

    public static readonly IReadOnlyList<string> Blends =
        [BlendAlpha, BlendAdd, BlendScreen, BlendMultiply, BlendLumaKey];

    public const string PlayLoop = "Loop";
    public const string PlayOnceClear = "OnceClear";
    public const string PlayOnceHold = "OnceHold";

    public static readonly IReadOnlyList<string> PlayModes = [PlayLoop, PlayOnceClear, PlayOnceHold];

    public const string TriggerNormal = "Normal";
    public const string TriggerToggle = "Toggle";

    public static readonly IReadOnlyList<string> Triggers = [TriggerNormal, TriggerToggle];

    /// <summary>Quantas abas uma mesa pode ter.</summary>
    public const int MaxTabs = 20;

    public const string TransitionFade = "Fade";
    public const string TransitionCut = "Cut";

    public static readonly IReadOnlyList<string> Transitions = [TransitionFade, TransitionCut];

    public const string AutopilotOff = "Off";
    public const string AutopilotNext = "Next";
    public const string AutopilotRandom = "Random";
    public const string AutopilotFirst = "First";

    public static readonly IReadOnlyList<string> Autopilots =
        [AutopilotOff, AutopilotNext, AutopilotRandom, AutopilotFirst];

    public const string WhenEnd = "End";
    public const string WhenLoops = "Loops";
    public const string WhenSeconds = "Seconds";

    public static readonly IReadOnlyList<string> AutopilotWhens = [WhenEnd, WhenLoops, WhenSeconds];

    /// <summary>O que o cabeçalho da coluna faz com a camada de célula vazia: limpa ou mantém o que está ao ar.</summary>
    public const string ColumnEmptyClear = "Clear";
    public const string ColumnEmptyKeep = "Keep";

    public static readonly IReadOnlyList<string> ColumnEmptyModes = [ColumnEmptyClear, ColumnEmptyKeep];

    /// <summary>Paleta de 8 cores das células.</summary>
    public static readonly IReadOnlyList<string> Colors =
        ["#E53935", "#FB8C00", "#FDD835", "#43A047", "#00ACC1", "#1E88E5", "#8E24AA", "#D81B60"];

    /// <summary>
    /// Case-sensitive match; null or unknown text falls back to the first entry, so the first item
    /// of each list is its default.
    /// </summary>
    private static string Pick(string? value, IReadOnlyList<string> values)
    {
        if (value is not null)
        {
            foreach (var v in values)
            {
                if (string.Equals(v, value, StringComparison.Ordinal))
                {
                    return v;
                }
            }
        }

        return values[0];
    }

    public static string ParseBlend(string? value) => Pick(value, CompositionOptions.Blends);

    public static string ParsePlayMode(string? value) => Pick(value, CompositionOptions.PlayModes);

    public static string ParseTrigger(string? value) => Pick(value, CompositionOptions.Triggers);

    public static string ParseTransition(string? value) => Pick(value, CompositionOptions.Transitions);

    public static string ParseAutopilot(string? value) => Pick(value, CompositionOptions.Autopilots);

    public static string ParseAutopilotWhen(string? value) => Pick(value, CompositionOptions.AutopilotWhens);

    public static string ParseColumnEmpty(string? value) => Pick(value, CompositionOptions.ColumnEmptyModes);

    /// <summary>
    /// O modo guardado como texto, convertido; valor desconhecido vira Alpha.
    /// </summary>
    public static BlendMode BlendModeOf(string? value) =>
        CompositionOptions.ParseBlend(value) switch
        {
            CompositionOptions.BlendAdd => BlendMode.Add,
            CompositionOptions.BlendScreen => BlendMode.Screen,
            CompositionOptions.BlendMultiply => BlendMode.Multiply,
            CompositionOptions.BlendLumaKey => BlendMode.LumaKey,
            _ => BlendMode.Alpha,
        };

    /// <summary>
    /// O nome em texto de um modo.
    /// </summary>
    public static string BlendName(BlendMode mode) => mode switch
    {
        BlendMode.Add => BlendAdd,
        BlendMode.Screen => BlendScreen,
        BlendMode.Multiply => BlendMultiply,
        BlendMode.LumaKey => BlendLumaKey,
        _ => BlendAlpha,
    };

    /// <summary>Rótulo do modo de mistura, como o operador lê.</summary>
    public static string BlendLabel(string? value) => CompositionOptions.ParseBlend(value) switch
    {
        CompositionOptions.BlendAdd => "Somar",
        CompositionOptions.BlendScreen => "Tela",
        CompositionOptions.BlendMultiply => "Multiplicar",
        CompositionOptions.BlendLumaKey => "Luma key",
        _ => "Normal",
    };

    /// <summary>Rótulo do modo de reprodução, como o operador lê.</summary>
    public static string PlayModeLabel(string? value) => CompositionOptions.ParsePlayMode(value) switch
    {
        CompositionOptions.PlayOnceClear => "Uma vez e limpar",
        CompositionOptions.PlayOnceHold => "Uma vez e congelar",
        _ => CompositionOptions.PlayLoop,
    };

    /// <summary>Rótulo do gatilho, como o operador lê.</summary>
    public static string TriggerLabel(string? value) => CompositionOptions.ParseTrigger(value) switch
    {
        CompositionOptions.TriggerToggle => "Liga/desliga",
        _ => "Normal",
    };

    /// <summary>Rótulo da transição, como o operador lê no cabeçalho da camada.</summary>
    public static string TransitionLabel(string? value) =>
        CompositionOptions.ParseTransition(value) == CompositionOptions.TransitionCut ? "Corte" : CompositionOptions.TransitionFade;

    /// <summary>Rótulo do piloto automático, como o operador lê.</summary>
    public static string AutopilotLabel(string? value) => CompositionOptions.ParseAutopilot(value) switch
    {
        CompositionOptions.AutopilotNext => "Próximo",
        CompositionOptions.AutopilotRandom => "Aleatório",
        CompositionOptions.AutopilotFirst => "Primeiro",
        _ => "Desligado",
    };

    /// <summary>Rótulo da condição do passo automático, como o operador lê.</summary>
    public static string AutopilotWhenLabel(string? value) => CompositionOptions.ParseAutopilotWhen(value) switch
    {
        CompositionOptions.WhenLoops => "Depois de N voltas",
        CompositionOptions.WhenSeconds => "Depois de N segundos",
        _ => "No fim do clipe",
    };

    /// <summary>Rótulo de <see cref="ColumnEmptyModes"/>; sem valor, limpa a camada.</summary>
    public static string ColumnEmptyLabel(string? value) =>
        CompositionOptions.ParseColumnEmpty(value) == CompositionOptions.ColumnEmptyKeep
            ? "Mantém"
            : "Limpa a camada";
}
