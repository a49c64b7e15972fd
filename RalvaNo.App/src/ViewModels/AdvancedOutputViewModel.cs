/*
 * Edits a draft copy of the host's output screens and their slices, and only hands the draft back
 * to the host when Apply runs. Reload turns the host's screen models into ScreenDraft objects,
 * wires their change events and keeps a _base snapshot, so Apply and OnOutputsChanged can tell
 * when outputs changed outside the editor. Edits to a draft go through Edited, which sets IsDirty
 * and calls Refresh to recompute the stage rectangles, field values and warnings for the selected
 * screen. The _loading, _applying, _selectingRow and _rebuildingRows flags stop the view model
 * from reacting to changes it is making itself. Test cards for changed screens are queued in
 * _cardsStale and drawn together on one timer tick, and Dispose unhooks the host events and clears
 * any cards still shown.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalvaNo.App.Composite;
using RalvaNo.Core.Models;
using RalvaNo.Media.Compose;

namespace RalvaNo.App.ViewModels;

public sealed partial class AdvancedOutputViewModel : ObservableObject, IDisposable
{
    private readonly IAdvancedOutputHost _host;
    /// <summary>
    /// Debounces test card drawing: MarkCardsStale restarts it on each edit, so a burst of edits
    /// less than 300 ms apart produces a single render when it finally ticks.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _cardTimer;
    /// <summary>
    /// True only while Reload rebuilds the drafts; Edited, the TestCardOn branch of
    /// OnScreenPropertyChanged and the automatic slice pick in OnPropertyChanged all ignore changes
    /// while it is set.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Set around host calls that change outputs, so OnOutputsChanged ignores change events raised
    /// during them instead of reloading over the draft.
    /// </summary>
    private bool _applying;
    private bool _disposed;
    /// <summary>
    /// Set while SelectRow assigns SelectedScreen, so OnPropertyChanged does not replace the slice
    /// the caller asked for with the screen's first slice.
    /// </summary>
    private bool _selectingRow;
    /// <summary>
    /// While Rows is cleared and refilled, a bound list may write its selection back; the
    /// SelectedRow setter ignores writes while this is set.
    /// </summary>
    private bool _rebuildingRows;
    /// <summary>
    /// Ids of screens whose test card must be redrawn; filled by MarkCardsStale and Reload, and
    /// drained by RenderStaleCards and ShowCard.
    /// </summary>
    private readonly HashSet<OutputScreenId> _cardsStale = new();
    /// <summary>
    /// Host models as of the last Reload, kept in step by AddScreen and RemoveScreen; SameModels
    /// compares it with the host's current models to detect changes made outside the editor.
    /// </summary>
    private List<OutputScreenModel> _base = new();
    /// <summary>
    /// Grid size for SplitHere and SplitAcross, edited through SplitColumns and SplitRows; it
    /// starts at 2 columns by 1 row.
    /// </summary>
    private int _splitCols = 2, _splitRows = 1;

    public AdvancedOutputViewModel(IAdvancedOutputHost host)
    {
        _host = host;
        // Background priority lets input and layout work run before cards are drawn.
        _cardTimer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Background)
        { Interval = TimeSpan.FromMilliseconds(300) };
        _cardTimer.Tick += delegate { RenderStaleCards(); };

        // Each field reads from the selected slice or screen and writes through Field, which adds
        // the CanEdit check; a write that returns false rejects the typed value.
        InX = Field(() => SelectedSlice?.InX, v => EditSlice(s => s.InX = v!.Value));
        InY = Field(() => SelectedSlice?.InY, v => EditSlice(s => s.InY = v!.Value));
        // Input width and height below 2 are rejected; the null-forgiving Value is reached only
        // after the comparison has passed.
        InW = Field(() => SelectedSlice?.InW, v => v >= 2 && EditSlice(s => s.InW = v!.Value));
        InH = Field(() => SelectedSlice?.InH, v => v >= 2 && EditSlice(s => s.InH = v!.Value));
        // Output fields allow empty: clearing one sends null to SetOutField, which drops the
        // manual output window and goes back to the automatic fit.
        OutX = Field(() => SelectedSlice?.OutX, v => SetOutField(v, (r, x) => r with { X = x }), allowEmpty: true);
        OutY = Field(() => SelectedSlice?.OutY, v => SetOutField(v, (r, y) => r with { Y = y }), allowEmpty: true);
        // Null is accepted so the field can be cleared; any number below 1 is rejected before
        // SetOutField runs.
        OutW = Field(() => SelectedSlice?.OutW, v => v is null or >= 1 && SetOutField(v, (r, w) => r with { W = w }), allowEmpty: true);
        OutH = Field(() => SelectedSlice?.OutH, v => v is null or >= 1 && SetOutField(v, (r, h) => r with { H = h }), allowEmpty: true);
        // Clearing either screen side sends null to SetScreenSide, which clears both width and
        // height.
        ScreenW = Field(() => SelectedScreen?.ScreenWidth, v => SetScreenSide(v, true), allowEmpty: true);
        ScreenH = Field(() => SelectedScreen?.ScreenHeight, v => SetScreenSide(v, false), allowEmpty: true);

        // The assignment inside the condition stores the value and yields true, because the value
        // is already known to be at least 1; a value outside 1 to 16 is rejected and not stored.
        SplitColumns = new NumberField(() => _splitCols, v => v is >= 1 and <= 16 && (_splitCols = v!.Value) > 0);
        SplitRows = new NumberField(() => _splitRows, v => v is >= 1 and <= 16 && (_splitRows = v!.Value) > 0);
        // Loads the initial 2 and 1 into the split fields, which are not refreshed again by
        // Refresh.
        SplitColumns.Refresh();
        SplitRows.Refresh();
        // Any add, remove or clear of screens rebuilds the flat Rows list.
        Screens.CollectionChanged += OnScreensChanged;
        host.OutputsChanged += OnOutputsChanged;
        host.CanvasChanged += OnCanvasChanged;
        host.SlaveChanged += OnSlaveChanged;
        host.TestCardsChanged += OnTestCardsChanged;
        // Builds the drafts and the initial selection; it runs after all handlers are wired, so
        // its changes reach the bound UI.
        Reload();
    }

    public ObservableCollection<ScreenDraft> Screens { get; } = new();

    /// <summary>Tela e fatias numa lista só.</summary>
    public ObservableCollection<object> Rows { get; } = new();

    /// <summary>
    /// Bridges the single flat list to the screen and slice pair: a slice row selects the screen
    /// that owns it plus that slice, while a screen row selects the screen only.
    /// </summary>
    public object? SelectedRow
    {
        get => SelectedSlice ?? (object?)SelectedScreen;
        set
        {
            // Null and the current row are ignored, so refilling Rows or reselecting the same row
            // does not change the selection.
            if (_rebuildingRows || value is null || ReferenceEquals(value, SelectedRow)) return;
            if (value is ScreenDraft screen) SelectRow(screen, null);
            else if (value is SliceDraft slice)
            {
                // A slice that belongs to no screen in Screens is ignored.
                var owner = Screens.FirstOrDefault(s => s.Slices.Contains(slice));
                if (owner is not null) SelectRow(owner, slice);
            }
        }
    }

    public NumberField InX { get; }
    public NumberField InY { get; }
    public NumberField InW { get; }
    public NumberField InH { get; }
    public NumberField OutX { get; }
    public NumberField OutY { get; }
    public NumberField OutW { get; }
    public NumberField OutH { get; }
    public NumberField ScreenW { get; }
    public NumberField ScreenH { get; }
    public NumberField SplitColumns { get; }
    public NumberField SplitRows { get; }

    public int CanvasWidth => _host.ProgramWidth;
    public int CanvasHeight => _host.ProgramHeight;
    public bool IsReadOnly => _host.IsSlave;
    public bool CanEdit => !IsReadOnly;
    public bool CanEditSlice => CanEdit && SelectedSlice is not null;
    public bool CanEditScreen => CanEdit && SelectedScreen is not null;
    public bool TestCardOnAir => _host.TestCardOnAir;
    public bool Identifying => _host.Identifying;

    /// <summary>
    /// Radio button bindings: only a write of true acts, because unchecking one button happens as a
    /// side effect of checking another.
    /// </summary>
    public bool IsRotation0
    {
        get => SelectedSlice?.Rotation == 0;
        set { if (value) SetRotation(0); }
    }

    public bool IsRotation90
    {
        get => SelectedSlice?.Rotation == 90;
        set { if (value) SetRotation(90); }
    }

    public bool IsRotation180
    {
        get => SelectedSlice?.Rotation == 180;
        set { if (value) SetRotation(180); }
    }

    public bool IsRotation270
    {
        get => SelectedSlice?.Rotation == 270;
        set { if (value) SetRotation(270); }
    }

    public ProgramCompositor Program => _host.Program;

    [ObservableProperty] private ScreenDraft? _selectedScreen;
    [ObservableProperty] private SliceDraft? _selectedSlice;
    [ObservableProperty] private string _status = string.Empty;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ApplyCommand), nameof(CancelCommand))]
    private bool _isDirty;
    [ObservableProperty] private IReadOnlyList<StageRect> _inputRects = [];
    [ObservableProperty] private IReadOnlyList<StageRect> _outputRects = [];
    /// <summary>
    /// Index of SelectedSlice within the selected screen's slices, or -1 when either is missing;
    /// Refresh sets it.
    /// </summary>
    [ObservableProperty] private int _selectedSliceIndex = -1;
    /// <summary>
    /// Default output space until Refresh replaces it with the selected screen's design size.
    /// </summary>
    [ObservableProperty] private int _outputSpaceWidth = 1920;
    [ObservableProperty] private int _outputSpaceHeight = 1080;
    [ObservableProperty] private ScreenLayout? _previewLayout;
    [ObservableProperty] private IReadOnlyList<string> _warnings = [];
    [ObservableProperty] private FramePresenter? _frames;
    /// <summary>
    /// Replaced only when the host's list differs (see RefreshMonitors), so a bound picker is not
    /// reset needlessly.
    /// </summary>
    public IReadOnlyList<MonitorChoice> MonitorChoices { get; private set; } = [];

    partial void OnSelectedScreenChanged(ScreenDraft? value)
    {
        // Exactly the selected draft, matched by reference, gets IsCurrent; with no selection none
        // does.
        foreach (var s in Screens) s.IsCurrent = ReferenceEquals(s, value);
        Refresh();
    }

    partial void OnSelectedSliceChanged(SliceDraft? value) => Refresh();

    partial void OnIsDirtyChanged(bool value)
    {
        // Clears leftover messages such as "applied" as soon as a new edit starts; setting it
        // false leaves Status alone.
        if (value) Status = string.Empty;
    }

    public void Reload()
    {
        // Selection is remembered by id, because every draft object is replaced below.
        var selectedScreenId = SelectedScreen?.Id;
        var selectedSliceId = SelectedSlice?.Id;
        // Screens whose card was on before the reload; "was" keeps their models so only cards
        // whose drawing changed are redrawn afterwards.
        var stale = Screens.Where(s => s.TestCardOn).Select(s => s.Id).ToHashSet();
        var was = Screens.Where(s => s.TestCardOn).ToDictionary(s => s.Id, s => s.ToModel());
        _loading = true;
        try
        {
            // Snapshot used later by SameModels to detect changes made outside the editor.
            _base = [.. _host.ScreenModels()];
            // Old drafts are detached so their later changes can no longer mark the editor dirty.
            foreach (var d in Screens) Detach(d);
            Screens.Clear();
            foreach (var model in _base)
            {
                var d = new ScreenDraft(model)
                {
                    // Somente leitura: nenhum cartão de teste fica ligado.
                    TestCardOn = stale.Contains(model.Id) && !IsReadOnly,
                };
                Attach(d);
                Screens.Add(d);
            }
            // Telas que sumiram perdem o cartão de teste.
            foreach (var id in stale.Where(id => Screens.All(s => s.Id != id))) _host.ShowTestCard(id, null);
            // Falls back to the first screen and its first slice when the old ones no longer
            // exist.
            SelectedScreen = Screens.FirstOrDefault(s => s.Id == selectedScreenId) ?? Screens.FirstOrDefault();
            SelectedSlice = SelectedScreen?.Slices.FirstOrDefault(s => s.Id == selectedSliceId)
                            ?? SelectedScreen?.Slices.FirstOrDefault();
            // Assigned inside the loading block so the rebuild itself never counts as an edit.
            IsDirty = false;
        }
        finally { _loading = false; }
        // Runs after _loading is cleared, so the field values, rectangles and warnings match the
        // new drafts.
        Refresh();
        // Cartão só é regerado se o desenho da tela mudou.
        foreach (var d in Screens.Where(s => s.TestCardOn))
            if (!was.TryGetValue(d.Id, out var before) || !SameScreen(before, d.ToModel()))
                _cardsStale.Add(d.Id);
        // Renders at once instead of waiting for the timer tick.
        RenderStaleCards();
    }

    /// <summary>
    /// Only program flag, monitor size and label, title and keys decide whether a card needs
    /// redrawing; other draft fields are not compared.
    /// </summary>
    private static bool SameScreen(OutputScreenModel a, OutputScreenModel b) =>
        a.Program == b.Program && a.MonitorWidth == b.MonitorWidth && a.MonitorHeight == b.MonitorHeight
        && a.MonitorLabel == b.MonitorLabel && a.Title == b.Title && a.Keys.SameAs(b.Keys);

    public void Select(OutputScreenId id)
    {
        // Unknown ids are ignored and leave the selection as it is.
        var s = Screens.FirstOrDefault(s => s.Id == id);
        if (s is not null) SelectedScreen = s;
    }

    /// <summary>Seleciona uma linha da lista: a tela (no lugar dela) ou uma das suas fatias.</summary>
    public void SelectRow(ScreenDraft screen, SliceDraft? slice)
    {
        // A slice from another screen is dropped, so the screen row itself gets selected.
        if (slice is not null && !screen.Slices.Contains(slice)) slice = null;
        if (ReferenceEquals(screen, SelectedScreen) && ReferenceEquals(slice, SelectedSlice)) return;
        // The flag keeps OnPropertyChanged from auto-selecting the first slice; then the requested
        // slice, possibly null, is assigned.
        _selectingRow = true;
        try { SelectedScreen = screen; }
        finally { _selectingRow = false; }
        SelectedSlice = slice;
    }

    /// <summary>Reconstrói a lista achatada; não mexe nela se nada mudou.</summary>
    private void RebuildRows()
    {
        // Order is each screen followed by its slices, for example screen A, A's slices, screen B,
        // B's slices.
        var flat = new List<object>();
        foreach (var s in Screens) { flat.Add(s); flat.AddRange(s.Slices); }
        // Leaves Rows untouched when it already holds the same items in the same order, so a bound
        // selection is not disturbed.
        if (flat.SequenceEqual(Rows)) return;
        _rebuildingRows = true;
        try
        {
            Rows.Clear();
            foreach (var r in flat) Rows.Add(r);
        }
        finally { _rebuildingRows = false; }
        // After the refill the list needs the current row raised again to reselect it.
        OnPropertyChanged(nameof(SelectedRow));
    }

    private void OnScreensChanged(object? sender, NotifyCollectionChangedEventArgs e) => RebuildRows();

    private void OnOutputsChanged()
    {
        // Changes raised while the editor itself calls the host are skipped (see _applying).
        if (_applying || _disposed) return;
        // With no local edits, or in read only mode, the draft is simply replaced by the host's
        // state.
        if (IsReadOnly || !IsDirty) { Reload(); return; }
        // While editing, only monitor fit information is taken in; the draft's edits stay, and the
        // status warns when screen ids, program flags or keys differ from _base.
        TakeMonitors();
        // Editando e as saídas mudaram de fora: aplicar vai substituir.
        if (!SameModels(_host.ScreenModels(), _base))
            Status = "As saídas mudaram fora do editor: ao aplicar, o editor pergunta antes de substituir.";
    }

    private void OnCanvasChanged()
    {
        // After Dispose host events may still arrive until unhooked; they are ignored.
        if (_disposed) return;
        OnPropertyChanged(nameof(CanvasWidth));
        OnPropertyChanged(nameof(CanvasHeight));
        // A canvas size change alters the design sizes and fitted output windows, so everything
        // derived is recomputed and every shown card is queued.
        Refresh();
        MarkCardsStale(Screens);
    }

    private void OnSlaveChanged()
    {
        if (_disposed) return;
        OnPropertyChanged(nameof(IsReadOnly));
        OnPropertyChanged(nameof(CanEdit));
        // Entering read only mode discards the draft; leaving it keeps the current one.
        if (IsReadOnly)
        {
            // Somente leitura: descartar o rascunho local.
            foreach (var s in Screens) s.TestCardOn = false;
            Reload();
        }
        RefreshCommands();
    }

    private void OnTestCardsChanged()
    {
        if (_disposed) return;
        OnPropertyChanged(nameof(TestCardOnAir));
        OnPropertyChanged(nameof(Identifying));
    }

    /// <summary>
    /// Order sensitive and compares only id, program flag and keys: the same screens in another
    /// order count as different, while a title change does not.
    /// </summary>
    private static bool SameModels(IReadOnlyList<OutputScreenModel> a, IReadOnlyList<OutputScreenModel> b)
    {
        if (a.Count != b.Count) return false;
        for (var i = 0; i < a.Count; i++)
            if (a[i].Id != b[i].Id || a[i].Program != b[i].Program || !a[i].Keys.SameAs(b[i].Keys)) return false;
        return true;
    }

    /// <summary>
    /// Apply: confirms when outputs changed outside the editor, sends all drafts to the host, and
    /// on success reloads so the draft matches what was applied and IsDirty goes false.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanApply))]
    private void Apply()
    {
        if (IsReadOnly) return;
        if (!SameModels(_host.ScreenModels(), _base)
            && !_host.Confirm("Saída avançada", "As saídas mudaram enquanto você editava. Substituir?"))
            return;
        var models = Screens.Select(s => s.ToModel()).ToList();
        // The host may raise OutputsChanged while applying; the flag keeps that from reloading
        // over the draft mid-apply.
        _applying = true;
        string? message;
        try { message = _host.ApplyScreens(models); }
        finally { _applying = false; }
        // A non-null message is an error text: the draft and IsDirty are kept so the user can fix
        // and retry.
        if (message is not null) { Status = message; _host.StatusText = message; return; }
        Reload();
        Status = "Saídas aplicadas.";
        _host.StatusText = "Saída avançada: saídas aplicadas.";
    }

    /// <summary>
    /// Drives both Apply and Cancel; IsDirty changes refresh it through NotifyCanExecuteChangedFor.
    /// </summary>
    private bool CanApply() => IsDirty && !IsReadOnly;

    /// <summary>
    /// Reload replaces every draft with the host's state and clears IsDirty; the status is set
    /// afterwards because clearing IsDirty does not clear it.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanApply))]
    private void Cancel()
    {
        Reload();
        Status = "Alterações descartadas.";
    }

    /// <summary>
    /// Must be paired with Detach for every draft; slices added later get subscribed in
    /// OnSlicesChanged.
    /// </summary>
    private void Attach(ScreenDraft screen)
    {
        screen.PropertyChanged += OnScreenPropertyChanged;
        screen.Slices.CollectionChanged += OnSlicesChanged;
        foreach (var s in screen.Slices) s.PropertyChanged += OnSlicePropertyChanged;
    }

    private void Detach(ScreenDraft screen)
    {
        screen.PropertyChanged -= OnScreenPropertyChanged;
        screen.Slices.CollectionChanged -= OnSlicesChanged;
        foreach (var s in screen.Slices) s.PropertyChanged -= OnSlicePropertyChanged;
    }

    private void OnScreenPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not ScreenDraft screen) return;
        // Toggling a test card shows or clears it at once and is not an edit, so it never sets
        // IsDirty.
        if (e.PropertyName == nameof(ScreenDraft.TestCardOn)) { if (!_loading) ShowCard(screen); return; }
        // Nomes e resumos das linhas e da lista não contam como edição.
        if (e.PropertyName is nameof(ScreenDraft.Header) or nameof(ScreenDraft.Detail)
            or nameof(ScreenDraft.Number) or nameof(ScreenDraft.SlicesApply)
            or nameof(ScreenDraft.NotProgramText) or nameof(ScreenDraft.DefaultNdiName)
            or nameof(ScreenDraft.IsMonitorDestination) or nameof(ScreenDraft.IsNdiDestination)
            or nameof(ScreenDraft.Title) or nameof(ScreenDraft.MonitorFitLabel)
            or nameof(ScreenDraft.IsCurrent)) return;
        // Any other draft property counts as an edit of that screen.
        Edited(screen);
    }

    private void OnSlicesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Keeps slice subscriptions in step with the collection, so later slice edits still reach
        // Edited.
        if (e.OldItems is not null) foreach (SliceDraft s in e.OldItems) s.PropertyChanged -= OnSlicePropertyChanged;
        if (e.NewItems is not null) foreach (SliceDraft s in e.NewItems) s.PropertyChanged += OnSlicePropertyChanged;
        RebuildRows();
        // The owning screen is found by reference to its Slices collection, the event sender.
        var owner = Screens.FirstOrDefault(s => ReferenceEquals(s.Slices, sender));
        if (owner is not null) Edited(owner);
    }

    private void OnSlicePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Nome, "sai", "gira" e o número nas linhas e na lista não contam como edição.
        if (e.PropertyName is nameof(SliceDraft.DisplayName) or nameof(SliceDraft.Summary)
            or nameof(SliceDraft.HasOut) or nameof(SliceDraft.Turned)
            or nameof(SliceDraft.Number)) return;
        if (sender is SliceDraft slice)
        {
            // Linear search over all screens; a slice that belongs to none is ignored.
            var owner = Screens.FirstOrDefault(s => s.Slices.Contains(slice));
            if (owner is not null) Edited(owner);
        }
    }

    private void Edited(ScreenDraft screen)
    {
        // Changes made while Reload builds the drafts are not edits.
        if (_loading) return;
        IsDirty = true;
        // Only the selected screen's view is recomputed; edits to other screens affect nothing
        // shown.
        if (ReferenceEquals(screen, SelectedScreen)) Refresh();
        // Screens with a card on get a redraw on the next timer tick.
        if (screen.TestCardOn) MarkCardsStale([screen]);
    }

    // --- Monitor da tela selecionada + grade intuitiva ------------------------------------

    public string? SelectedMonitorId
    {
        // Read from the host, not from the draft: monitor choice is applied immediately rather
        // than on Apply.
        get => SelectedScreen is { } s ? _host.MonitorOf(s.Id) : null;
        set
        {
            // Setting null, or the monitor the screen already has, does nothing.
            if (value is null || SelectedScreen is not { } s || _host.MonitorOf(s.Id) == value) return;
            // The flag keeps the host's change event from reloading the draft; TakeMonitors then
            // pulls only the new fit information.
            _applying = true;
            try { _host.SetMonitor(s.Id, value); }
            finally { _applying = false; }
            TakeMonitors();
        }
    }

    /// <summary>Lê dali o jeito como cada tela deu certo no monitor (escala 1:1 ou reescala).</summary>
    private void TakeMonitors()
    {
        // Drafts are matched to fresh models by id; a draft with no matching model keeps its
        // current values.
        var fresh = _host.ScreenModels();
        foreach (var draft in Screens)
        {
            if (fresh.FirstOrDefault(f => f.Id == draft.Id) is { } m) draft.TakeModel(m);
        }
        // O cartão de teste é o mesmo traçado em escala real: tem de refazer no monitor novo.
        MarkCardsStale(Screens);
        Refresh();
    }

    private void RefreshMonitors()
    {
        var choices = _host.MonitorChoices;
        // Replaced only when the choices differ, so a bound picker keeps its selection; the
        // selected id and shared text are raised every time.
        if (!choices.SequenceEqual(MonitorChoices))
        {
            MonitorChoices = choices;
            OnPropertyChanged(nameof(MonitorChoices));
        }
        OnPropertyChanged(nameof(SelectedMonitorId));
        OnPropertyChanged(nameof(SharedMonitorText));
    }

    /// <summary>Aviso quando outras telas estão no mesmo monitor da tela selecionada.</summary>
    public string? SharedMonitorText
    {
        // Returns null for no selection, an NDI screen or a screen with no monitor; otherwise it
        // lists the titles of the other non NDI screens on the same monitor, or null when there
        // are none.
        get
        {
            if (SelectedScreen is not { } s || s.Ndi || _host.MonitorOf(s.Id) is not { } mine) return null;
            var others = Screens.Where(o => !ReferenceEquals(o, s) && !o.Ndi && _host.MonitorOf(o.Id) == mine)
                .Select(o => o.Title).ToList();
            return others.Count == 0 ? null
                : "Mesmo monitor de " + string.Join(", ", others) + ": escolha um monitor para cada saída que vai ficar ligada.";
        }
    }

    public bool CanAddScreen => CanEdit && _host.CanAddScreen;
    public bool CanRemoveScreen => CanEdit && SelectedScreen is { } s && _host.CanRemoveScreen(s.Id);

    [RelayCommand]
    private void AddScreen()
    {
        // The host adds the screen immediately, outside the draft and Apply.
        if (!CanAddScreen) return;
        var before = Screens.Select(s => s.Id).ToHashSet();
        _applying = true;
        string? message;
        try { message = _host.AddScreen(); }
        finally { _applying = false; }
        if (message is not null) { Status = message; return; }
        // As telas novas entram no rascunho sem mexer nas que já estão sendo editadas.
        foreach (var model in _host.ScreenModels().Where(m => Screens.All(s => s.Id != m.Id)))
        {
            var d = new ScreenDraft(model);
            Attach(d);
            Screens.Add(d);
            _base.Add(model);
        }
        // The first draft whose id was not present before the call becomes selected.
        var fresh = Screens.FirstOrDefault(s => !before.Contains(s.Id));
        if (fresh is not null) SelectedScreen = fresh;
        Status = "Tela nova: escolha o monitor dela abaixo (ou NDI) e desenhe as fatias.";
        Refresh();
    }

    /// <summary>Liga ou desliga o modo de saída avançada.</summary>
    public bool UseAdvancedOutput
    {
        // Read and written straight through the host; unlike slice edits it takes effect without
        // Apply.
        get => _host.AdvancedOutputMode;
        set
        {
            // Read only mode and writing the current value are no-ops; _applying keeps the host's
            // change event from reloading the draft.
            if (value == _host.AdvancedOutputMode || !CanEdit) return;
            _applying = true;
            try { _host.AdvancedOutputMode = value; }
            finally { _applying = false; }
            OnPropertyChanged(nameof(UseAdvancedOutput));
        }
    }

    [RelayCommand]
    private void RemoveScreen()
    {
        // Removal goes straight to the host after confirmation, not through Apply.
        if (CanRemoveScreen is not true || SelectedScreen is not { } screen) return;
        if (!_host.Confirm("Remover tela",
                "Remover a " + screen.Title + "? A saída e as fatias dela saem do projeto."))
            return;
        var title = screen.Title;
        _applying = true;
        string? message;
        try { message = _host.RemoveScreen(screen.Id); }
        finally { _applying = false; }
        if (message is not null) { Status = message; return; }
        // A card shown for the removed screen is cleared, because the draft is about to disappear.
        if (screen.TestCardOn) _host.ShowTestCard(screen.Id, null);
        var index = Screens.IndexOf(screen);
        Detach(screen);
        Screens.Remove(screen);
        _base.RemoveAll(m => m.Id == screen.Id);
        // Selects the neighbour at the same position: removing index 2 of 3 leaves count 2 and
        // selects index 1; removing the last screen gives Min(0, -1) = -1 and ElementAtOrDefault
        // returns null.
        SelectedScreen = Screens.ElementAtOrDefault(Math.Min(index, Screens.Count - 1));
        // Monitor fit for the remaining screens can change after removal, so it is read again and
        // the cards queued.
        TakeMonitors();
        Status = title + " removida.";
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // When the screen changes outside Reload and SelectRow, a slice that does not belong to
        // the new screen is replaced by its first slice, or null when it has none.
        if (e.PropertyName == nameof(SelectedScreen) && !_loading && !_selectingRow
            && SelectedScreen is { } s
            && (SelectedSlice is null || !s.Slices.Contains(SelectedSlice)))
            SelectedSlice = s.Slices.FirstOrDefault();
        // A linha selecionada acompanha a tela e a fatia selecionadas.
        if (e.PropertyName is nameof(SelectedScreen) or nameof(SelectedSlice))
            OnPropertyChanged(nameof(SelectedRow));
    }

    /// <summary>
    /// Recomputes everything derived from the selected screen and slice; it runs after selection
    /// changes, edits of the selected screen, canvas changes and monitor changes.
    /// </summary>
    private void Refresh()
    {
        RefreshMonitors();
        OnPropertyChanged(nameof(CanAddScreen));
        OnPropertyChanged(nameof(CanRemoveScreen));
        OnPropertyChanged(nameof(UseAdvancedOutput));
        var screen = SelectedScreen;
        var cw = CanvasWidth;
        var ch = CanvasHeight;
        // Without a selected screen the design space is the canvas.
        var (dw, dh) = screen?.DesignSize(cw, ch) ?? (cw, ch);
        // Clamped to at least 1 for the bound stage.
        OutputSpaceWidth = Math.Max(1, dw);
        OutputSpaceHeight = Math.Max(1, dh);
        PreviewLayout = screen?.Layout(dw, dh);
        var input = new List<StageRect>();
        var output = new List<StageRect>();
        if (screen is not null)
        {
            foreach (var s in screen.Slices)
            {
                // A slice turned by 90 or 270 shows its input swapped, so a 400 × 300 input covers
                // 300 × 400 on screen.
                var onScreen = s.Turned ? (w: s.InH, h: s.InW) : (w: s.InW, h: s.InH);
                // With no manual output window the automatic fit is shown instead.
                var r = s.Out ?? FittedOut(s, dw, dh);
                // The input rectangle carries the manual output size as seen from the input side,
                // swapped when turned; it is null when the output is automatic.
                var projected = s.Out is { } o ? (s.Turned ? (w: o.H, h: o.W) : (w: o.W, h: o.H)) : ((int w, int h)?)null;
                input.Add(new StageRect(s.In, s.DisplayName, s.Enabled, false, projected?.w, projected?.h));
                // The output rectangle is flagged as automatic when the slice has no manual output
                // and carries the slice's on-screen size.
                output.Add(new StageRect(r, s.DisplayName, s.Enabled, !s.HasOut, onScreen.w, onScreen.h));
            }
        }
        InputRects = input;
        OutputRects = output;
        // -1 when either screen or slice is missing.
        SelectedSliceIndex = screen is not null && SelectedSlice is not null
            ? screen.Slices.IndexOf(SelectedSlice) : -1;
        // Reloads every edit field from the current selection so typed but uncommitted text is
        // replaced.
        foreach (var field in new[] { InX, InY, InW, InH, OutX, OutY, OutW, OutH, ScreenW, ScreenH }) field.Refresh();
        Warnings = BuildWarnings(screen, SelectedSlice, cw, ch, dw, dh);
        OnPropertyChanged(nameof(IsRotation0));
        OnPropertyChanged(nameof(IsRotation90));
        OnPropertyChanged(nameof(IsRotation180));
        OnPropertyChanged(nameof(IsRotation270));
        RefreshCommands();
    }

    // --- Comandos da UI (campos "click and type", lista de fatias) --------------------------

    private void RefreshCommands()
    {
        OnPropertyChanged(nameof(CanEditSlice));
        OnPropertyChanged(nameof(CanEditScreen));
        OnPropertyChanged(nameof(CanUseMonitorSize));
        ApplyCommand.NotifyCanExecuteChanged();
        CancelCommand.NotifyCanExecuteChanged();
    }

    /// <summary>"Ajustar na tela": a fatia inteira, sem cortar.</summary>
    private static PixelRect FittedOut(SliceDraft s, int dw, int dh)
    {
        // Fits the whole input, swapped when turned, into the design space without cropping;
        // SliceMath.Fit chooses position and size from these four numbers.
        var (x, y, w, h) = SliceMath.Fit(s.Turned ? s.InH : s.InW, s.Turned ? s.InW : s.InH, dw, dh);
        return new PixelRect(x, y, w, h);
    }

    private List<string> BuildWarnings(ScreenDraft? screen, SliceDraft? slice, int cw, int ch, int dw, int dh)
    {
        var list = new List<string>();
        if (screen is null) return list;
        // The returned messages are recomputed on every Refresh, and the slice checks run only
        // when slices take effect on this screen.
        if (screen.NotProgramText is { } not_) list.Add(not_ + " (só no Programa).");
        if (slice is not null && screen.SlicesApply)
        {
            // For example InX 1800 with InW 200 on a 1920 wide canvas ends at 2000, past the right
            // edge.
            if (slice.InX < 0 || slice.InY < 0 || slice.InX + slice.InW > cw || slice.InY + slice.InH > ch)
                list.Add("A entrada passa do projeto: a parte de fora fica preta.");
            var d = slice.ToSlice();
            // Planned as enabled so a disabled slice still gets its geometry checked; a separate
            // warning reports that it is disabled.
            d.Enabled = true;
            var plan = SliceMath.Plan(ScreenLayout.From([d], dw, dh), cw, ch, dw, dh);
            // One draw means the slice maps to the screen; no draw means its input lies entirely
            // outside the canvas.
            if (plan.Draws.Count == 1)
            {
                var dr = plan.Draws[0];
                if (dr.X0 < 0 || dr.Y0 < 0 || dr.X1 > dw || dr.Y1 > dh) list.Add("A saída passa da tela: a parte de fora não aparece.");
                if (!dr.Exact) list.Add("Fatia fora de 1:1: a imagem é reescalada (não fica pixel a pixel).");
            }
            else list.Add("A entrada fica toda fora do projeto: a fatia não mostra nada.");
            if (!slice.Enabled) list.Add("Fatia desligada: não é desenhada.");
        }
        // Tela no monitor com tamanho pedido ≠ resolução: escala diferente de 1.
        if (!screen.Ndi && screen.ScreenWidth is > 0 and { } sw && screen.ScreenHeight is > 0 and { } sh
            && screen.Model.MonitorWidth > 0 && (sw != screen.Model.MonitorWidth || sh != screen.Model.MonitorHeight)
            && screen.Layout(dw, dh) is { } layout)
            list.Add(OutputFit.Describe(cw, ch, layout, screen.Model.MonitorWidth,
                screen.Model.MonitorHeight, screen.MonitorFitLabel).Item3);
        // NDI screens get the warning that OutputScreenKeys.NdiWarning returns for their output
        // size and the program frame rate, if any.
        if (screen.Ndi)
        {
            var (w, h) = screen.OutputSize(cw, ch);
            if (OutputScreenKeys.NdiWarning(w, h, _host.ProgramFps) is { } ndi) list.Add(ndi);
        }
        if (!_host.GpuOn && screen.Slices.Count > 0 && screen.SlicesApply)
            list.Add("GPU desligada: as fatias são desenhadas pela CPU (mais lento, não fica pixel a pixel).");
        return list;
    }

    /// <summary>
    /// Wraps every editor field so all writes are refused in read only mode before the specific
    /// write runs.
    /// </summary>
    private NumberField Field(Func<int?> read, Func<int?, bool> write, bool allowEmpty = false)
        => new(read, v => CanEdit && write(v), allowEmpty);

    /// <summary>
    /// Returns false without calling edit when no slice is selected or editing is not allowed, so
    /// the field rejects the value.
    /// </summary>
    private bool EditSlice(Action<SliceDraft> edit)
    {
        if (!CanEditSlice || SelectedSlice is not { } s) return false;
        edit(s);
        return true;
    }

    /// <summary>Mexe um campo da saída: 'null' volta ao ajuste automático; sem campo editado vale a janela ajustada.</summary>
    private bool SetOutField(int? value, Func<PixelRect, int, PixelRect> set)
    {
        // Starts from the manual output window or, when there is none, the fitted one: with a
        // fitted window of (0, 0, 1920, 1080), typing X = 100 stores a manual window (100, 0,
        // 1920, 1080).
        if (!CanEditSlice || SelectedSlice is not { } s || SelectedScreen is not { } screen) return false;
        if (value is null) { s.SetOut(null); return true; }
        // Same design size Refresh uses, so the starting rectangle matches the one on the stage.
        var (dw, dh) = screen.DesignSize(CanvasWidth, CanvasHeight);
        var current = s.Out ?? FittedOut(s, dw, dh);
        s.SetOut(set(current, value.Value));
        return true;
    }

    private bool SetScreenSide(int? value, bool isWidth)
    {
        // Null clears both sides so the screen goes back to its default size.
        if (!CanEditScreen || SelectedScreen is not { } s) return false;
        if (value is null)
        {
            s.ScreenWidth = null;
            s.ScreenHeight = null;
            return true;
        }
        // Values outside 2 to 16384 are rejected.
        if (value is < 2 or > 16384) return false;
        // When only one side was set before, the other is pinned to the current output size:
        // typing width 1280 on a screen whose output is 1920 × 1080 and has no height stores 1280
        // × 1080.
        var (w, h) = s.OutputSize(CanvasWidth, CanvasHeight);
        if (isWidth)
        {
            if (s.ScreenHeight is null) s.ScreenHeight = h;
            s.ScreenWidth = value;
        }
        else
        {
            if (s.ScreenWidth is null) s.ScreenWidth = w;
            s.ScreenHeight = value;
        }
        return true;
    }

    private void SetRotation(int degrees)
    {
        // Choosing the current rotation does nothing.
        if (!CanEditSlice || SelectedSlice is not { } s || s.Rotation == degrees) return;
        // Girar 90/270 troca os lados da caixa: a janela de saída acompanha para a escala manter.
        var turnedBefore = s.Turned;
        s.Rotation = degrees;
        // Going between 0/180 and 90/270 swaps a manual window's sides, so a 400 × 300 window
        // becomes 300 × 400 and the scale stays the same; 90 to 270 leaves it alone.
        if (turnedBefore != s.Turned && s.Out is { } r) s.SetOut(r with { W = r.H, H = r.W });
    }

    /// <summary>Arraste na prancheta. <paramref name="output"/> escolhe a coluna das saídas.</summary>
    public void SetSliceRect(int index, PixelRect rect, bool output)
    {
        // Out of range indexes and read only mode are ignored.
        if (!CanEdit || SelectedScreen is not { } screen || index < 0 || index >= screen.Slices.Count) return;
        var slice = screen.Slices[index];
        // Dragging a slice that is not selected selects it first, so the fields show the slice
        // being moved.
        if (!ReferenceEquals(slice, SelectedSlice)) SelectedSlice = slice;
        // The output column sets the manual output window; the input column sets the input
        // rectangle.
        if (output) slice.SetOut(rect);
        else slice.SetIn(rect);
    }

    public void SelectSliceAt(int index)
    {
        // Out of range indexes leave the selection unchanged.
        if (SelectedScreen is not { } s || index < 0 || index >= s.Slices.Count) return;
        SelectedSlice = s.Slices[index];
    }

    /// <summary>
    /// AddSlice is refused when slices don't apply to this screen or it already has 64 slices; the
    /// new slice is shifted 20 pixels from the previous one and selected.
    /// </summary>
    [RelayCommand]
    private void AddSlice()
    {
        if (!CanEditScreen || SelectedScreen is not { } screen) return;
        if (!screen.SlicesApply) { Status = screen.NotProgramText + ": mude a saída para Programa primeiro."; return; }
        if (screen.Slices.Count >= 64) { Status = $"No máximo {64} fatias por tela."; return; }
        var cw = CanvasWidth;
        var ch = CanvasHeight;
        // Primeira fatia de uma tela sem tamanho: a tela fica do tamanho do monitor (ou do projeto).
        if (screen.Slices.Count == 0 && screen.ScreenWidth is null)
        {
            (screen.ScreenWidth, screen.ScreenHeight) = !screen.Ndi && screen.Model.MonitorWidth > 0
                ? (screen.Model.MonitorWidth, screen.Model.MonitorHeight) : (cw, ch);
        }
        var (dw, dh) = screen.DesignSize(cw, ch);
        var slice = SliceLayouts.First(cw, ch, dw, dh);
        if (screen.Slices.LastOrDefault() is { } last)
        {
            // Fatia nova cai deslocada da última.
            slice.InX = last.InX + 20;
            slice.InY = last.InY + 20;
            // The previous slice's fitted window is used when it has no manual one, so the offset
            // is from what is on screen.
            slice.OutX = (last.Out ?? FittedOut(last, dw, dh)).X + 20;
            slice.OutY = (last.Out ?? FittedOut(last, dw, dh)).Y + 20;
        }
        var draft = new SliceDraft(slice);
        screen.Slices.Add(draft);
        SelectedSlice = draft;
    }

    /// <summary>
    /// The copy gets a new id and no name, sits right after the original and is shifted 20 pixels
    /// on input.
    /// </summary>
    [RelayCommand]
    private void DuplicateSlice()
    {
        if (!CanEditSlice || SelectedScreen is not { } screen || SelectedSlice is not { } s) return;
        if (screen.Slices.Count >= 64) { Status = $"No máximo {64} fatias por tela."; return; }
        var copy = s.ToSlice();
        copy.Id = Guid.NewGuid();
        copy.Name = null;             // o nome genérico recalcula para a cópia, não copia o original
        copy.InX += 20;
        copy.InY += 20;
        // The output is shifted only when the original has a manual position; an automatic one
        // stays automatic.
        if (copy.OutX is not null && copy.OutY is not null)
        {
            copy.OutX += 20;
            copy.OutY += 20;
        }
        var draft = new SliceDraft(copy);
        screen.Slices.Insert(screen.Slices.IndexOf(s) + 1, draft);
        SelectedSlice = draft;
    }

    /// <summary>
    /// After removal the slice now at the same position is selected, or the last one when the
    /// removed slice was last, or null when none remain.
    /// </summary>
    [RelayCommand]
    private void RemoveSlice()
    {
        if (!CanEditSlice || SelectedScreen is not { } screen || SelectedSlice is not { } s) return;
        var index = screen.Slices.IndexOf(s);
        screen.Slices.Remove(s);
        SelectedSlice = screen.Slices.Count == 0
            ? null : screen.Slices[Math.Min(index, screen.Slices.Count - 1)];
    }

    [RelayCommand]
    private void MoveSliceUp() => MoveSlice(-1);

    [RelayCommand]
    private void MoveSliceDown() => MoveSlice(1);

    /// <summary>
    /// Moves the selected slice one place up (-1) or down (+1); moves past either end are ignored.
    /// </summary>
    private void MoveSlice(int step)
    {
        if (!CanEditSlice || SelectedScreen is not { } screen || SelectedSlice is not { } s) return;
        var index = screen.Slices.IndexOf(s);
        var target = index + step;
        if (target < 0 || target >= screen.Slices.Count) return;
        screen.Slices.Move(index, target);
        Refresh();
    }

    /// <summary>A janela de saída passa a ter o tamanho 1:1 da entrada, na mesma posição.</summary>
    [RelayCommand]
    private void OutFromIn()
    {
        // Keeps the current output position, manual or fitted, and sets the size
        // SliceLayouts.OneToOne gives for the slice.
        if (!CanEditSlice || SelectedScreen is not { } screen || SelectedSlice is not { } s) return;
        var (dw, dh) = screen.DesignSize(CanvasWidth, CanvasHeight);
        var current = s.Out ?? FittedOut(s, dw, dh);
        var (iw, ih) = SliceLayouts.OneToOne(s.ToSlice());
        s.SetOut(new PixelRect(current.X, current.Y, iw, ih));
    }

    [RelayCommand]
    private void InFromOut()
    {
        if (!CanEditSlice || SelectedScreen is not { } screen || SelectedSlice is not { } s) return;
        var (dw, dh) = screen.DesignSize(CanvasWidth, CanvasHeight);
        var out_ = s.Out ?? FittedOut(s, dw, dh);
        s.SetIn(new PixelRect(s.InX, s.InY, s.Turned ? out_.H : out_.W, s.Turned ? out_.W : out_.H));
    }

    /// <summary>
    /// Sets the requested screen size to the monitor resolution; CanUseMonitorSize excludes NDI
    /// screens and unknown monitor sizes.
    /// </summary>
    [RelayCommand]
    private void ScreenToMonitor()
    {
        if (CanUseMonitorSize is not true || SelectedScreen is not { } screen) return;
        screen.ScreenWidth = screen.Model.MonitorWidth;
        screen.ScreenHeight = screen.Model.MonitorHeight;
    }

    public bool CanUseMonitorSize => CanEditScreen is true && SelectedScreen is { Ndi: false } s
                                     && s.Model is { MonitorWidth: > 0 };

    /// <summary>
    /// Marks the screen to show the program; like other draft edits it takes effect on Apply.
    /// </summary>
    [RelayCommand]
    private void SwitchToProgram()
    {
        // LED não vai para o Programa.
        if (!CanEditScreen || SelectedScreen is not { } screen || screen.IsLed) return;
        screen.Program = true;
        Status = screen.Title + " vai mostrar o Programa ao aplicar.";
    }

    /// <summary>Divide a tela selecionada numa grade cols × rows (com o tamanho da própria tela).</summary>
    [RelayCommand]
    private void SplitHere()
    {
        // Both split fields are committed first; an invalid value stops the split with a status
        // message.
        if (!CanEditScreen || SelectedScreen is not { } screen || !CommitSplitFields()) return;
        if (!screen.SlicesApply) { Status = screen.NotProgramText + ": mude a saída para Programa primeiro."; return; }
        // Existing slices are replaced only after confirmation.
        if (screen.Slices.Count > 0 && !_host.Confirm("Dividir em fatias",
                $"Trocar as {screen.Slices.Count} fatia(s) de {screen.Title} por {_splitCols} × {_splitRows}?")) return;
        var cw = CanvasWidth;
        var ch = CanvasHeight;
        if (screen.ScreenWidth is null)
        {
            (screen.ScreenWidth, screen.ScreenHeight) = !screen.Ndi && screen.Model.MonitorWidth > 0
                ? (screen.Model.MonitorWidth, screen.Model.MonitorHeight) : (cw, ch);
        }
        // Only the design width is passed to SliceLayouts.Flow along with the canvas and grid.
        var (dw, _) = screen.DesignSize(cw, ch);
        var created = SliceLayouts.Flow(cw, ch, _splitCols, _splitRows, dw);
        screen.Slices.Clear();
        foreach (var s in created) screen.Slices.Add(new SliceDraft(s));
        SelectedSlice = screen.Slices.FirstOrDefault();
        Status = $"{screen.Title}: {created.Count} fatias de {created[0].InW} × {created[0].InH} em 1:1.";
    }

    /// <summary>Parede com mais de uma tela: uma fatia por tela, em ordem, cada tela com o próprio tamanho.</summary>
    [RelayCommand]
    private void SplitAcross()
    {
        // Needs at least one screen; the grid is cut from the canvas and the cells go to the
        // screens in list order.
        if (!CanEdit || Screens.Count == 0 || !CommitSplitFields()) return;
        var cw = CanvasWidth;
        var ch = CanvasHeight;
        var created = SliceMath.Split(cw, ch, _splitCols, _splitRows);
        // Only as many cells as screens are used: a 2 × 2 grid on 3 screens fills 3 screens and
        // leaves 1 cell spare; a 2 × 1 grid on 3 screens leaves the third screen untouched.
        var used = Math.Min(created.Count, Screens.Count);
        var withSlices = Screens.Take(used).Count(s => s.Slices.Count > 0);
        if (withSlices > 0 && !_host.Confirm("Distribuir pelas telas",
                $"Trocar as fatias de {withSlices} tela(s) por {used} fatia(s) de {created[0].InW} × {created[0].InH}, uma por tela?")) return;
        for (int i = 0; i < used; i++)
        {
            var screen = Screens[i];
            var slice = created[i];
            // Each screen shows the program, except LED screens, and takes its cell's size so the
            // slice is 1:1.
            if (!screen.IsLed) screen.Program = true;
            screen.ScreenWidth = slice.InW;
            screen.ScreenHeight = slice.InH;
            screen.Slices.Clear();
            screen.Slices.Add(new SliceDraft(slice));
        }
        SelectedSlice = SelectedScreen?.Slices.FirstOrDefault();
        var spare = created.Count - used;
        Status = spare > 0
            ? $"{used} fatia(s) distribuídas; {spare} ficaram sem tela (crie mais saídas na aba Saídas)."
            : $"{used} fatia(s) distribuídas, uma por tela.";
    }

    private bool CommitSplitFields()
    {
        // Short-circuits: when columns fail, rows are not committed.
        if (SplitColumns.Commit() && SplitRows.Commit()) return true;
        Status = "Dividir: use de 1 a 16 colunas e linhas.";
        return false;
    }

    /// <summary>Liga/desliga o número grande por cima das telas nas saídas ligadas (é do app, não do editor).</summary>
    [RelayCommand]
    private void Identify()
    {
        // A second click turns identify off without asking; turning it on needs confirmation.
        if (_host.Identifying) { _host.SetIdentify(false); return; }
        if (!_host.Confirm("Identificar saídas",
                "Aparece nas saídas ligadas, inclusive no LED, até você clicar de novo em Identificar saídas. Mostrar o número de cada saída?"))
            return;
        _host.SetIdentify(true);
    }

    private void MarkCardsStale(IEnumerable<ScreenDraft> screens)
    {
        var any = false;
        // Screens without a card on are skipped; the timer restarts only when at least one was
        // queued.
        foreach (var s in screens.Where(s => s.TestCardOn)) { _cardsStale.Add(s.Id); any = true; }
        if (!any) return;
        _cardTimer.Stop();
        _cardTimer.Start();
    }

    private void RenderStaleCards()
    {
        _cardTimer.Stop();
        // Iterates a copy because ShowCard removes ids from the set; ids of screens no longer in
        // Screens are dropped.
        foreach (var id in _cardsStale.ToList())
        {
            if (Screens.FirstOrDefault(s => s.Id == id) is { } screen) ShowCard(screen);
        }
        _cardsStale.Clear();
    }

    private void ShowCard(ScreenDraft screen)
    {
        _cardsStale.Remove(screen.Id);
        // With the card off, in read only mode or after Dispose, the host is asked to show no card
        // for this screen.
        if (!screen.TestCardOn || IsReadOnly || _disposed) { _host.ShowTestCard(screen.Id, null); return; }
        try { _host.ShowTestCard(screen.Id, ScreenTestCard.Render(CardSpec(screen))); }
        catch (Exception ex)
        {
            // Um cartão que não desenha só desliga esse cartão.
            Status = "Não foi possível desenhar o cartão de teste: " + ex.Message;
            // This re-enters OnScreenPropertyChanged, which calls ShowCard again and clears this
            // screen's card.
            screen.TestCardOn = false;
        }
    }

    /// <summary>
    /// Builds the card description: the card size comes from the screen's output size, and each
    /// enabled slice, up to 64, is planned into that card size.
    /// </summary>
    internal TestCardSpec CardSpec(ScreenDraft screen)
    {
        var cw = CanvasWidth;
        var ch = CanvasHeight;
        var (ow, oh) = screen.OutputSize(cw, ch);
        var (cardW, cardH) = ScreenTestCard.CardSize(ow, oh);
        var draws = new List<SliceDraw>();
        var outputs = new List<string>();
        // A escala sai do mesmo traçado que o compositor vai usar,
        // para o cartão mostrar a conta real e não a aproximação do editor.
        double scale = 1;
        bool scaled = false;
        if (screen.SlicesApply)
        {
            var (dw, dh) = screen.DesignSize(cw, ch);
            foreach (var s in screen.Slices.Where(s => s.Enabled).Take(64).ToList())
            {
                var plan = SliceMath.Plan(ScreenLayout.From([s.ToSlice()], dw, dh),
                    cw, ch, cardW, cardH);
                // Cada fatia é planejada sozinha: fica a escala da última.
                scale = plan.Scale;
                scaled = plan.Scaled;
                // A slice whose input lies entirely outside the canvas adds no draw and no label.
                if (plan.Draws.Count == 0) continue;
                draws.Add(plan.Draws[0]);
                var out_ = s.Out ?? FittedOut(s, dw, dh);
                outputs.Add(ScreenTestCard.SliceName(s.ToSlice(), s.Number, out_.X, out_.Y));
            }
        }
        // The destination label is the NDI name, or its default when blank, or the monitor label,
        // or "sem monitor".
        var dest = screen.Ndi ? "NDI '" + (string.IsNullOrWhiteSpace(screen.NdiName) ? screen.DefaultNdiName : screen.NdiName.Trim()) + "'"
            : screen.Model.MonitorLabel ?? "sem monitor";
        var footer = $"{screen.Title} · {ow} × {oh} · {dest}";
        // With no draws the card carries no plan.
        return new TestCardSpec(cardW, cardH, footer,
            draws.Count == 0 ? null : new ScreenPlan(cardW, cardH, scale, scaled, draws),
            outputs, null);
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (_disposed) return;
        _disposed = true;
        // Stops pending card renders before the handlers are removed.
        _cardTimer.Stop();
        _host.OutputsChanged -= OnOutputsChanged;
        _host.CanvasChanged -= OnCanvasChanged;
        _host.SlaveChanged -= OnSlaveChanged;
        _host.TestCardsChanged -= OnTestCardsChanged;
        foreach (var s in Screens)
        {
            Detach(s);
            // Cards shown for this editor are cleared, and identify mode is turned off.
            if (s.TestCardOn) _host.ShowTestCard(s.Id, null);
        }
        if (_host.Identifying) _host.SetIdentify(false);
        // Frames is disposed and set to null, raising a change so bindings drop it.
        Frames?.Dispose();
        Frames = null;
    }
}
