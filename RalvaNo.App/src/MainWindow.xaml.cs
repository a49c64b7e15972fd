/*
 * Connects the main view model to the window's dialogs, child windows and controls, and turns
 * keys, clicks and drags into view model, switcher and composition-grid calls. Keys enter through
 * OnPreviewKeyDown, which maps them to a command id. RunShortcut then sends grid-mapped commands
 * to RunGridKey, which calls the composition engine, or runs them on the switcher or the project.
 * Modal dialogs are owned by this window and change the view model only on OK. The advanced
 * output, LED 3D and sync conflicts windows are modeless single instances kept in fields. Closing
 * asks for confirmation unless _quitting was set first.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Microsoft.Win32;
using RalvaNo.App.CompositionMode;
using RalvaNo.App.Services;
using RalvaNo.App.ViewModels;
using RalvaNo.App.Views;
using RalvaNo.App.Views.AdvancedOutput;
using RalvaNo.Core.Models;
using RalvaNo.Core.Playback;
using RalvaNo.Core.Sync;

namespace RalvaNo.App;

/// <summary>
/// A janela principal: decks e switcher em cima, inputs (e a grade) embaixo, um painel com uma aba
/// por área. Abre as janelas que o view model pede e passa os atalhos para <see cref="RunShortcut"/>.
/// </summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;
    /// <summary>
    /// Each of these three fields is non-null only while its modeless window is open. Its Closed
    /// handler sets the field back to null, so the next request creates a new window instead of
    /// activating a closed one.
    /// </summary>
    private AdvancedOutputWindow? _advanced;
    private Led3DWindow? _led3D;
    private SyncConflictsWindow? _conflicts;
    /// <summary>Fechamento já confirmado (instalação, licença removida): sem novas perguntas.</summary>
    private bool _quitting;

    /// <summary>
    /// CompositionUi is read only here, so grid dialog requests are hooked only if the view model
    /// already has its grid at construction.
    /// </summary>
    public MainWindow(MainViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;

        // The layout is handed over as delegates, so the view model can store and restore it with
        // the project without touching the window's controls.
        vm.CaptureLayout = CaptureLayout;
        vm.ApplyLayout = ApplyLayout;
        // Each identify request opens a new window that nothing here tracks or closes.
        vm.IdentifyRequested += monitor => new IdentifyWindow(monitor).Show();
        vm.Led3DEditorRequested += OpenLed3D;
        // The view model already confirmed and launched the installer: close without asking.
        vm.InstallRequested += () => { _quitting = true; Close(); };
        vm.Encoding.SettingsRequested += OpenEncodingSettings;
        vm.Sync.ShowTabRequested += () => SyncTab.IsSelected = true;
        vm.Sync.ConflictsRequested += OpenConflicts;
        if (vm.CompositionUi is { } grid) grid.DialogRequested += OnCompositionDialog;
        // Enter in the inspector's name fields hands the keys back to the grid.
        CompositionInspector.FocusGridRequested += () => CompositionGrid.Focus();
        // PreviewKeyDown tunnels, so the window sees a key before the focused control does;
        // marking it handled keeps it from that control.
        PreviewKeyDown += OnPreviewKeyDown;
    }

    // ===== atalhos

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // An earlier handler already took the key.
        if (e.Handled) return;
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey; reading it
        // lets Alt chords go through the same filters below.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // A text field or combo box keeps its keys, except F1 - F24.
        if (Keyboard.FocusedElement is TextBox or PasswordBox or ComboBox && key is not (>= Key.F1 and <= Key.F24))
            return;
        // Both lookups must succeed. A key with no chord, or a chord with no bound command, is
        // left to the focused control.
        if (Shortcuts.ChordOf(e) is not { } chord || Shortcuts.Current.Command(chord) is not { } command)
            return;
        // The result decides whether the key is consumed, so a command RunShortcut refuses still
        // reaches the focused control.
        e.Handled = RunShortcut(command, e.IsRepeat);
    }

    /// <summary>
    /// Runs one shortcut command (a <see cref="ShortcutCommands"/> id); false leaves the key to the
    /// focused control. The advanced output editor runs its shortcuts through here too.
    /// </summary>
    internal bool RunShortcut(string command, bool repeat)
    {
        // Held keys only step through the list; every other command runs once per press.
        if (repeat && command is not (ShortcutCommands.SelectNext or ShortcutCommands.SelectPrevious))
            return true;
        // In grid mode the commands that Core maps to grid actions act on the grid.
        if (_vm.CompositionEnabled && _vm.CompositionUi is { } grid && CompositionKeys.Map(command) is { Handled: true } key)
        {
            // In grid mode, a command that Core maps to a grid action never reaches the switch
            // below, even one that also has a switcher meaning. A refused grid action still
            // consumes the key and shows its reason.
            RunGridKey(grid, key);
            return true;
        }
        // Outside grid mode, or for a command the grid does not map, the switcher or the view
        // model handles the command.
        var sw = _vm.Switcher;
        switch (command)
        {
            case ShortcutCommands.Take: sw.TakeDefault(); break;
            case ShortcutCommands.Cut: sw.Cut(); break;
            case ShortcutCommands.Stop: sw.Stop(); break;
            case ShortcutCommands.Pause: sw.TogglePause(); break;
            case ShortcutCommands.FadeToBlack: sw.ToggleFadeToBlack(); break;
            case ShortcutCommands.Loop: sw.ToggleLoop(); break;
            case ShortcutCommands.Mute: _vm.Mute = !_vm.Mute; break;
            case ShortcutCommands.TestTone: _vm.TestToneCommand.Execute(null); break;
            case ShortcutCommands.ToggleOutput: _vm.ToggleOutput(); break;
            case ShortcutCommands.SelectPrevious: _vm.SelectPrevious(); break;
            case ShortcutCommands.SelectNext: _vm.SelectNext(); break;
            case ShortcutCommands.Remove: _vm.RemoveSelected(); break;
            // With no selected item, Rename, EditClip and Adjust return without opening anything,
            // yet the key still counts as handled.
            case ShortcutCommands.Rename: Rename(_vm.SelectedItem); break;
            case ShortcutCommands.EditClip: EditClip(_vm.SelectedItem); break;
            case ShortcutCommands.Adjust: Adjust(_vm.SelectedItem); break;
            case ShortcutCommands.GridView: _vm.ToggleGridView(); break;
            // With no active timer, the three timer commands do nothing but still consume the key.
            case ShortcutCommands.TimerToggle: _vm.ActiveTimer?.Toggle(); break;
            case ShortcutCommands.TimerReset: _vm.ActiveTimer?.Reset(); break;
            case ShortcutCommands.TimerVisible: _vm.ActiveTimer?.ToggleVisible(); break;
            case ShortcutCommands.Record: _vm.Encoding.ToggleRecordCommand.Execute(null); break;
            case ShortcutCommands.Stream: _vm.Encoding.ToggleStreamCommand.Execute(null); break;
            case ShortcutCommands.NewProject: _vm.NewProject(); break;
            case ShortcutCommands.OpenProject: _vm.OpenProject(); break;
            case ShortcutCommands.Save: _vm.SaveProject(); break;
            case ShortcutCommands.SaveAs: _vm.SaveProjectAs(); break;
            // Help reuses the menu handler with a fresh event argument, so the key and the menu
            // open the same modal window.
            case ShortcutCommands.Help: OnShortcuts(this, new RoutedEventArgs()); break;
            case ShortcutCommands.Undo: _vm.Undo(); break;
            case ShortcutCommands.Redo: _vm.Redo(); break;
            // The grid's own commands (columns, cells, layers) do nothing outside grid mode.
            default:
                return false;
        }
        // Every matched case consumes the key, whether or not its target existed.
        return true;
    }

    /// <summary>One grid action of <see cref="CompositionKeys"/>; a refused one says why in the status bar.</summary>
    private void RunGridKey(CompositionViewModel grid, CompositionKey key)
    {
        // Several cases below have a when guard. When a guard fails, no case runs and no status
        // message appears, but RunShortcut has already decided to return true.
        ICompositionEngine engine = _vm.Composition;
        var cell = grid.SelectedCell;
        switch (key.Action)
        {
            // Each engine call returns a message or null; Report shows only non-empty text, so a
            // successful action leaves the status bar alone.
            case CompositionKeyAction.FireCell: Report(engine.TriggerSelected(SyncEventCause.Operator)); break;
            case CompositionKeyAction.FireColumn: Report(engine.TriggerSelectedColumn(SyncEventCause.Operator)); break;
            case CompositionKeyAction.EjectAll: Report(engine.EjectAll(SyncEventCause.Operator)); break;
            case CompositionKeyAction.NextColumn: Report(engine.NextColumn(SyncEventCause.Operator)); break;
            case CompositionKeyAction.PreviousColumn: Report(engine.PreviousColumn(SyncEventCause.Operator)); break;
            // The number is the one shown on the column header of the tab shown.
            case CompositionKeyAction.FireColumnNumber when grid.Columns.ElementAtOrDefault(key.Column - 1) is { } column:
                // Reached only when key.Column - 1 indexes an existing column. Number 1 fires
                // grid.Columns[0]. With four columns, number 7 gets null from ElementAtOrDefault,
                // so nothing fires.
                grid.FireColumn(column);
                break;
            case CompositionKeyAction.EjectLayer when grid.SelectedLayer is { } layer: grid.Eject(layer); break;
            // The arguments are deltas of (rows, columns): Up is one row back, Right one column
            // forward.
            case CompositionKeyAction.SelectUp: Select(engine, -1, 0); break;
            case CompositionKeyAction.SelectDown: Select(engine, 1, 0); break;
            case CompositionKeyAction.SelectLeft: Select(engine, 0, -1); break;
            case CompositionKeyAction.SelectRight: Select(engine, 0, 1); break;
            // The cell actions need a selected cell; without one the key is swallowed silently.
            case CompositionKeyAction.ClearCell when cell is not null: grid.ClearCell(cell); break;
            case CompositionKeyAction.RenameCell when cell is not null: grid.RequestDialog(CompositionDialogKind.RenameCell, cell); break;
            case CompositionKeyAction.EditClip when cell is not null: grid.RequestDialog(CompositionDialogKind.EditClip, cell); break;
            case CompositionKeyAction.Adjust when cell is not null: grid.RequestDialog(CompositionDialogKind.Adjust, cell); break;
            // A refused mapping carries its own text, which goes to the status bar.
            case CompositionKeyAction.Refused: Report(key.Refusal); break;
        }
    }

    /// <summary>Moves the grid selection by display rows and columns within the shown tab, by Core's navigation rule.</summary>
    private void Select(ICompositionEngine engine, int rows, int columns)
    {
        // Navigation runs on the tab's view, not the whole model, so moves stay within the shown
        // columns. A null result from Move leaves the selection as it was and reports nothing.
        if (engine.Model is { } model && CompositionNavigation.Move(CompositionTabs.View(model, engine.TabId), engine.SelectedLayerId, engine.SelectedColumnId, rows, columns) is { } at)
            Report(engine.Select(at.LayerId, at.ColumnId));
    }

    private void Report(string? text)
    {
        // Null or empty text keeps the previous status message in place instead of clearing it.
        if (!string.IsNullOrEmpty(text)) _vm.StatusText = text;
    }

    // ===== layout

    private LayoutState CaptureLayout()
    {
        // The dock side decides which panel dimension is measured and which is carried over from
        // the stored size.
        var dock = DockPanel.GetDock(SidePanel);
        // When maximized, RestoreBounds holds the normal-state size, so the stored size is the one
        // to restore to. If RestoreBounds is empty, the current actual size stands in.
        var bounds = RestoreBounds.IsEmpty ? new Rect(0, 0, ActualWidth, ActualHeight) : RestoreBounds;
        // DockPanelAt sets the unused dimension to NaN, and NaN fails "is > 0". So with the panel
        // docked Right, PanelWidth is its ActualWidth and PanelHeight falls back to 250.
        return new LayoutState
        {
            PanelDock = dock.ToString(),
            PanelHeight = dock is Dock.Top or Dock.Bottom ? SidePanel.ActualHeight : SidePanel.Height is > 0 and var h ? h : 250,
            PanelWidth = dock is Dock.Left or Dock.Right ? SidePanel.ActualWidth : SidePanel.Width is > 0 and var w ? w : 420,
            DecksRowStar = DecksRow.Height.Value,
            ListRowStar = ListRow.Height.Value,
            WindowMaximized = WindowState == WindowState.Maximized,
            WindowWidth = bounds.Width,
            WindowHeight = bounds.Height,
            ShowDeckBars = _vm.ShowDeckBars,
        };
    }

    private void ApplyLayout(LayoutState layout)
    {
        // An unknown or unparsable dock name docks the panel at the bottom.
        DockPanelAt(Enum.TryParse<Dock>(layout.PanelDock, out var dock) ? dock : Dock.Bottom, layout.PanelWidth, layout.PanelHeight);
        // A stored 0 becomes 0.1 so the row keeps a share. A negative value, which GridLength
        // rejects, is lifted the same way.
        DecksRow.Height = new GridLength(Math.Max(0.1, layout.DecksRowStar), GridUnitType.Star);
        ListRow.Height = new GridLength(Math.Max(0.1, layout.ListRowStar), GridUnitType.Star);
        // A size is applied only when both values are positive; otherwise the window keeps its
        // current size.
        if (layout.WindowWidth > 0 && layout.WindowHeight > 0)
        {
            Width = layout.WindowWidth;
            Height = layout.WindowHeight;
        }
        // Size is set before the state, so a maximized layout still has the saved normal size to
        // return to.
        WindowState = layout.WindowMaximized ? WindowState.Maximized : WindowState.Normal;
        _vm.ShowDeckBars = layout.ShowDeckBars;
    }

    private void DockPanelAt(Dock dock, double width, double height)
    {
        // A side dock fixes the width and lets the height stretch (NaN means auto). A top or
        // bottom dock does the opposite.
        DockPanel.SetDock(SidePanel, dock);
        var side = dock is Dock.Left or Dock.Right;
        SidePanel.Width = side ? width : double.NaN;
        SidePanel.Height = side ? double.NaN : height;
    }

    /// <summary>
    /// A menu item tagged "Right" docks right and any other sender docks bottom. Both reset the
    /// panel to the default 420 wide or 250 high, dropping the user's size.
    /// </summary>
    private void OnPanelDock(object sender, RoutedEventArgs e) =>
        DockPanelAt(sender is MenuItem { Tag: "Right" } ? Dock.Right : Dock.Bottom, 420, 250);

    // ===== inputs

    /// <summary>The item a context menu was opened on, else the selected one.</summary>
    private MediaItemViewModel? ItemOf(object sender) =>
        (sender as FrameworkElement)?.DataContext as MediaItemViewModel ?? _vm.SelectedItem;

    private void OnAddLiveInput(object sender, RoutedEventArgs e)
    {
        // The dialog receives the program frame rate.
        var dlg = new AddInputDialog { Owner = this, ProgramFps = _vm.OutputFrameRate.Fps };
        // The item is added only on OK and only when the dialog produced a result.
        if (dlg.ShowDialog() == true && dlg.Result is { } item) _vm.AddLiveInput(item);
    }

    /// <summary>
    /// The new composite is added first, then its layer editor opens on the returned item view
    /// model.
    /// </summary>
    private void OnAddComposite(object sender, RoutedEventArgs e) =>
        EditComposite(_vm.AddLiveInput(MediaItem.FromComposite("Composição")));

    private void OnRename(object sender, RoutedEventArgs e) => Rename(ItemOf(sender));

    private void Rename(MediaItemViewModel? item)
    {
        if (item is null) return;
        var dlg = new InputDialog("Renomear input", "Nome", item.Name) { Owner = this };
        // Cancel leaves the name unchanged.
        if (dlg.ShowDialog() == true) _vm.RenameItem(item, dlg.Value);
    }

    private void OnEditClip(object sender, RoutedEventArgs e) => EditClip(ItemOf(sender));

    /// <summary>A composite opens its layer editor; any other input the single-clip editor.</summary>
    private void EditClip(MediaItemViewModel? item)
    {
        if (item is null) return;
        if (item.Kind == MediaKind.Composite) { EditComposite(item); return; }
        // The clip editor receives the whole item list along with the item; only an OK result
        // commits through ApplyClipEdit.
        var dlg = new ClipEditorDialog(item, _vm.Items) { Owner = this };
        if (dlg.ShowDialog() == true) _vm.ApplyClipEdit(item);
    }

    /// <summary>
    /// A button tagged "True" collapses every card; any other sender expands them.
    /// </summary>
    private void OnCollapseAll(object sender, RoutedEventArgs e) => _vm.SetAllCollapsed(sender is Button { Tag: "True" });

    private void OnEditComposite(object sender, RoutedEventArgs e) => EditComposite(ItemOf(sender));

    /// <summary>The layer editor exists for composite inputs only.</summary>
    private void EditComposite(MediaItemViewModel? item)
    {
        // Null or non-composite items return silently, which also guards the add-composite path.
        if (item is null || item.Kind != MediaKind.Composite) return;
        var editor = new CompositeEditorWindow(item, _vm) { Owner = this };
        // OK with no changes made applies nothing.
        if (editor.ShowDialog() == true && editor.Changed) _vm.ApplyCompositeEdit(item);
    }

    private void OnAdjust(object sender, RoutedEventArgs e) => Adjust(ItemOf(sender));

    private void Adjust(MediaItemViewModel? item)
    {
        if (item is null) return;
        // The same editor in adjust-only mode; an accepted change goes through ApplyGeometryEdit
        // instead of ApplyCompositeEdit.
        var editor = new CompositeEditorWindow(item, _vm, adjustOnly: true) { Owner = this };
        if (editor.ShowDialog() == true && editor.Changed) _vm.ApplyGeometryEdit(item);
    }

    private void OnConvert(object sender, RoutedEventArgs e) => Convert(ItemOf(sender));

    private void Convert(MediaItemViewModel? item)
    {
        if (item is null) return;
        var dlg = new ConvertWindow(item, _vm) { Owner = this };
        // The codec chosen in the dialog is passed to the conversion.
        if (dlg.ShowDialog() == true) _vm.StartConversion(item, dlg.Codec);
    }

    private void OnCancelConversion(object sender, RoutedEventArgs e)
    {
        // Cancel runs only for an item whose conversion is in progress.
        if (ItemOf(sender) is { } item && _vm.IsConverting(item)) _vm.CancelConversion(item);
    }

    private void OnCreateImage(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is { } item) _vm.CreateImageFrom(item);
    }

    private void OnItemDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Um duplo clique num botão ou no fader do card não põe o input no ar.
        if (e.OriginalSource is DependencyObject source
            && !OnCardControl(source)
            && ItemsControl.ContainerFromElement(InputsList, source) is ListBoxItem { DataContext: MediaItemViewModel item })
            _vm.DirectTake(item);
    }

    /// <summary>
    /// Walks up from the clicked element to its ListBoxItem. It uses the visual parent for Visuals
    /// and the logical parent otherwise, for elements such as text runs that are not Visuals. Any
    /// ButtonBase or Slider on the way means the click was on a card control. Reaching the item or
    /// running out of parents means it was not.
    /// </summary>
    private static bool OnCardControl(DependencyObject? source)
    {
        for (; source is not null and not ListBoxItem;
             source = source is System.Windows.Media.Visual ? System.Windows.Media.VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source))
            if (source is System.Windows.Controls.Primitives.ButtonBase or Slider) return true;
        return false;
    }

    private void OnDropFiles(object sender, DragEventArgs e)
    {
        // Only file drops are taken here; other dragged data is ignored.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths) _vm.AddPaths(paths);
    }

    /// <summary>
    /// Play/pause acts on the deck currently in preview.
    /// </summary>
    private void OnPreviewPlayPause(object sender, RoutedEventArgs e) => _vm.Switcher.TogglePlayPause(_vm.Switcher.Preview);

    // ===== grade

    private void OnCompositionDialog(CompositionDialogRequest request)
    {
        // The grid may be null, so every case that needs it checks it in its guard.
        var grid = _vm.CompositionUi;
        var cell = request.Cell;
        // The item is null for an empty cell or a request without a cell; EditClip and Convert
        // then return at once.
        var item = cell?.Item;
        switch (request.Kind)
        {
            case CompositionDialogKind.EditClip: EditClip(item); break;
            // In the grid, Adjust edits the whole column through AdjustColumn, not the single
            // input as the list's Adjust does.
            case CompositionDialogKind.Adjust when cell is not null: AdjustColumn(cell); break;
            case CompositionDialogKind.Convert: Convert(item); break;
            case CompositionDialogKind.PickInput or CompositionDialogKind.ReplaceInput when cell is not null:
                // The picker lists every input. The chosen input's model id is written into this
                // layer and column through the cell owner's Edit.
                var picker = new PickItemDialog(_vm.Items) { Owner = this };
                if (picker.ShowDialog() == true && picker.Selected is { } chosen)
                    cell.Owner.Edit(model => CompositionEdits.SetCell(model, cell.Layer.Id, cell.Column.Id, chosen.Model.Id));
                break;
            case CompositionDialogKind.AddFiles when cell is not null && grid is not null:
                // A cancelled file picker gives null and adds nothing.
                if (_vm.PickMediaFiles() is { } files) grid.DropFiles(cell, files);
                break;
            case CompositionDialogKind.RenameCell when cell is not null && grid is not null:
                // Ask gives null on cancel, but it allows empty text, so an empty name can reach
                // RenameCell.
                if (Ask("Renomear célula", cell.DisplayName) is { } cellName) grid.RenameCell(cell, cellName);
                break;
            case CompositionDialogKind.RenameLayer when request.Layer is { } layer && grid is not null:
                if (Ask("Renomear camada", layer.Name) is { } layerName) grid.RenameLayer(layer, layerName);
                break;
            case CompositionDialogKind.TransitionMs when request.Layer is { } layer:
                // A cancel gives null, TryParse fails and the value stays. The text is shown and
                // parsed in the current culture, so typing 250 sets 250 ms.
                if (double.TryParse(Ask("Transição (ms)", layer.TransitionMs.ToString()), out var ms)) layer.TransitionMs = ms;
                break;
            case CompositionDialogKind.AutopilotAfter when request.Layer is { } layer && grid is not null:
                // Values below 1 are lifted to 1: typing 0 or -3 sets autopilot after 1.
                if (int.TryParse(Ask("Piloto automático: depois de", layer.AutopilotAfter.ToString()), out var after))
                    grid.SetAutopilot(layer, after: Math.Max(1, after));
                break;
            case CompositionDialogKind.RenameColumn when request.Column is { } column && grid is not null:
                if (Ask("Renomear coluna", column.Name) is { } columnName) grid.RenameColumn(column, columnName);
                break;
            case CompositionDialogKind.RenameTab when request.Tab is { } tab && grid is not null:
                if (Ask("Renomear aba", tab.Name) is { } tabName) grid.RenameTab(tab, tabName);
                break;
        }
    }

    // Geradores na célula: cor sólida ou padrão de teste.
    private void OnGridColor(object sender, RoutedEventArgs e)
    {
        // The default is opaque black. The typed text goes as-is into Source and into the layer
        // name, for example "Cor #FF000000".
        if ((sender as FrameworkElement)?.DataContext is CompositionCellViewModel cell && _vm.CompositionUi is { } grid
            && Ask("Cor (#AARRGGBB ou #RRGGBB)", "#FF000000") is { } hex)
            grid.AddGenerator(cell, new CompositeLayer { Kind = LayerSourceKind.Color, Source = hex, Name = "Cor " + hex });
    }

    private void OnGridPattern(object sender, RoutedEventArgs e)
    {
        // The test pattern is added with Loop off.
        if ((sender as FrameworkElement)?.DataContext is CompositionCellViewModel cell && _vm.CompositionUi is { } grid)
            grid.AddGenerator(cell, new CompositeLayer { Kind = LayerSourceKind.Pattern, Name = "Padrão de teste", Loop = false });
    }

    /// <summary>Duplo-clique renomeia o cabeçalho de coluna ou a aba.</summary>
    private void OnGridDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // The sender's data context decides the action; any other context is ignored.
        switch ((sender as FrameworkElement)?.DataContext)
        {
            case CompositionColumnViewModel column: column.RenameCommand.Execute(null); break;
            case CompositionTabViewModel tab: tab.RenameCommand.Execute(null); break;
        }
    }

    // Arrasto na grade: célula, camada, coluna ou aba leva o próprio view model; Ctrl copia a célula.
    private Point _dragStart;
    /// <summary>
    /// Set on mouse-down and cleared on mouse-up or when a drag starts, so only the pressed element
    /// can start a drag.
    /// </summary>
    private FrameworkElement? _dragFrom;

    private void OnGridDragStart(object sender, MouseButtonEventArgs e)
    {
        _dragFrom = sender as FrameworkElement;
        // The start point is taken relative to the window, matching the move handler's
        // measurement.
        _dragStart = e.GetPosition(this);
    }

    // Soltar o botão sem arrastar encerra o gesto: outra passada não arrasta esta célula.
    protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        // The base call keeps the window's normal mouse-up handling.
        _dragFrom = null;
        base.OnPreviewMouseLeftButtonUp(e);
    }

    private void OnGridDragMove(object sender, MouseEventArgs e)
    {
        // A drag needs the left button still down, the same element that was pressed, and a data
        // context to carry.
        if (e.LeftButton != MouseButtonState.Pressed || !ReferenceEquals(sender, _dragFrom) || _dragFrom.DataContext is not { } payload)
            return;
        var moved = e.GetPosition(this) - _dragStart;
        // The drag starts once either axis reaches the system's minimum drag distance; smaller
        // movements stay a click.
        if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;
        var from = _dragFrom;
        // Cleared before DoDragDrop, which does not return until the drop ends, so further moves
        // during the drag cannot start a second one.
        _dragFrom = null;
        // The payload is the view model under the pointer itself; the target picks move or copy.
        DragDrop.DoDragDrop(from, payload, DragDropEffects.Move | DragDropEffects.Copy);
        // The drop took the mouse-up: a button under the drag lets go without a click.
        from.ReleaseMouseCapture();
    }

    private void OnGridDrop(object sender, DragEventArgs e)
    {
        // Without a grid the drop stays unhandled and can route on. With a grid it is always
        // marked handled, even when no case below matches.
        if (_vm.CompositionUi is not { } grid) return;
        e.Handled = true;
        var target = (sender as FrameworkElement)?.DataContext;
        // Files take precedence over view model payloads. Outside a cell they are refused with a
        // status message.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
        {
            if (target is CompositionCellViewModel at) grid.DropFiles(at, paths);
            else Report(CompositionText.DropOnCell);
            return;
        }
        // Ctrl at drop time matters only for cells; the layer, column and tab moves ignore it.
        var copy = (e.KeyStates & DragDropKeyStates.ControlKey) != 0;
        switch (target)
        {
            case CompositionCellViewModel cell when e.Data.GetData(typeof(CompositionCellViewModel)) is CompositionCellViewModel from:
                grid.MoveCell(from, cell, copy);
                break;
            case CompositionLayerViewModel layer when e.Data.GetData(typeof(CompositionLayerViewModel)) is CompositionLayerViewModel from:
                // Layer numbers start at 1: dropping on layer 3 moves the dragged layer to index
                // 2.
                grid.MoveLayer(from, layer.Number - 1);
                break;
            case CompositionColumnViewModel column when e.Data.GetData(typeof(CompositionColumnViewModel)) is CompositionColumnViewModel from:
                grid.MoveColumn(from, column.Index);
                break;
            // A column dropped on a tab moves into that tab. This case comes before tab
            // reordering, so a column payload is never treated as a tab move.
            case CompositionTabViewModel tab when e.Data.GetData(typeof(CompositionColumnViewModel)) is CompositionColumnViewModel from:
                grid.MoveColumnToTab(from, tab);
                break;
            case CompositionTabViewModel tab when e.Data.GetData(typeof(CompositionTabViewModel)) is CompositionTabViewModel from:
                grid.MoveTab(from, tab.Index);
                break;
        }
    }

    private string? Ask(string title, string? initial)
    {
        // The title doubles as the field label. Empty text is accepted, and cancel returns null.
        var dlg = new InputDialog(title, title, initial) { Owner = this, AllowEmpty = true };
        return dlg.ShowDialog() == true ? dlg.Value : null;
    }

    /// <summary>
    /// The fit of one cell, edited beside the other cells of its column; each changed cell keeps
    /// its own geometry.
    /// </summary>
    private void AdjustColumn(CompositionCellViewModel cell)
    {
        ICompositionEngine engine = _vm.Composition;
        // Without a loaded model there is no column to edit.
        if (engine.Model is not { } model) return;
        var column = new List<CompositionColumnCell>();
        var selected = 0;
        foreach (var layer in model.Layers)
        {
            // Layers with no cell in this column, or whose cell points to an input not found, are
            // left out of the editor.
            if (CompositionRules.Cell(layer, cell.Column.Id) is not { } own || _vm.ItemWithId(own.ItemId) is not { } input) continue;
            // selected indexes the built list, not the layers. With layers A (no cell), B and C
            // (clicked), the list is [B, C] and selected is 1.
            if (layer.Id == cell.Layer.Id) selected = column.Count;
            column.Add(new CompositionColumnCell(new CellRef(layer.Id, own.ColumnId), input, own.Name ?? input.Name, own.Geometry!));
        }
        // A column with no usable cells opens no editor.
        if (column.Count == 0) return;
        var editor = new CompositeEditorWindow(column, selected, "Ajustar · " + cell.Column.Title, _vm) { Owner = this };
        if (editor.ShowDialog() != true || !editor.Changed) return;
        // Edits are written into the state that Edit passes in. Locked layers, and cells that no
        // longer exist there, keep their old geometry.
        cell.Owner.Edit(s =>
        {
            foreach (var (at, geometry) in editor.CellEdits)
                if (CompositionRules.Layer(s, at.LayerId) is { Locked: false } layer && CompositionRules.Cell(layer, at.ColumnId) is { } target)
                    target.Geometry = geometry;
            return null;
        });
    }

    // ===== áudio

    private void OnAddAudioInput(object sender, RoutedEventArgs e)
    {
        var dlg = new AddAudioInputDialog { Owner = this };
        // The chosen capture endpoint becomes a new mixer input.
        if (dlg.ShowDialog() == true && dlg.Selected is { } endpoint) _vm.Mixer.AddInput(endpoint);
    }

    private void OnAudioPatch(object sender, RoutedEventArgs e)
    {
        // Only a sender bound to an input opens the modal patch window.
        if ((sender as FrameworkElement)?.DataContext is InputViewModel input)
            new AudioPatchWindow(input) { Owner = this }.ShowDialog();
    }

    // Cada vez que a aba Áudio aparece, relê os dispositivos de saída.
    private void OnAudioTabLoaded(object sender, RoutedEventArgs e) => _vm.RefreshAudioDevices();

    // ===== saídas

    private void OnAuxHover(object sender, MouseEventArgs e)
    {
        // The same handler serves both mouse events: enter turns hover on and leave turns it off.
        if ((sender as FrameworkElement)?.DataContext is AuxOutputViewModel aux) aux.SetHover(e.RoutedEvent == MouseEnterEvent);
    }

    private void OnAdvancedOutput(object sender, RoutedEventArgs e)
    {
        // A second request brings the open editor forward instead of opening another.
        if (_advanced is not null) _advanced.Activate();
        else
        {
            // The editor gets RunShortcut, so its keys run the same commands as the main window.
            _advanced = new AdvancedOutputWindow(new AdvancedOutputViewModel(_vm), RunShortcut) { Owner = this };
            _advanced.Closed += (_, _) => _advanced = null;
            _advanced.Show();
        }
        // Opened from an output's card, the editor goes to that output's screen.
        if ((sender as FrameworkElement)?.DataContext is AuxOutputViewModel aux) _advanced.Select(OutputScreenId.Aux(aux.Id));
    }

    /// <summary>
    /// Opening goes through the view model; OpenLed3D handles its Led3DEditorRequested event,
    /// subscribed in the constructor.
    /// </summary>
    private void OnLed3D(object sender, RoutedEventArgs e) => _vm.OpenLed3DEditor();

    private void OpenLed3D()
    {
        // One instance: an open window is only activated.
        if (_led3D is not null) { _led3D.Activate(); return; }
        _led3D = new Led3DWindow(_vm) { Owner = this };
        _led3D.Closed += (_, _) => _led3D = null;
        _led3D.Show();
    }

    // ===== gravação, sincronia, licença, ajuda

    private void OnEncodingSettings(object sender, RoutedEventArgs e) => OpenEncodingSettings();

    private void OpenEncodingSettings()
    {
        // The dialog edits the project's settings in place: the project changed.
        if (new EncodingSettingsWindow(_vm.Encoding.Settings) { Owner = this }.ShowDialog() != true) return;
        // After OK, the encoding view model is told about the new settings and the project is
        // marked as changed.
        _vm.Encoding.OnProjectChanged();
        _vm.MarkDirty();
    }

    private void OpenConflicts()
    {
        // An open conflicts window is only activated.
        if (_conflicts is not null) { _conflicts.Activate(); return; }
        _conflicts = new SyncConflictsWindow(_vm.Sync) { Owner = this };
        _conflicts.Closed += (_, _) => _conflicts = null;
        _conflicts.Show();
    }

    private void OnSyncMediaFolder(object sender, RoutedEventArgs e)
    {
        // Cancelling the folder picker changes nothing.
        if (PickFolder("Pasta de mídia da sincronia") is { } folder) _vm.Sync.SetMediaFolder(folder);
    }

    private void OnSyncRecordFolder(object sender, RoutedEventArgs e)
    {
        if (PickFolder("Pasta de gravação da sincronia") is { } folder) _vm.Sync.SetRecordFolder(folder);
    }

    private void OnSyncSearchFolder(object sender, RoutedEventArgs e)
    {
        if (PickFolder("Pasta onde procurar mídia") is { } folder) _vm.Sync.AddSearchFolder(folder);
    }

    private string? PickFolder(string title)
    {
        var dlg = new OpenFolderDialog { Title = title };
        // The dialog is modal to this window; cancel gives null.
        return dlg.ShowDialog(this) == true ? dlg.FolderName : null;
    }

    private void OnLicense(object sender, RoutedEventArgs e)
    {
        var license = App.License!;
        // The view model's discard confirmation is passed as BeforeDeactivate.
        var dlg = new ActivationWindow(license) { Owner = this, BeforeDeactivate = _vm.ConfirmDiscard };
        dlg.ShowDialog();
        // Removed here and not replaced: the app closes and asks for a key on the next start.
        if (dlg.Deactivated && !license.Current.AllowsUse)
        {
            // Setting _quitting first makes OnClosing skip both confirmations.
            _quitting = true;
            Close();
        }
    }

    private void OnShortcuts(object sender, RoutedEventArgs e) => new ShortcutsWindow { Owner = this }.ShowDialog();

    private void OnFeedback(object sender, RoutedEventArgs e) => new FeedbackWindow { Owner = this }.ShowDialog();

    private void OnExit(object sender, RoutedEventArgs e) => Close();

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The handle exists from OnSourceInitialized on, so the message hook can be added here.
        HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(OnWndProc);
    }

    // Monitor conectado ou desconectado (WM_DISPLAYCHANGE): relê a lista de monitores.
    private IntPtr OnWndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // The handler acts only on this message. It returns zero and leaves handled false, so
        // every message still reaches normal processing.
        if (msg == 0x007E) _vm.RefreshMonitors();
        return IntPtr.Zero;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Sync is asked first. If it refuses, the discard question is not shown, and either
        // refusal keeps the window open.
        if (!_quitting && (!_vm.Sync.ConfirmQuit() || !_vm.ConfirmDiscard()))
        {
            e.Cancel = true;
            return;
        }
        // The session and layout are written into the project file only when it holds no unsaved
        // change that would go along.
        if (!_vm.IsDirty) _vm.SaveSessionQuietly();
        // The base call runs only when closing goes ahead.
        base.OnClosing(e);
    }
}
