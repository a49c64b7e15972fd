/*
 * Mirrors the composition grid held by the engine into observable layer, column, cell and tab
 * rows, and sends each gesture either to the engine (triggers, selection, live levels) or through
 * Edit to the project model. Engine StateChanged events and item-list changes are merged into one
 * background-priority Refresh on the dispatcher. That Refresh reuses rows by id, prunes rows whose
 * ids are gone and reorders the bound collections in place. ClocksChanged only pushes live status
 * into the existing layer rows. While Refresh runs, IsRefreshing keeps the selection setters from
 * echoing back into the engine. Edits that can drop cells compare item ids before and after, and
 * remove inputs that no cell and nothing outside the grid still uses.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalvaNo.App.CompositionMode;
using RalvaNo.Core.Models;
using RalvaNo.Core.Playback;
using RalvaNo.Core.Sync;
using Clipboard = System.Windows.Clipboard;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using KeyboardFocusChangedEventArgs = System.Windows.Input.KeyboardFocusChangedEventArgs;
using MouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;
using RoutedEventArgs = System.Windows.RoutedEventArgs;
using Window = System.Windows.Window;

namespace RalvaNo.App.ViewModels;

/// <summary>
/// One colour chip: Hex is the stored value (empty for the none chip), Name the shown label, Brush
/// the paint, and Glyph a marker that only the none chip fills.
/// </summary>
public sealed record CompositionSwatch(
    string Hex, string Name, System.Windows.Media.Brush Brush, string Glyph);

/// <summary>
/// Rotulos da Composicao em um lugar so: chips de cor com seus hex e nomes,
/// e os textos da barra.
/// </summary>
public static class CompositionLabels
{
    /// <summary>
    /// A const, so it can be used where the language needs a compile-time constant; the other
    /// labels are get-only properties.
    /// </summary>
    public const string AutopilotOfLayer = "Da camada";

    /// <summary>
    /// Each read returns the same literal, so bindings can treat these properties like constants.
    /// </summary>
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
    /// Blend labels come from CompositionOptions by option name, so the bar uses the same wording
    /// as the option lists.
    /// </summary>
    public static string BlendAlpha => CompositionOptions.BlendLabel("Alpha");
    public static string BlendAdd => CompositionOptions.BlendLabel("Add");
    public static string BlendScreen => CompositionOptions.BlendLabel("Screen");
    public static string BlendMultiply => CompositionOptions.BlendLabel("Multiply");
    public static string BlendLumaKey => CompositionOptions.BlendLabel("LumaKey");

    /// <summary>
    /// Play-mode, trigger, transition, autopilot and column-empty labels below follow the same
    /// pattern, each through its own CompositionOptions label method.
    /// </summary>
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
    /// Names by position in CompositionOptions.Colors; a colour past the eighth entry falls back to
    /// its hex as its name.
    /// </summary>
    private static readonly string[] ColorNames =
        ["Vermelho", "Laranja", "Amarelo", "Verde", "Ciano", "Azul", "Roxo", "Rosa"];

    /// <summary>
    /// Built once when the type initialises: the none chip first, then one chip per
    /// CompositionOptions.Colors entry, in that order.
    /// </summary>
    public static IReadOnlyList<CompositionSwatch> Swatches { get; } = MakeSwatches();

    private static List<CompositionSwatch> MakeSwatches()
    {
        // A transparent brush stands for no colour; Freeze makes it read-only so every chip that
        // needs it can share it.
        var none = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Transparent);
        none.Freeze();
        // The none chip's empty Hex matches SetColor, which stores null for a blank hex.
        var list = new List<CompositionSwatch> { new(string.Empty, "Nenhuma", none, "∅") };
        for (var i = 0; i < CompositionOptions.Colors.Count; i++)
        {
            var hex = CompositionOptions.Colors[i];
            // If BrushOf gives null for a hex, the chip paints transparent instead of having no
            // brush.
            list.Add(new CompositionSwatch(hex, i < ColorNames.Length ? ColorNames[i] : hex,
                CompositionCellViewModel.BrushOf(hex) ?? none, string.Empty));
        }

        return list;
    }
}

public sealed record CompositionColumnCell(
    CellRef Ref, MediaItemViewModel Item, string Label, InputGeometry Geometry);

/// <summary>Pede a View que abra um di\u00e1logo.</summary>
public sealed record CompositionDialogRequest(
    CompositionDialogKind Kind,
    CompositionCellViewModel? Cell = null,
    CompositionLayerViewModel? Layer = null,
    CompositionColumnViewModel? Column = null,
    CompositionTabViewModel? Tab = null);

/// <summary>
/// A aba Composição (modo grade): espelha a grade do motor em camadas, colunas, células e abas,
/// e leva cada gesto ao motor (disparos, níveis ao vivo) ou ao modelo (edições).
/// </summary>
public sealed partial class CompositionViewModel : ObservableObject
{
    /// <summary>
    /// Edit returns this in place of running the change while the host is a slave, so every model
    /// edit made through this view is refused there.
    /// </summary>
    private const string SlaveText = "SLAVE: a grade acompanha o master.";

    /// <summary>
    /// The three maps key row objects by model id, so each Refresh hands back the same instance for
    /// the same layer, column or tab, and bound controls keep their state.
    /// </summary>
    private readonly ICompositionHost _host;
    private readonly Dispatcher _dispatcher;
    private readonly Dictionary<Guid, CompositionLayerViewModel> _layers = new();
    private readonly Dictionary<Guid, CompositionColumnViewModel> _columns = new();
    private readonly Dictionary<Guid, CompositionTabViewModel> _tabs = new();

    private bool _isEnabled;
    /// <summary>
    /// Set while a Refresh is already posted; change notifications that arrive before it runs add
    /// nothing more.
    /// </summary>
    private bool _queued;
    /// <summary>
    /// -1 lies outside the 0 to 1 range that the Master setter sends, so the first Refresh raises
    /// Master.
    /// </summary>
    private double _master = -1;

    /// <summary>
    /// The dispatcher of the constructing thread is captured, so the rebuilds that QueueRefresh
    /// posts run on that thread.
    /// </summary>
    public CompositionViewModel(ICompositionHost host)
    {
        _host = host;
        _dispatcher = Dispatcher.CurrentDispatcher;
        // StateChanged only queues, so a burst of engine events gives one rebuild.
        Engine.StateChanged += QueueRefresh;
        // Progress, countdowns and tallies move between state changes.
        Engine.ClocksChanged += RefreshLive;
        // Adding or removing project items changes what the cells resolve to, so this also queues
        // a rebuild.
        host.Items.CollectionChanged += (_, _) => QueueRefresh();
        // The first build runs synchronously, after the subscriptions, so no change can fall
        // between them.
        Refresh();
    }

    /// <summary>
    /// Read through the host on each access, not cached.
    /// </summary>
    private ICompositionEngine Engine => _host.Engine;

    public ObservableCollection<CompositionLayerViewModel> Layers { get; } = new();

    /// <summary>As colunas da aba mostrada.</summary>
    public ObservableCollection<CompositionColumnViewModel> Columns { get; } = new();

    public ObservableCollection<CompositionTabViewModel> Tabs { get; } = new();

    /// <summary>True while the model is pushed into the rows: their setters only mirror it then.</summary>
    public bool IsRefreshing { get; private set; }

    public bool IsEnabled
    {
        get => _isEnabled;
        // SetProperty raises PropertyChanged only when the value actually changes.
        private set => SetProperty(ref _isEnabled, value);
    }

    [ObservableProperty]
    private CompositionLayerViewModel? _selectedLayer;

    [ObservableProperty]
    private CompositionCellViewModel? _selectedCell;

    /// <summary>A célula selecionada quando tem clipe.</summary>
    [ObservableProperty]
    private CompositionCellViewModel? _selectedClip;

    /// <summary>A View abre o diálogo pedido.</summary>
    public event Action<CompositionDialogRequest>? DialogRequested;

    /// <summary>Clique simples dispara a célula (preferência deste computador).</summary>
    public bool ClickFires
    {
        get => _host.AppSettings.CompositionClickFires;
        set
        {
            // The guard skips saving settings and notifying when the value is unchanged.
            if (value == ClickFires) return;
            _host.AppSettings.CompositionClickFires = value;
            _host.SaveAppSettings();
            OnPropertyChanged();
        }
    }

    /// <summary>Tamanho das células (preferência deste computador); vazio é o padrão.</summary>
    public string CellSize
    {
        // A null setting reads as empty, so setting empty over null returns early and leaves null
        // stored.
        get => _host.AppSettings.CompositionCellSize ?? string.Empty;
        set
        {
            if (value == CellSize) return;
            _host.AppSettings.CompositionCellSize = value;
            _host.SaveAppSettings();
            OnPropertyChanged();
        }
    }

    /// <summary>O que o ▶ do cabeçalho da coluna faz numa camada sem clipe nela (projeto).</summary>
    public string ColumnEmpty
    {
        // Read from the project model, and Refresh raises it on every pass so the view follows
        // project loads.
        get => CompositionOptions.ParseColumnEmpty(Engine.Model?.ColumnEmpty);
        // Written through Edit, so a slave refuses it and an accepted change notifies the host
        // like any other edit.
        set => Edit(s =>
        {
            s.ColumnEmpty = CompositionOptions.ParseColumnEmpty(value);
            return null;
        });
    }

    /// <summary>Mestre de saída da grade, 0–100 %.</summary>
    public double Master
    {
        // The engine keeps the master as 0 to 1 and the view works in percent: 0.8 shows as 80.
        get => Engine.Master * 100;
        set
        {
            // NaN becomes full level 1; otherwise 150 clamps to 100 and is sent as 1.0, and 40 is
            // sent as 0.4. False is passed here, as the live faders pass it, while one-shot
            // toggles pass true.
            Report(Engine.SetMaster(double.IsNaN(value) ? 1 : Math.Clamp(value, 0, 100) / 100, false));
            // Raised even when nothing changed, so a clamped entry snaps back in the bound
            // control.
            OnPropertyChanged();
        }
    }

    /// <summary>Camadas tocando agora (painel do monitor).</summary>
    public int PlayingCount => Engine.PlayingCount;

    /// <summary>O aviso de carga do motor; null sem aviso.</summary>
    public string? LoadWarning => Engine.LoadWarning;

    /// <summary>Um clipe no ar ainda copia do master (slave).</summary>
    [ObservableProperty]
    private bool _mediaCopying;

    partial void OnSelectedLayerChanged(CompositionLayerViewModel? value)
    {
        // Skipped during Refresh, which sets the selection from the engine; sending it back would
        // re-enter the engine. The engine's selected column is kept, so picking a layer does not
        // change the column.
        if (!IsRefreshing && value is not null) Report(Engine.Select(value.Id, Engine.SelectedColumnId));
    }

    partial void OnSelectedCellChanged(CompositionCellViewModel? value)
    {
        // Same guard as for the layer; a cell selects its layer and column together.
        if (!IsRefreshing && value is not null) Report(Engine.Select(value.Layer.Id, value.Column.Id));
    }

    // ---- disparos

    public void Fire(CompositionCellViewModel cell)
        => Report(cell.Layer.Locked ? CompositionText.LayerLocked
            : Engine.TriggerCell(cell.Layer.Id, cell.Column.Id, SyncEventCause.Operator));

    /// <summary>
    /// Column triggers are marked as operator-caused, like the cell trigger and the eject.
    /// </summary>
    public void FireColumn(CompositionColumnViewModel column)
        => Report(Engine.TriggerColumn(column.Id, SyncEventCause.Operator));

    /// <summary>
    /// A locked layer gets the lock text and the engine is not called.
    /// </summary>
    public void Eject(CompositionLayerViewModel layer)
        => Report(layer.Locked ? CompositionText.LayerLocked : Engine.EjectLayer(layer.Id, SyncEventCause.Operator));

    /// <summary>
    /// Refresh reads the shown tab from the engine, so the columns change only once the engine
    /// reports its new state.
    /// </summary>
    public void ShowTab(CompositionTabViewModel tab) => Report(Engine.SelectTab(tab.Id));

    public void RequestDialog(CompositionDialogKind kind, CompositionCellViewModel? cell)
    {
        // Clip, fit and conversion need media in the cell.
        if (cell is { IsEmpty: true } && kind is CompositionDialogKind.EditClip or CompositionDialogKind.Adjust or CompositionDialogKind.Convert)
            return;
        // The cell is selected before the request, so the dialog and the grid point at the same
        // cell; outside Refresh this setter also informs the engine.
        if (cell is not null) SelectedCell = cell;
        // With no subscriber in the view the request goes nowhere.
        DialogRequested?.Invoke(new CompositionDialogRequest(kind, cell));
    }

    public void RequestDialog(CompositionDialogKind kind, CompositionLayerViewModel layer)
        => DialogRequested?.Invoke(new CompositionDialogRequest(kind, Layer: layer));

    public void RequestDialog(CompositionDialogKind kind, CompositionColumnViewModel column)
        => DialogRequested?.Invoke(new CompositionDialogRequest(kind, Column: column));

    public void RequestDialog(CompositionDialogKind kind, CompositionTabViewModel tab)
        => DialogRequested?.Invoke(new CompositionDialogRequest(kind, Tab: tab));

    /// <summary>Clique numa célula: dispara, ou só seleciona quando <see cref="ClickFires"/> está desligado.</summary>
    public void Click(CompositionCellViewModel cell)
    {
        // With ClickFires off, a click only moves the engine's selection; the grid highlight
        // follows on the next Refresh.
        if (ClickFires) Fire(cell);
        else Report(Engine.Select(cell.Layer.Id, cell.Column.Id));
    }

    /// <summary>Clique no cabeçalho: a coluna inteira no preview, sem disparar.</summary>
    public void SelectColumn(CompositionColumnViewModel column) => Report(Engine.SelectWholeColumn(column.Id));

    // ---- níveis ao vivo (o motor aplica; a soltura do fader grava)

    public void SetOpacity(CompositionLayerViewModel layer, double percent)
        => Report(Engine.SetOpacity(layer.Id, percent / 100, false));

    /// <summary>
    /// Fader percent becomes 0 to 1 for the engine: 50 sends 0.5.
    /// </summary>
    public void SetVolume(CompositionLayerViewModel layer, double percent)
        => Report(Engine.SetVolume(layer.Id, percent / 100, false));

    /// <summary>
    /// commit comes from the caller, so a drag can send uncommitted steps and the release a
    /// committed one.
    /// </summary>
    public void SetCellVolume(CompositionCellViewModel cell, double value, bool commit)
    {
        // Cell volume is a factor, not a percent: NaN becomes 1 and other values clamp to 0
        // through MaxCellVolume, e.g. -0.2 becomes 0.
        var v = double.IsNaN(value) ? 1 : Math.Clamp(value, 0, CompositionRules.MaxCellVolume);
        // The row takes the clamped value first, with its mute state unchanged, and the same pair
        // is then sent to the engine.
        cell.SetAudio(v, cell.Muted);
        Report(Engine.SetCellAudio(cell.Layer.Id, cell.Column.Id, v, cell.Muted, commit));
    }

    public void ToggleCellMute(CompositionCellViewModel cell)
    {
        // An empty cell has no audio to mute.
        if (cell.IsEmpty) return;
        // The row's mute is flipped, then the row's volume and new mute are sent to the engine and
        // committed at once.
        cell.SetAudio(cell.Volume, !cell.Muted);
        Report(Engine.SetCellAudio(cell.Layer.Id, cell.Column.Id, cell.Volume, cell.Muted, true));
    }

    /// <summary>Mute da camada: guarda o volume e volta a ele.</summary>
    public void ToggleAudio(CompositionLayerViewModel layer)
    {
        // Turning sound back on restores the saved volume, or 100 when none was saved; turning it
        // off saves the current volume and sends 0. E.g. 70 off saves 70 and sends 0; on again
        // sends 0.7.
        double percent = 0;
        if (layer.AudioOff) percent = layer.VolumeBeforeMute > 0 ? layer.VolumeBeforeMute : 100;
        else layer.VolumeBeforeMute = layer.Volume;
        // Committed at once with true, unlike a fader move.
        Report(Engine.SetVolume(layer.Id, percent / 100, true));
    }

    /// <summary>
    /// Sends the opposite of the value the row currently shows; the engine holds the real state.
    /// </summary>
    public void ToggleBypass(CompositionLayerViewModel layer) => Report(Engine.SetBypass(layer.Id, !layer.Bypass));

    public void ToggleSolo(CompositionLayerViewModel layer) => Report(Engine.SetSolo(layer.Id, !layer.Solo));

    public void SetBlend(CompositionLayerViewModel layer, string blend)
        => Report(Engine.SetBlend(layer.Id, CompositionOptions.ParseBlend(blend)));

    /// <summary>
    /// Fade length is clamped to 0 through MaxTransitionMs before it reaches the engine, e.g. -5
    /// becomes 0.
    /// </summary>
    public void SetTransition(CompositionLayerViewModel layer, string kind, int ms)
        => Report(Engine.SetTransition(layer.Id, Math.Clamp(ms, 0, CompositionRules.MaxTransitionMs), CompositionOptions.ParseTransition(kind)));

    /// <summary>Grava no modelo os níveis mexidos ao vivo (faders, áudio das células, mestre).</summary>
    public void CommitFaders() => Engine.CommitPending();

    // ---- edições do modelo

    public void ToggleLock(CompositionLayerViewModel layer) => EditLayer(layer, l => l.Locked = !l.Locked);

    /// <summary>
    /// Layer flags and names go through EditLayer, which changes the model's layer and never the
    /// row.
    /// </summary>
    public void ToggleIgnoreColumn(CompositionLayerViewModel layer)
        => EditLayer(layer, l => l.IgnoreColumnTrigger = !l.IgnoreColumnTrigger);

    /// <summary>
    /// A null name becomes empty text and is trimmed; cell names instead store null when blank.
    /// </summary>
    public void RenameLayer(CompositionLayerViewModel layer, string? name)
        => EditLayer(layer, l => l.Name = name?.Trim() ?? string.Empty);

    /// <summary>Only the parts given change; null keeps the rest.</summary>
    public void SetAutopilot(CompositionLayerViewModel layer, string? mode = null, string? when = null, int? after = null)
        => EditLayer(layer, l =>
        {
            // Each part applies only when it is given.
            if (mode is not null) l.Autopilot = CompositionOptions.ParseAutopilot(mode);
            if (when is not null) l.AutopilotWhen = CompositionOptions.ParseAutopilotWhen(when);
            // After has a floor of 1, so 0 or -3 becomes 1.
            if (after is { } n) l.AutopilotAfter = Math.Max(1, n);
        });

    /// <summary>
    /// Blank or whitespace names store null; other names are trimmed.
    /// </summary>
    public void RenameCell(CompositionCellViewModel cell, string? name)
        => EditCell(cell, c => c.Name = string.IsNullOrWhiteSpace(name) ? null : name.Trim());

    /// <summary>
    /// A blank hex stores null, matching the none chip's empty Hex; any other hex is stored as
    /// given, untrimmed.
    /// </summary>
    public void SetColor(CompositionCellViewModel cell, string? hex)
        => EditCell(cell, c => c.Color = string.IsNullOrWhiteSpace(hex) ? null : hex);

    /// <summary>
    /// Mode and trigger names are parsed to the model's values; EditCell refuses when the layer is
    /// locked or the cell is empty.
    /// </summary>
    public void SetPlayMode(CompositionCellViewModel cell, string mode)
        => EditCell(cell, c => c.PlayMode = CompositionOptions.ParsePlayMode(mode));

    public void SetTrigger(CompositionCellViewModel cell, string trigger)
        => EditCell(cell, c => c.Trigger = CompositionOptions.ParseTrigger(trigger));

    /// <summary>Empty follows the layer's autopilot.</summary>
    public void SetCellAutopilot(CompositionCellViewModel cell, string mode)
        => EditCell(cell, c => c.Autopilot = string.IsNullOrEmpty(mode) ? null : CompositionOptions.ParseAutopilot(mode));

    /// <summary>
    /// Esvazia a célula (no ar, o motor ejeta a camada). O input que não sobra em nenhuma célula
    /// nem fora da grade sai do projeto (a lista de inputs fica escondida no modo grade).
    /// </summary>
    public void ClearCell(CompositionCellViewModel cell)
    {
        // An empty cell has nothing to clear.
        if (cell.IsEmpty) return;
        // The item and the on-air state are taken before the edit, because after it the row may no
        // longer hold them.
        var item = cell.Item;
        var onAir = cell.IsOnLayer;
        // A refused edit stops here; Edit has already shown the reason.
        if (!Edit(s => CompositionEdits.ClearCell(s, cell.Layer.Id, cell.Column.Id))) return;
        // Clearing a cell that is on air only adds a status note here.
        if (onAir) _host.StatusText = CompositionText.RemoveOnAir;
        // The input leaves the project only when no cell in the model uses it any more and the
        // host reports no use outside the grid.
        if (item is not null && Engine.Model is { } model && CompositionEdits.CellsUsing(model, item.Model.Id).Count == 0
            && !_host.ItemUsedOutsideGrid(item))
            _host.RemoveItemFromProject(item);
    }

    /// <summary>
    /// Inputs recém-abertos entram na grade: na camada e coluna selecionadas (senão na primeira),
    /// sem sobrescrever, criando colunas no fim da aba quando faltar.
    /// </summary>
    public void PlaceNewItems(IReadOnlyList<MediaItemViewModel> items)
    {
        // Nothing to place without a model, without items, or without a layer.
        if (Engine.Model is not { } model || items.Count == 0 || model.Layers.Count == 0) return;
        var tab = Engine.TabId;
        var columns = CompositionTabs.Columns(model, tab);
        // A shown tab with no columns has no starting cell.
        if (columns.Count == 0) return;
        // The selected layer if it still exists in the model, otherwise the model's first layer.
        var layerId = Engine.SelectedLayerId is { } l && CompositionRules.LayerIndex(model, l) >= 0 ? l : model.Layers[0].Id;
        // The selected column only if it belongs to the shown tab, otherwise that tab's first
        // column.
        var start = Engine.SelectedColumnId is { } c && columns.Exists(x => x.Id == c) ? c : columns[0].Id;
        List<Guid> placed = [];
        if (!Edit(s =>
            {
                // With replaceTarget false, occupied cells are skipped rather than overwritten;
                // placed gets the column ids that received items.
                placed = CompositionEdits.PlaceItems(s, layerId, start, items.Select(i => i.Model.Id).ToList(), replaceTarget: false);
                // Placing nothing counts as a refusal: a locked layer reports the lock, otherwise
                // the not-placed text with the item count.
                return placed.Count > 0 ? null
                    : CompositionRules.Layer(s, layerId) is { Locked: true } ? CompositionText.LayerLocked : CompositionText.NotPlaced(items.Count);
            }))
            return;
        // Read again, because placing may have appended columns to the tab.
        columns = CompositionTabs.Columns(model, tab);
        // Layer and columns are shown 1-based: three items placed on layer index 1, in the tab's
        // columns at indexes 1 to 3, report layer 2 and columns 2 to 4.
        var text = CompositionText.Placed(placed.Count, CompositionRules.LayerIndex(model, layerId) + 1,
            columns.FindIndex(x => x.Id == placed[0]) + 1, columns.FindIndex(x => x.Id == placed[^1]) + 1);
        // A partial placement appends the count left out: 5 items with 3 placed adds the note for
        // 2.
        if (placed.Count < items.Count) text += " · " + CompositionText.NotPlaced(items.Count - placed.Count);
        // The first placed cell becomes the selection.
        Report(Engine.Select(layerId, placed[0]));
        // Set last so the placement summary replaces any engine text on the status line.
        _host.StatusText = text;
    }

    /// <summary>Arquivos soltos numa célula entram a partir dela, como os recém-abertos.</summary>
    public void DropFiles(CompositionCellViewModel cell, IEnumerable<string> paths)
    {
        // The files are added to the project first; if none is added, there is nothing to place.
        var items = _host.AddPathsReturning(paths);
        if (items.Count == 0) return;
        // PlaceNewItems starts from the engine's selected layer and column, so the drop cell is
        // selected first.
        Report(Engine.Select(cell.Layer.Id, cell.Column.Id));
        PlaceNewItems(items);
    }

    /// <summary>Um gerador (cor ou padrão de teste) entra como input próprio nesta célula, se a célula o aceita.</summary>
    public void AddGenerator(CompositionCellViewModel cell, CompositeLayer source)
    {
        // The generator item exists only here until the cell accepts it.
        var item = MediaItem.FromComposite(source.Name);
        item.Layers.Add(source);
        // EditDropping, because the input that the cell held before may no longer be used
        // anywhere.
        EditDropping(s =>
        {
            var error = CompositionEdits.SetCell(s, cell.Layer.Id, cell.Column.Id, item.Id);
            // The host receives the item only when SetCell returns no error, so a refused cell
            // adds no input to the project.
            if (error is null) _host.AddGenerator(item);
            return error;
        });
    }

    /// <summary>
    /// Arrasto de célula: mover (no vazio, ou trocando com a outra) ou copiar. A cópia de um arquivo,
    /// imagem ou áudio ganha um input seu.
    /// </summary>
    public void MoveCell(CompositionCellViewModel from, CompositionCellViewModel to, bool copy)
    {
        // A move across layers where either cell is on air is refused before any edit; copies, and
        // moves within one layer, go on.
        if (!copy && from.Layer != to.Layer && (from.IsOnLayer || to.IsOnLayer))
        {
            Report(CompositionText.OnAirOtherLayer);
            return;
        }

        // Captured inside the edit for the status note after it.
        var kind = CellMoveKind.None;
        if (!EditDropping(s =>
            {
                var move = CompositionEdits.MoveCell(s, from.Layer.Id, from.Column.Id, to.Layer.Id, to.Column.Id, copy);
                kind = move.Kind;
                // When the move is not done, its error is returned, or else empty text, which Edit
                // reports as nothing.
                if (!move.Done) return move.Error ?? string.Empty;
                // A copy gets its own input when the host supplies one, and the new cell is
                // pointed at it; otherwise the copy keeps the source cell's input.
                if (copy && CompositionRules.Layer(s, to.Layer.Id) is { } layer && CompositionRules.Cell(layer, to.Column.Id) is { } cell
                    && _host.CopyInputForGrid(cell.ItemId) is { } own)
                    cell.ItemId = own.Model.Id;
                return null;
            }))
            return;
        // Only a Replaced result adds a note to the status line.
        if (kind == CellMoveKind.Replaced) _host.StatusText = CompositionText.CopyReplaced;
    }

    // ---- forma da grade: camadas, colunas e abas

    [RelayCommand]
    public void AddLayer() => Edit(s => CompositionEdits.AddLayer(s) is null ? CompositionText.MaxLayers : null);

    /// <summary>Uma camada nova logo acima desta na tela (a última camada fica no topo).</summary>
    public void InsertLayer(CompositionLayerViewModel layer)
        => Edit(s => CompositionEdits.InsertLayer(s, CompositionRules.LayerIndex(s, layer.Id) + 1) is null ? CompositionText.MaxLayers : null);

    /// <summary>
    /// EditDropping, so inputs that only this layer used leave the project.
    /// </summary>
    public void RemoveLayer(CompositionLayerViewModel layer) => EditDropping(s => CompositionEdits.RemoveLayer(s, layer.Id));

    /// <summary>Leva a camada para a posição <paramref name="index"/> do modelo; camada travada não se move.</summary>
    public void MoveLayer(CompositionLayerViewModel layer, int index)
        => Edit(s => layer.Locked ? CompositionText.LayerLocked
            : CompositionEdits.MoveLayer(s, layer.Id, index) ? null : string.Empty);

    /// <summary>
    /// A null result from DuplicateLayer is read as the layer limit being reached.
    /// </summary>
    public void DuplicateLayer(CompositionLayerViewModel layer)
        => Edit(s => CompositionEdits.DuplicateLayer(s, layer.Id) is null ? CompositionText.MaxLayers : null);

    /// <summary>
    /// Clearing zero cells is a refusal: a locked layer reports the lock, and an already empty
    /// layer fails with empty text, which shows nothing.
    /// </summary>
    public void ClearLayer(CompositionLayerViewModel layer)
        => EditDropping(s => CompositionEdits.ClearLayer(s, layer.Id) > 0 ? null
            : layer.Locked ? CompositionText.LayerLocked : string.Empty);

    /// <summary>Uma coluna nova no fim da aba mostrada.</summary>
    [RelayCommand]
    public void AddColumn() => Edit(s => CompositionEdits.AddColumn(s, Engine.TabId) is null ? CompositionText.MaxColumns : null);

    /// <summary>Uma coluna nova antes desta.</summary>
    public void InsertColumn(CompositionColumnViewModel column)
        => Edit(s => CompositionEdits.InsertColumn(s, column.Index, Engine.TabId) is null ? CompositionText.MaxColumns : null);

    /// <summary>
    /// Inputs that only this column's cells used leave the project through EditDropping.
    /// </summary>
    public void RemoveColumn(CompositionColumnViewModel column) => EditDropping(s => CompositionEdits.RemoveColumn(s, column.Id));

    /// <summary>Leva a coluna para a posição <paramref name="index"/> da sua aba.</summary>
    public void MoveColumn(CompositionColumnViewModel column, int index)
        => Edit(s => CompositionEdits.MoveColumn(s, column.Id, index) ? null : string.Empty);

    /// <summary>
    /// A null result from DuplicateColumn is read as the column limit being reached.
    /// </summary>
    public void DuplicateColumn(CompositionColumnViewModel column)
        => Edit(s => CompositionEdits.DuplicateColumn(s, column.Id) is null ? CompositionText.MaxColumns : null);

    /// <summary>
    /// Clearing zero cells fails with empty text, so nothing is shown.
    /// </summary>
    public void ClearColumn(CompositionColumnViewModel column)
        => EditDropping(s => CompositionEdits.ClearColumn(s, column.Id) > 0 ? null : string.Empty);

    /// <summary>
    /// The column is looked up in the model's column list, which holds columns of every tab.
    /// </summary>
    public void RenameColumn(CompositionColumnViewModel column, string? name)
        => Edit(s =>
        {
            // A column that is gone is refused with NoColumn.
            if (s.Columns.Find(c => c.Id == column.Id) is not { } c) return CompositionText.NoColumn;
            c.Name = name?.Trim() ?? string.Empty;
            return null;
        });

    /// <summary>Leva a coluna para o fim de outra aba.</summary>
    public void MoveColumnToTab(CompositionColumnViewModel column, CompositionTabViewModel tab)
        => Edit(s => CompositionTabs.MoveColumn(s, column.Id, tab.Id));

    /// <summary>Uma aba nova com colunas vazias, já mostrada.</summary>
    [RelayCommand]
    public void AddTab()
    {
        // Assigned inside the edit: Edit returns true only when the lambda returned null, which
        // here means tab was set non-null, so the new tab can be shown.
        CompositionTab? tab = null;
        if (Edit(s => (tab = CompositionTabs.Add(s, CompositionEdits.DefaultColumns)) is null ? CompositionText.MaxTabs : null))
            Report(Engine.SelectTab(tab!.Id));
    }

    /// <summary>
    /// A null result from Duplicate is read as the tab limit being reached.
    /// </summary>
    public void DuplicateTab(CompositionTabViewModel tab)
        => Edit(s => CompositionTabs.Duplicate(s, tab.Id) is null ? CompositionText.MaxTabs : null);

    /// <summary>
    /// False from Move or Rename becomes empty text: refused with nothing shown, then the view is
    /// rebuilt.
    /// </summary>
    public void MoveTab(CompositionTabViewModel tab, int index)
        => Edit(s => CompositionTabs.Move(s, tab.Id, index) ? null : string.Empty);

    public void RenameTab(CompositionTabViewModel tab, string? name)
        => Edit(s => CompositionTabs.Rename(s, tab.Id, name) ? null : string.Empty);

    /// <summary>Fechar uma aba leva as colunas e os clipes dela: pergunta antes.</summary>
    public void RemoveTab(CompositionTabViewModel tab)
    {
        // The counts come from the model, so there is nothing to ask without one.
        if (Engine.Model is not { } model) return;
        // The ids of the tab's columns, used to count what closing the tab takes away.
        var columns = CompositionTabs.Columns(model, tab.Id).Select(c => c.Id).ToHashSet();
        // Counts the cells in those columns across every layer.
        var clips = model.Layers.Sum(l => l.Cells.Count(c => columns.Contains(c.ColumnId)));
        // Counts layers whose engine status is on air from one of those columns.
        var onAir = model.Layers.Count(l => Engine.TryGetLayer(l.Id, out var st) && st.ColumnId is { } c && columns.Contains(c));
        // Declining the confirmation changes nothing.
        if (!_host.Confirm(CompositionText.RemoveTabTitle, CompositionText.RemoveTabDetail(tab.Title, clips, onAir))) return;
        EditDropping(s => CompositionTabs.Remove(s, tab.Id));
    }

    /// <summary>
    /// Runs an edit that takes cells away; an input left in no cell and unused outside the grid
    /// leaves the project, as in <see cref="ClearCell"/>.
    /// </summary>
    private bool EditDropping(Func<CompositionSettings, string?> change)
    {
        // Without a model nothing runs and false is returned.
        if (Engine.Model is not { } model) return false;
        // The item ids held by any cell before the change.
        var before = model.Layers.SelectMany(l => l.Cells).Select(c => c.ItemId).ToHashSet();
        // A refused edit leaves the model unchanged, so nothing is removed.
        if (!Edit(change)) return false;
        // Read again after the change to find the ids that no cell holds any more.
        var after = model.Layers.SelectMany(l => l.Cells).Select(c => c.ItemId).ToHashSet();
        // Materialised first, as removing an item from the project may alter the collection being
        // enumerated.
        foreach (var item in _host.Items.Where(i => before.Contains(i.Model.Id) && !after.Contains(i.Model.Id)).ToList())
            if (!_host.ItemUsedOutsideGrid(item)) _host.RemoveItemFromProject(item);
        return true;
    }

    private void EditLayer(CompositionLayerViewModel layer, Action<CompositionLayer> change)
        => Edit(s =>
        {
            // A missing layer is refused with NoLayer; the change runs only on the model's layer.
            if (CompositionRules.Layer(s, layer.Id) is not { } l) return CompositionText.NoLayer;
            change(l);
            return null;
        });

    /// <summary>Célula de camada travada não se altera.</summary>
    private void EditCell(CompositionCellViewModel cell, Action<CompositionCell> change)
        => Edit(s =>
        {
            // The order matters: a locked layer is refused before the cell is looked up, so an
            // empty cell on a locked layer reports the lock, not the empty cell.
            if (CompositionRules.Layer(s, cell.Layer.Id) is not { } l) return CompositionText.NoLayer;
            if (l.Locked) return CompositionText.LayerLocked;
            if (CompositionRules.Cell(l, cell.Column.Id) is not { } c) return CompositionText.EmptyCell;
            change(c);
            return null;
        });

    /// <summary>
    /// Runs one edit on the model; a refused one shows why. Either way the view is rebuilt from the
    /// model, so a refused edit springs back.
    /// </summary>
    internal bool Edit(Func<CompositionSettings, string?> change)
    {
        // Without a model nothing runs and nothing is reported.
        if (Engine.Model is not { } model) return false;
        // On a slave the change delegate is never called, so the model stays as the master sent
        // it.
        var error = _host.IsSlave ? SlaveText : change(model);
        if (error is null)
        {
            // Only an accepted edit reaches the host's CompositionEdited.
            _host.CompositionEdited();
            return true;
        }

        // Empty text counts as a refusal but shows nothing; either way the view is rebuilt so rows
        // that a control changed return to the model.
        Report(error);
        QueueRefresh();
        return false;
    }

    private void Report(string? error)
    {
        // Null or empty means success or a silent refusal; only real text replaces the status
        // line.
        if (!string.IsNullOrEmpty(error)) _host.StatusText = error;
    }

    // ---- espelho do motor

    private void QueueRefresh()
    {
        // Repeated calls before the posted rebuild runs are absorbed by it.
        if (_queued) return;
        _queued = true;
        // Background priority lets input and rendering work go first, and bursts of events wait
        // for one rebuild.
        _dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            // Cleared before Refresh runs, so a change raised during the rebuild queues a further
            // pass.
            _queued = false;
            Refresh();
        });
    }

    private void RefreshLive()
    {
        // Only existing layer rows are touched and none are added or removed; a layer the engine
        // has no status for keeps its last live values.
        var master = Engine.Master;
        foreach (var layer in Layers)
            if (Engine.TryGetLayer(layer.Id, out var status)) layer.ApplyLive(status, false, master);
    }

    /// <summary>Reconciles the rows, columns, cells and tabs with the engine in place.</summary>
    private void Refresh()
    {
        // Re-entry guard: a collection or selection change raised during the rebuild would
        // otherwise start a nested one.
        if (IsRefreshing) return;
        IsRefreshing = true;
        try
        {
            IsEnabled = Engine.Enabled;
            // Master is raised only when the engine value moved, while PlayingCount, LoadWarning
            // and ColumnEmpty are raised on every pass.
            if (_master != Engine.Master)
            {
                _master = Engine.Master;
                OnPropertyChanged(nameof(Master));
            }

            OnPropertyChanged(nameof(PlayingCount));
            OnPropertyChanged(nameof(LoadWarning));
            OnPropertyChanged(nameof(ColumnEmpty));

            // Without a model every row, map entry and selection is cleared, and the copying flag
            // drops.
            if (Engine.Model is not { } model)
            {
                Layers.Clear();
                Columns.Clear();
                Tabs.Clear();
                _layers.Clear();
                _columns.Clear();
                _tabs.Clear();
                SelectedLayer = null;
                SelectedCell = null;
                SelectedClip = null;
                MediaCopying = false;
                return;
            }

            // The engine's tab id, resolved against the model, decides which columns are shown and
            // which tab is marked current.
            var tabId = CompositionTabs.Resolve(model, Engine.TabId);
            var statuses = new Dictionary<Guid, LayerStatus>();
            var onAirTabs = new HashSet<Guid>();
            foreach (var l in model.Layers)
            {
                // A layer the engine has no status for counts as empty.
                var status = Engine.TryGetLayer(l.Id, out var st) ? st : LayerStatus.EmptyOf(l.Id, true);
                statuses[l.Id] = status;
                // Tabs holding a column that some layer plays from are collected to mark them in
                // the tab strip.
                if (status.ColumnId is { } c && CompositionTabs.OfColumn(model, c) is { } t) onAirTabs.Add(t);
            }

            var tabCount = CompositionTabs.Count(model);
            var tabs = new List<CompositionTabViewModel>(tabCount);
            for (var i = 0; i < tabCount; i++)
            {
                var id = CompositionTabs.IdAt(model, i);
                var vm = Reuse(_tabs, id, () => new CompositionTabViewModel(this, id));
                // A model without named tabs gives each tab an empty name, while Title still gives
                // its display title.
                vm.Update(model.Tabs is { Count: > 0 } named ? named[i].Name : string.Empty,
                    CompositionTabs.Title(model, id), i, id == tabId, onAirTabs.Contains(id));
                tabs.Add(vm);
            }

            // Map entries for ids that are gone are dropped, then the bound collection is
            // reordered without recreating rows; columns and layers follow the same steps.
            Prune(_tabs, tabs.Select(t => t.Id));
            SyncCollection(Tabs, tabs);

            var columns = new List<CompositionColumnViewModel>();
            foreach (var c in CompositionTabs.Columns(model, tabId))
            {
                var vm = Reuse(_columns, c.Id, () => new CompositionColumnViewModel(this, c.Id));
                // The index passed is the column's 0-based position within the shown tab.
                vm.Update(c, columns.Count, CompositionRules.IsColumnEmpty(model, c.Id));
                // A column header shows as selected only when no layer is selected, which is the
                // whole-column preview.
                vm.IsSelected = Engine.SelectedColumnId == c.Id && Engine.SelectedLayerId is null;
                vm.IsCurrent = Engine.CurrentColumnId == c.Id;
                columns.Add(vm);
            }

            Prune(_columns, columns.Select(c => c.Id));
            SyncCollection(Columns, columns);

            var items = new Dictionary<Guid, MediaItemViewModel>();
            // TryAdd keeps the first item for a repeated id.
            foreach (var item in _host.Items) items.TryAdd(item.Model.Id, item);
            // Shared by SyncCells across all layers in this pass.
            var cellsByItem = new Dictionary<Guid, List<CompositionCellViewModel>>();
            var anySolo = CompositionRules.AnySolo(model);
            var layers = new List<CompositionLayerViewModel>(model.Layers.Count);
            for (var i = 0; i < model.Layers.Count; i++)
            {
                var l = model.Layers[i];
                var vm = Reuse(_layers, l.Id, () => new CompositionLayerViewModel(this, l.Id));
                // Layers are numbered 1-based from their model index: index 0 is number 1.
                vm.Update(l, i + 1, CompositionNavigation.DisplayRow(i, model.Layers.Count), Engine.Layer(l.Id), anySolo);
                vm.SyncCells(l, columns, items, cellsByItem);
                layers.Add(vm);
            }

            Prune(_layers, layers.Select(l => l.Id));
            SyncCollection(Layers, layers);

            // The selection is rebuilt from the engine; IsRefreshing is still true, so these
            // setters do not call Engine.Select.
            var selectedLayer = Engine.SelectedLayerId is { } sl && _layers.TryGetValue(sl, out var found) ? found : null;
            var selectedCell = selectedLayer is not null && Engine.SelectedColumnId is { } sc ? selectedLayer.CellAt(sc) : null;
            SelectedLayer = selectedLayer;
            SelectedCell = selectedCell;
            // The clip selection is the selected cell only when it holds media.
            SelectedClip = selectedCell is { IsEmpty: false } ? selectedCell : null;

            // Runs after the selection is set, because ApplyStatus compares each row with
            // SelectedLayer and SelectedCell.
            foreach (var layer in layers)
                ApplyStatus(model, layer, statuses[layer.Id]);

            // As the slave reports it: a layer on air whose media is still copying.
            MediaCopying = statuses.Values.Any(st => st.ItemId is { } id && items.TryGetValue(id, out var i)
                && RalvaNo.App.Sync.SyncApplier.IsStillCopying(i.Model));
        }
        finally
        {
            // Cleared in finally so an exception does not leave the selection setters muted for
            // good.
            IsRefreshing = false;
        }
    }

    private void ApplyStatus(CompositionSettings model, CompositionLayerViewModel layer, LayerStatus status)
    {
        // playing is null when the on-air column has no cell row here, which the other-tab
        // handling below relies on.
        var playing = status.ColumnId is { } c ? layer.CellAt(c) : null;
        layer.IsSelected = ReferenceEquals(layer, SelectedLayer);
        layer.HasClip = status.ColumnId is not null;
        layer.IsTransitioning = status.Transitioning;
        layer.IsPending = status.Pending;
        // A layer in the Arming phase shows as loading.
        layer.IsLoading = status.Phase == LayerPhase.Arming;
        layer.IsVisible = status.Visible;
        foreach (var cell in layer.Cells)
        {
            cell.IsSelected = ReferenceEquals(cell, SelectedCell);
            cell.IsLoading = status.PendingColumnId == cell.Column.Id;
            // Every other cell is set off air; the playing cell is not reset here.
            if (!ReferenceEquals(cell, playing)) cell.SetOnLayer(false, false);
        }

        layer.PlayingCell = playing;

        // On air from a column of another tab: the row says where.
        var tab = playing is null && status.ColumnId is { } other ? CompositionTabs.OfColumn(model, other) : null;
        // Set only when the layer plays from a column outside the shown tab; otherwise null.
        layer.ElsewhereTab = tab;
        // The column is found across all tabs and numbered 1-based within its own tab: the third
        // column of its tab gives 3.
        if (tab is { } t && model.Columns.Find(x => x.Id == status.ColumnId) is { } column)
        {
            var tabTitle = CompositionTabs.Title(model, t);
            var number = CompositionTabs.Columns(model, t).IndexOf(column) + 1;
            layer.ElsewhereName = tabTitle;
            layer.ElsewhereBadge = tabTitle;
            layer.ElsewhereTip = CompositionText.OnAirInTab(tabTitle, CompositionText.ColumnTitle(column.Name, number));
        }
        else
        {
            // Not on air elsewhere: the name, badge and tip are all cleared.
            layer.ElsewhereName = layer.ElsewhereBadge = layer.ElsewhereTip = null;
        }

        // Live values go in last, after the structural flags.
        layer.ApplyLive(status, false, Engine.Master);
    }

    private static T Reuse<T>(Dictionary<Guid, T> map, Guid id, Func<T> create)
    {
        // Creates only when the id is missing, so the same id keeps the same row object across
        // rebuilds.
        if (!map.TryGetValue(id, out var vm)) map[id] = vm = create();
        return vm;
    }

    private static void Prune<T>(Dictionary<Guid, T> map, IEnumerable<Guid> keep)
    {
        var live = keep.ToHashSet();
        // ToList before removing, so the dictionary is not changed while its keys are enumerated.
        foreach (var id in map.Keys.Where(id => !live.Contains(id)).ToList()) map.Remove(id);
    }

    /// <summary>Puts <paramref name="wanted"/> into <paramref name="target"/> in place: moves, inserts, trims.</summary>
    internal static void SyncCollection<T>(ObservableCollection<T> target, IReadOnlyList<T> wanted)
        where T : class
    {
        // For each wanted position: skip it if already in place, move the item up from later in
        // the list if it is there, otherwise insert it; extra items at the end are trimmed. Target
        // [A,B,C], wanted [C,A]: C moves from 2 to 0 giving [C,A,B], A is in place, and the trim
        // removes B.
        for (var i = 0; i < wanted.Count; i++)
        {
            if (i < target.Count && ReferenceEquals(target[i], wanted[i])) continue;
            var at = target.IndexOf(wanted[i]);
            if (at > i) target.Move(at, i);
            else target.Insert(i, wanted[i]);
        }

        while (target.Count > wanted.Count) target.RemoveAt(target.Count - 1);
    }
}
