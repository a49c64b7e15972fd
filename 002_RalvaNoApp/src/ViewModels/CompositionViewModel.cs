using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalvaNo.Core.Models;
using RalvaNo.Core.Playback;
using RalvaNo.Media;
using Clipboard = System.Windows.Clipboard;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using KeyboardFocusChangedEventArgs = System.Windows.Input.KeyboardFocusChangedEventArgs;
using MouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;
using RoutedEventArgs = System.Windows.RoutedEventArgs;
using Window = System.Windows.Window;

namespace RalvaNo.App.ViewModels;

public sealed record CompositionSwatch(
    string Hex, string Name, System.Windows.Media.Brush Brush, string Glyph);

/// <summary>
/// Rotulos da Composicao em um lugar so: chips de cor com seus hex e nomes,
/// e os textos da barra.
/// </summary>
public static class CompositionLabels
{
    /// <summary>
    /// Kept as const, unlike the other texts, so it can be used where a compile-time constant is
    /// required.
    /// </summary>
    public const string AutopilotOfLayer = "Da camada";

    public static string SelectedClip => "CLIPE SELECIONADO";
    public static string Monitor => "COMPOSIÇÃO · LED";
    public static string EmptyComposition => "COMPOSIÇÃO VAZIA";
    public static string MissingFile => "SEM ARQUIVO";
    public static string MediaCopyingWarning => "⚠ mídia ainda copiando";
    public static string LastColumnTip => "Última coluna disparada";
    public static string ClearGridNote => "Projetos com grade, mesmo desligada, só sincronizam com computadores na 1.5+";
    public static string NoSelection => "Selecione uma célula da grade";
    public static string SelectLayer => "Selecione uma camada.";
    public static string TrimNote => "vale para todas as células com este input";
    public static string AddTabTip => "Uma aba nova, com colunas vazias (as camadas são as mesmas em todas as abas)";

    /// <summary>
    /// Option texts are taken from CompositionOptions by key, so these keys have to match the ones
    /// it recognises.
    /// </summary>
    public static string BlendAlpha => CompositionOptions.BlendLabel("Alpha");
    public static string BlendAdd => CompositionOptions.BlendLabel("Add");
    public static string BlendScreen => CompositionOptions.BlendLabel("Screen");
    public static string BlendMultiply => CompositionOptions.BlendLabel("Multiply");
    public static string BlendLumaKey => CompositionOptions.BlendLabel("LumaKey");

    public static string PlayLoop => CompositionOptions.PlayModeLabel("Loop");
    public static string PlayOnceClear => CompositionOptions.PlayModeLabel("OnceClear");
    public static string PlayOnceHold => CompositionOptions.PlayModeLabel("OnceHold");

    public static string TriggerNormal => CompositionOptions.TriggerLabel("Normal");
    public static string TriggerToggle => CompositionOptions.TriggerLabel("Toggle");

    public static string TransitionFade => CompositionOptions.TransitionLabel("Fade");
    public static string TransitionCut => CompositionOptions.TransitionLabel("Cut");

    public static string AutopilotOff => CompositionOptions.AutopilotLabel("Off");
    public static string AutopilotNext => CompositionOptions.AutopilotLabel("Next");
    public static string AutopilotRandom => CompositionOptions.AutopilotLabel("Random");
    public static string AutopilotFirst => CompositionOptions.AutopilotLabel("First");

    public static string WhenEnd => CompositionOptions.AutopilotWhenLabel("End");
    public static string WhenLoops => CompositionOptions.AutopilotWhenLabel("Loops");
    public static string WhenSeconds => CompositionOptions.AutopilotWhenLabel("Seconds");

    public static string ColumnEmptyClear => CompositionOptions.ColumnEmptyLabel("Clear");
    public static string ColumnEmptyKeep => CompositionOptions.ColumnEmptyLabel("Keep");

    /// <summary>
    /// Built once on first use of the class, so the brushes are created a single time and the list
    /// is Colors.Count + 1 long.
    /// </summary>
    public static IReadOnlyList<CompositionSwatch> Swatches { get; } = MakeSwatches();

    private static readonly string[] ColorNames =
        ["Vermelho", "Laranja", "Amarelo", "Verde", "Ciano", "Azul", "Roxo", "Rosa"];

    private static List<CompositionSwatch> MakeSwatches()
    {
        // A frozen brush is read-only and may be shared across threads; it also serves as the
        // fallback for any hex that BrushOf cannot turn into a brush.
        var none = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Transparent);
        none.Freeze();
        // The first chip always stands for "no colour": its Hex is the empty string and it has a
        // glyph, while colour chips carry an empty glyph.
        var list = new List<CompositionSwatch> { new(string.Empty, "Nenhuma", none, "∅") };
        for (var i = 0; i < CompositionOptions.Colors.Count; i++)
        {
            var hex = CompositionOptions.Colors[i];
            // Names pair with CompositionOptions.Colors by position, so reordering either list
            // mislabels the chips; colours beyond the eight names show their hex as the name.
            list.Add(new CompositionSwatch(hex, i < ColorNames.Length ? ColorNames[i] : hex,
                CompositionCellViewModel.BrushOf(hex) ?? none, string.Empty));
        }

        return list;
    }
}

/// <summary>
/// One cell of a column as carried by a drag, with the media item and its input geometry.
/// </summary>
public sealed record CompositionColumnCell(
    CellRef Ref, MediaItemViewModel Item, string Label, InputGeometry Geometry);

/// <summary>Pede a View que abra um di\u00e1logo.</summary>
public sealed record CompositionDialogRequest(
    CompositionDialogKind Kind,
    CompositionCellViewModel? Cell = null,
    CompositionLayerViewModel? Layer = null,
    CompositionColumnViewModel? Column = null,
    CompositionTabViewModel? Tab = null);
