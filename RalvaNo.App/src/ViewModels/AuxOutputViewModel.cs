using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalvaNo.App.Composite;
using RalvaNo.App.Services;
using RalvaNo.Core.Models;
using RalvaNo.Core.Sync;
using RalvaNo.Media;
using RalvaNo.Media.Compose;

namespace RalvaNo.App.ViewModels;

/// <summary>
/// An aux output: a detachable screen you can point at another monitor or
/// send as an NDI source. It has its own picture, independent of the LED:
/// a multiview of the inputs (with optional decks and labels), a single
/// chosen input, or the program itself.
/// </summary>
public sealed partial class AuxOutputViewModel : ObservableObject
{
    /// <summary>The width of the small stream shown while hovering.</summary>
    public const int HoverWidth = 480;

    private readonly MainViewModel _main;
    private readonly SwitcherViewModel? _switcher;
    private readonly Dispatcher _dispatcher;
    private readonly DispatcherTimer _refresh;
    private readonly MultiviewSource _source = new();
    private bool _loading;
    private string _overlayKey = string.Empty;
    private ProgramCompositor? _multiview, _hoverCompositor;
    private IDisposable? _programSub, _previewSub;
    private bool _hovering;
    private bool _windowShown;
    private AuxOutputMode _mode;          // remembered across the program flip
    private OutputScreenKeys _screen = new();   // the destination: the monitor, or an NDI source
    private NdiOutputScreen? _ndi;
    private string? _ndiError;            // set once when NDI can't start; cleared on toggle-on

    /// <summary>An additional output number.</summary>
    public AuxOutputViewModel(MainViewModel main, SwitcherViewModel switcher, Dispatcher dispatcher, Guid? id = null)
        : this(main, dispatcher, id, switcher)
    {
    }

    /// <summary>An output without a switcher (for instance while the project
    /// is still loading).</summary>
    internal AuxOutputViewModel(MainViewModel main, Dispatcher dispatcher, Guid? id)
        : this(main, dispatcher, id, switcher: null)
    { }

    private AuxOutputViewModel(MainViewModel main, Dispatcher dispatcher, Guid? id, SwitcherViewModel? switcher)
    {
        _main = main;
        _switcher = switcher;
        _dispatcher = dispatcher;
        Id = id;
        if (switcher is not null)
        {
            _source.ProgramTap = switcher.ProgramCompositor.Output;
            _source.PreviewTap = switcher.PreviewCompositor.Output;
        }
        _refresh = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(250)
        };
        _refresh.Tick += (_, _) => RefreshTiles();
    }

    /// <summary>The output's id in the project.</summary>
    public Guid? Id { get; }

    /// <summary>An output created beside the normal one: only those carry an id.</summary>
    public bool IsExtra => Id is not null;

    /// <summary>The aux output's number: how the buttons are told apart.
    /// The screen's name stands in when it has one.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Title), nameof(SectionTitle),
        nameof(ToolbarText), nameof(ToolbarToolTip), nameof(DefaultNdiName))]
    private int _number = 2;
    [ObservableProperty] private int _columns = 4;
    [ObservableProperty] private bool _showDecks = true;
    [ObservableProperty] private bool _showLabels = true;
    [ObservableProperty] private bool _topmost = true;
    [ObservableProperty] private string _statusText = "Saída 2: desligada";
    /// <summary>The screen's own name: it titles the window and its button.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Title), nameof(SectionTitle),
        nameof(ToolbarText), nameof(ToolbarToolTip))]
    private string _name = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ToolbarText))]
    private bool _isActive;
    [ObservableProperty] private AuxView _view;
    [ObservableProperty] private MediaItemViewModel? _selectedInput;
    [ObservableProperty] private MonitorInfo? _selectedMonitor;
    [ObservableProperty] private bool _autoOpen;

    // The window's picture goes straight from the compositor to the screen
    // through a FramePresenter.
    [ObservableProperty] private ProgramCompositor? _pictureCompositor;
    [ObservableProperty] private FramePresenter? _frames;
    /// <summary>The small stream while the cursor is over the window.</summary>
    [ObservableProperty] private FramePresenter? _hoverFrames;
    /// <summary>The slices this output crops its image by when it shows the
    /// program; null is the whole surface, fitted.</summary>
    [ObservableProperty] private ScreenLayout? _layout;
    /// <summary>The test card for the monitor and the NDI stream; null runs
    /// the picture itself.</summary>
    [ObservableProperty] private ScreenTestCard? _testCard;
    [ObservableProperty] private string? _fitText;
    [ObservableProperty] private bool _fitWarning;

    public OutputScreenKeys ScreenKeys => _screen.Clone();
    public bool IsNdi => _screen.IsNdi;

    public bool IsMonitorDestination
    {
        get => !IsNdi;
        set { if (value) SetNdi(false); }
    }

    public bool IsNdiDestination
    {
        get => IsNdi;
        set { if (value) SetNdi(true); }
    }

    /// <summary>The NDI name the source announces; empty uses the default
    /// name (OutputScreenKeys.DefaultNdiName).</summary>
    public string NdiNameText
    {
        get => _screen.NdiName ?? string.Empty;
        set
        {
            // Blank or whitespace-only text clears the name, so the default name, which carries
            // the number, is used; other text is trimmed.
            var name = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            if (name == _screen.NdiName) return;
            _screen.NdiName = name;
            OnPropertyChanged(nameof(NdiNameText));
            OnPropertyChanged(nameof(NdiName));
            UpdateNdi();
            UpdateStatus();
            Changed();
        }
    }

    /// <summary>Shown in the field as the placeholder: the default name.</summary>
    public string DefaultNdiName => OutputScreenKeys.DefaultNdiName(Number);

    public string NdiName => _screen.NdiNameOrDefault(Number);

    public bool HasSlices => _screen.HasSlices;
    public string SlicesToggleText => OutputScreenKeys.ToggleSlicesText(_screen.AnySliceEnabled);

    /// <summary>The size of the NDI stream for the current canvas.</summary>
    public (int, int) NdiSize =>
        _screen.NdiSize(CompositeCanvas.Current.Width, CompositeCanvas.Current.Height, IsProgram);

    internal NdiOutputScreen? NdiScreen => _ndi;
    public string? NdiError => _ndiError;
    public int NdiConnections => _ndi?.Connections ?? 0;

    /// <summary>Switches the destination between the monitor and NDI.</summary>
    public void SetNdi(bool on)
    {
        if (on == IsNdi) return;
        // A feature refusal wins over the runtime check; the runtime is only checked when the
        // output is already on, since an inactive output opens no session.
        var refused = on ? _main.RefuseOutputFeature("NdiOutput") : null;
        if (refused is null && on && IsActive && !MainViewModel.NdiRuntimeAvailable())
            refused = Title + " por NDI: Instale o NDI Runtime (ndi.video/tools) para usar fontes NDI.";
        if (refused is not null)
        {
            _main.StatusText = refused;
            // The radio buttons already moved on click, so both are re-notified to snap back to
            // the unchanged destination.
            OnPropertyChanged(nameof(IsMonitorDestination));
            OnPropertyChanged(nameof(IsNdiDestination));
            return;
        }
        _ndiError = null;
        // null, not false, stands for the monitor destination in the keys.
        _screen.Ndi = on ? true : null;
        ScreenChanged();
        Changed();
        _main.OutputScreensChanged();
    }

    /// <summary>Slices, back and forth: one tap turns them all on; any one
    /// on already clears them all.</summary>
    [RelayCommand]
    private void ToggleSlices()
    {
        // Without slices on this screen the command does nothing and says nothing.
        if (!_screen.HasSlices) return;
        var on = _screen.ToggleAllSlices();
        ScreenChanged();
        Changed();
        _main.OutputScreensChanged();
        _main.StatusText = on ? Title + ": fatias ligadas." : Title + ": fatias desligadas (a imagem inteira, encaixada).";
    }

    /// <summary>Applies screen keys from outside, optionally making this
    /// output show the program.</summary>
    internal void ApplyScreen(OutputScreenKeys keys, bool program)
    {
        // _loading keeps OnViewChanged from saving or rebuilding the layout with the old keys;
        // Apply and ScreenChanged then run once with the new keys.
        _loading = true;
        try
        {
            _screen = keys.Clone();
            // Leaving the program falls back to the view remembered in _mode, so an output that
            // was showing a single input returns to it.
            if (program != IsProgram)
                View = program ? AuxView.Program : (_mode == AuxOutputMode.Input ? AuxView.Input : AuxView.Multiview);
        }
        finally { _loading = false; }
        Apply();
        ScreenChanged();
    }

    /// <summary>A screen was changed from outside the window: reload its keys.</summary>
    internal void ReloadScreen(AuxOutputSettings s)
    {
        _screen = OutputScreenKeys.Of(s);
        ScreenChanged();
    }

    /// <summary>The crop the current state wants: only the program is cropped
    /// by the screen's slices.</summary>
    internal void RebuildLayout()
    {
        // Only the program view is cropped by slices; multiview and single input always get a null
        // layout.
        var layout = IsProgram ? _screen.Layout() : null;
        if (!MainViewModel.SameLayout(layout, Layout))
        {
            Layout = layout;
            // Saves only when the crop actually changed, compared with SameLayout rather than by
            // reference.
            SettingsChanged?.Invoke();   // the screen's slices are part of it: save them
        }
        UpdateNdi();
        UpdateStatus();
    }

    /// <summary>What every screen change does to the output: routing, the
    /// crop, the warning, the stream.</summary>
    private void ScreenChanged()
    {
        OnPropertyChanged(nameof(IsNdi));
        OnPropertyChanged(nameof(IsMonitorDestination));
        OnPropertyChanged(nameof(IsNdiDestination));
        OnPropertyChanged(nameof(NdiNameText));
        OnPropertyChanged(nameof(NdiName));
        OnPropertyChanged(nameof(HasSlices));
        OnPropertyChanged(nameof(SlicesToggleText));
        UpdateDestination();
        RebuildLayout();
    }

    public void LoadFrom(AuxOutputSettings s)
    {
        // While loading, every property setter's Changed() returns early; Apply and ScreenChanged
        // run once after all fields, including _screen, are in place.
        _loading = true;
        try
        {
            SelectedMonitor = _main.Monitors.FirstOrDefault(m => m.DeviceName == s.MonitorDeviceName)
                              ?? _main.FreeMonitor(this);
            Topmost = s.Topmost;
            AutoOpen = s.AutoOpen;
            _mode = s.Mode;
            View = s.Program == true ? AuxView.Program : s.Mode == AuxOutputMode.Input ? AuxView.Input : AuxView.Multiview;
            // A saved column count outside ColumnChoices (2 to 6) falls back to 4.
            Columns = ColumnChoices.Contains(s.Columns) ? s.Columns : 4;
            ShowDecks = s.ShowDecks;
            ShowLabels = s.ShowLabels;
            // An input id with no matching item leaves SelectedInput null.
            SelectedInput = s.InputId is { } id
                ? _main.Items.FirstOrDefault(i => i.Model.Id == id)
                : null;
            Name = s.Name ?? string.Empty;
            _screen = OutputScreenKeys.Of(s);
        }
        finally { _loading = false; }
        Apply();
        ScreenChanged();
    }

    public void CollectInto(AuxOutputSettings s)
    {
        s.Id = Id;
        s.MonitorDeviceName = SelectedMonitor?.DeviceName;
        s.Topmost = Topmost;
        s.AutoOpen = AutoOpen;
        s.Mode = _mode;
        s.InputId = SelectedInput?.Model.Id;
        s.Columns = Columns;
        s.ShowDecks = ShowDecks;
        s.ShowLabels = ShowLabels;
        // Program is written as true or null, never false, and is read back with == true.
        s.Program = IsProgram ? true : null;
        s.Name = string.IsNullOrWhiteSpace(Name) ? null : Name.Trim();
        _screen.WriteTo(s);
    }

    /// <summary>The chosen monitor left the machine: take a free one (or
    /// null).</summary>
    public void ReselectMonitor(string? deviceName)
    {
        var now = _main.Monitors.FirstOrDefault(m => m.DeviceName == deviceName)
                  ?? _main.FreeMonitor(this);
        if (!ReferenceEquals(now, SelectedMonitor)) SelectedMonitor = now;
    }

    /// <summary>Any change reshapes the picture and notifies the main view model.</summary>
    private void Changed()
    {
        if (_loading) return;
        Apply();
        _main.AuxOutputChanged();
    }

    [RelayCommand]
    public void Toggle() => IsActive = !IsActive;

    public bool ShowsOwnButton => !IsProgram || !_main.AdvancedOutputMode;
    internal void NotifyOwnButton() => OnPropertyChanged(nameof(ShowsOwnButton));

    /// <summary>The pointer over the window / off it.</summary>
    public void SetHover(bool on)
    {
        if (_hovering == on) return;
        _hovering = on;
        Apply();
        UpdateHoverFrames();
    }
    public bool IsMultiview { get => View == AuxView.Multiview; set { if (value) View = AuxView.Multiview; } }
    public bool IsInputMode { get => View == AuxView.Input; set { if (value) View = AuxView.Input; } }
    public bool IsProgram { get => View == AuxView.Program; set { if (value) View = AuxView.Program; } }

    public string Title => AuxOutputSettings.TitleOf(Name, Number);
    public string SectionTitle => string.IsNullOrWhiteSpace(Name) ? $"SAÍDA {Number}" : $"SAÍDA {Number} · {Name.Trim().ToUpperInvariant()}";

    public string ToolbarText =>
        (IsActive ? "■" : "▶") + " " + AuxOutputSettings.ShortTitleOf(Name, Number, 18).ToUpperInvariant();

    public string ToolbarToolTip =>
        Title + ": saída auxiliar com multiview, um input ou o programa em outro monitor ou por NDI, " +
        "independente do LED (configure na aba Saídas). Esc na janela desliga.";

    public static int[] ColumnChoices { get; } = { 2, 3, 4, 5, 6 };

    partial void OnTestCardChanged(ScreenTestCard? value)
    {
        if (_ndi is not null) _ndi.TestCard = value;   // a live send follows
    }

    partial void OnNumberChanged(int value)
    {
        UpdateNdi();          // the default NDI name carries the number
        UpdateStatus();
        OnPropertyChanged(nameof(NdiName));
    }

    partial void OnIsActiveChanged(bool value)
    {
        // Clearing the error before Apply gives a failed NDI session one new try on each toggle
        // on.
        if (value) _ndiError = null;   // toggling on again retries the NDI
        Apply();
        UpdateDestination();
        UpdateStatus();
        _main.AdvancedOutputActivityChanged();
        _main.StatusText = value
            ? (IsNdi ? Title + " ligada por NDI (" + NdiName + ")." : Title + " ligada (Esc na janela desliga).")
            : Title + " desligada.";
    }

    partial void OnViewChanged(AuxView value)
    {
        // _mode remembers multiview or input across a switch to the program, which has no mode of
        // its own.
        if (value != AuxView.Program)
            _mode = value == AuxView.Input ? AuxOutputMode.Input : AuxOutputMode.Multiview;
        OnPropertyChanged(nameof(IsMultiview));
        OnPropertyChanged(nameof(IsInputMode));
        OnPropertyChanged(nameof(IsProgram));
        OnPropertyChanged(nameof(ShowsOwnButton));
        // While loading, ScreenChanged rebuilds the layout afterwards with the loaded keys.
        if (!_loading) RebuildLayout();    // the crop follows what's on this screen now
        Changed();
    }
    partial void OnSelectedInputChanged(MediaItemViewModel? value) => Changed();
    partial void OnColumnsChanged(int value) => Changed();
    partial void OnShowDecksChanged(bool value) => Changed();
    partial void OnShowLabelsChanged(bool value) => Changed();
    partial void OnSelectedMonitorChanged(MonitorInfo? value)
    {
        Changed();
        UpdateStatus();
        SettingsChanged?.Invoke();
    }
    partial void OnTopmostChanged(bool value) { Changed(); SettingsChanged?.Invoke(); }
    partial void OnAutoOpenChanged(bool value) => Changed();
    partial void OnNameChanged(string value) { Changed(); UpdateStatus(); }

    /// <summary>Raised when the window or its picture must follow the state.</summary>
    public event Action<bool>? ActivationChanged;
    public event Action? SettingsChanged;
    public event Action? PictureChanged;

    public bool WindowShown => IsActive && !IsNdi;

    /// <summary>The NDI receivers' connection count changed: surface it.</summary>
    internal void RefreshNdi() { UpdateNdi(); UpdateStatus(); }

    private void UpdateDestination()
    {
        var shown = WindowShown;
        // ActivationChanged fires only on a real change, so the window is opened or closed once
        // per transition.
        if (shown != _windowShown)
        {
            _windowShown = shown;
            OnPropertyChanged(nameof(WindowShown));
            ActivationChanged?.Invoke(shown);
        }
        // UpdateNdi runs even when WindowShown hasn't changed: a change of destination between two
        // off states, or a name or size change, still has to reach the session.
        UpdateNdi();   // reconcile always: idempotent, and covers session failures
    }

    internal void UpdateStatus()
    {
        // Every change of _ndiError is followed by this call, so the error shown is re-read here.
        OnPropertyChanged(nameof(NdiError));
        StatusText = IsNdi && IsActive && _ndi is not null
            ? OutputScreenKeys.NdiStatus(Title.ToUpperInvariant(), _ndi.Name, _ndi.Connections) + (_ndi.Error is { } e ? " · " + e : "")
            : IsNdi && _ndiError is not null ? Title + ": NDI indisponível · " + _ndiError
            : IsActive
            ? Title.ToUpperInvariant() + " LIGADA · " + (SelectedMonitor?.DisplayName ?? "monitor?")
            : IsNdi ? Title + ": desligada (NDI '" + NdiName + "')" : Title + ": desligada";
        if (IsNdi)
        {
            // The live session's size when there is one; otherwise the size it would be asked for.
            var (w, h) = _ndi?.Size ?? NdiSize;
            FitText = OutputScreenKeys.NdiWarning(w, h, PictureFps);
            FitWarning = FitText is not null;
            return;
        }
        var layout = Layout;
        // The fit check needs both a crop and a monitor of known width; a monitor reporting width
        // 0 shows no warning.
        if (layout is not null && SelectedMonitor is { Width: > 0 } monitor)
        {
            var (over, _, status) = OutputFit.Describe(CompositeCanvas.Current.Width,
                CompositeCanvas.Current.Height, layout, monitor.Width, monitor.Height,
                OutputScreenKeys.MonitorLabel(Name, Number));
            FitText = status;
            FitWarning = over;
            return;
        }
        FitText = null;
        FitWarning = false;
    }

    /// <summary>This output's line on the sync checklist.
    /// Null: a monitor output without a layout.</summary>
    internal ChecklistOutput? ChecklistLine()
    {
        // A monitor output without slices has nothing to check, so it gets no line.
        if (!IsNdi && Layout is null) return null;
        var (w, h) = _ndi?.Size ?? NdiSize;   // the request until the session exists
        return new ChecklistOutput
        {
            Key = Number.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Title = Title,
            Active = IsActive && (!IsNdi || _ndi is not null),
            Ndi = IsNdi,
            NdiName = NdiName,
            NdiError = IsNdi ? _ndiError ?? _ndi?.Error : null,
            Width = w,
            Height = h,
            Fps = PictureFps,
            Connections = NdiConnections,
            Layout = IsNdi ? null : Layout,
            MonitorWidth = SelectedMonitor?.Width ?? 0,
            MonitorHeight = SelectedMonitor?.Height ?? 0,
            MonitorLabel = OutputScreenKeys.MonitorLabel(Name, Number),
        };
    }

    private double PictureFps => _main.OutputFrameRate.Fps;

    private void UpdateNdi()
    {
        // The session is kept while the output is on, goes to NDI, has a
        // picture and hasn't failed; otherwise it is ended.
        if (!IsActive || !IsNdi || PictureCompositor is null || _ndiError is not null)
        {
            if (_ndi is null) return;
            var old = _ndi;
            _ndi = null;
            old.Dispose();
            // With no NDI session left the multiview goes back to 30 fps, the rate it is created
            // with when it isn't feeding NDI.
            if (_multiview is not null) _multiview.Fps = 30;
            _main.OutputScreensChanged();
            return;
        }
        var picture = PictureCompositor;
        var (cw, ch) = NdiSize;
        // A changed name recreates the source.
        if (_ndi is not null && _ndi.Name != NdiName)
        {
            _ndi.Dispose();
            _ndi = null;
        }
        // The multiview runs at the output's frame rate while it feeds NDI.
        if (ReferenceEquals(picture, _multiview)) _multiview!.Fps = PictureFps;
        if (_ndi is null)
        {
            try
            {
                _ndi = new NdiOutputScreen(NdiName, picture, IsProgram, cw, ch,
                    IsProgram ? Layout : null) { TestCard = TestCard };
            }
            catch (Exception e)
            {
                // The failure holds until the output is toggled off and on.
                _ndiError = e.Message;
                UpdateStatus();
                // Asynchronous: turning the output off happens after the
                // current input event has been handled.
                if (!_main.IsSyncSlave) _dispatcher.BeginInvoke(() =>
                {
                    // By the time this runs the user may have switched the output off or moved it
                    // to the monitor; then there is nothing to turn off.
                    if (!IsActive || !IsNdi) return;   // the screen moved on: off, another destination
                    IsActive = false;
                    _main.StatusText = Title + " por NDI: " + e.Message;
                });
                _main.OutputScreensChanged();
                return;
            }
            _main.OutputScreensChanged();
        }
        else
        {
            _ndi.SetSource(picture, IsProgram);
            _ndi.Resize(cw, ch);
        }
        _ndi.Layout = IsProgram ? Layout : null;
        _ndi.TestCard = TestCard;
    }

    /// <summary>Pushes the state into the multiview source, the deck
    /// subscriptions and the refresh timer, then updates the picture.</summary>
    private void Apply()
    {
        _source.InputMode = IsInputMode;
        _source.SingleInput = SelectedInput?.Runtime;
        _source.Columns = Columns;
        _source.ShowDecks = ShowDecks;
        _source.ShowLabels = ShowLabels;
        // The multiview source stays idle while the program is shown, since the program comes from
        // the switcher's compositor.
        _source.Enabled = Rendering && !IsProgram;
        // The decks ride on the multiview's corners only.
        var withDecks = Rendering && IsMultiview && ShowDecks && _switcher is not null;
        // The program and preview outputs are subscribed once and released together, so the pair
        // is always held or released as one.
        if (withDecks && _programSub is null)
        {
            _programSub = _switcher!.ProgramCompositor.UseOutput();
            _previewSub = _switcher.PreviewCompositor.UseOutput();
        }
        else if (!withDecks && _programSub is not null)
        {
            _programSub.Dispose();
            _previewSub?.Dispose();
            _programSub = null;
            _previewSub = null;
        }
        // Tiles are polled every 250 ms only while this output is rendering its own multiview or
        // input view.
        if (Rendering && !IsProgram)
        {
            RefreshTiles();   // fresh on appearing
            _refresh.Start();
        }
        else _refresh.Stop();
        UpdatePicture();
    }

    // Rendering, not IsActive: a window under the cursor needs the picture too.
    private bool Rendering => IsActive || _hovering;

    private void UpdatePicture()
    {
        ProgramCompositor? next = null;
        if (_switcher is not null)
        {
            // The program view uses the switcher's own compositor; the other
            // views share this output's multiview compositor.
            if (Rendering && IsProgram) next = _switcher.ProgramCompositor;
            else if (Rendering)
            {
                if (_multiview is null)
                {
                    // Created at the output's rate if it goes straight to an NDI stream, else at
                    // 30 fps; UpdateNdi adjusts the rate later.
                    _multiview = new ProgramCompositor(1920, 1080, IsActive && IsNdi ? PictureFps : 30)
                    {
                        Source = _source.Fill
                    };
                    _multiview.Start();
                }
                next = _multiview;
            }
        }
        if (ReferenceEquals(next, PictureCompositor)) return;
        var dropFrames = Frames;
        // The multiview compositor is dropped only when the new picture is something else (the
        // program, or nothing); when it stays the picture it is kept running.
        var dropMultiview = ReferenceEquals(next, _multiview) ? null : _multiview;
        PictureCompositor = next;
        // Frames is swapped before the old presenter is disposed, so the screen is never bound to
        // a disposed presenter; PictureChanged fires in between so the window rebinds to the new
        // stream first.
        Frames = next is null ? null : new FramePresenter(next, _dispatcher, 0);
        PictureChanged?.Invoke();   // the screen picks up (or drops) its stream
        UpdateNdi();
        dropFrames?.Dispose();
        UpdateHoverFrames();
        // The multiview is disposed last, after NDI has been moved off it by UpdateNdi and the
        // hover presenter has been rebuilt, so nothing still reads from it when it stops.
        if (dropMultiview is not null)
        {
            _multiview = null;
            dropMultiview.Dispose();
        }
    }

    /// <summary>The small stream shown while hovering, from this output's
    /// current picture.</summary>
    private void UpdateHoverFrames()
    {
        var hover = _hovering ? PictureCompositor : null;
        // Compared by reference: a new presenter is made only when the hover source really
        // changes.
        if (hover == _hoverCompositor) return;
        _hoverCompositor = hover;
        var dropFrames = HoverFrames;
        HoverFrames = hover is null ? null : new FramePresenter(hover, _dispatcher, HoverWidth);
        dropFrames?.Dispose();
    }

    /// <summary>Updates the chosen input, or re-tiles the multiview and
    /// redraws its overlay when it changed.</summary>
    private void RefreshTiles()
    {
        // The timer can tick once after being stopped, so the state is checked again.
        if (!Rendering || IsProgram) return;
        if (IsInputMode)
        {
            _source.SingleInput = SelectedInput?.Runtime;
            return;
        }
        var tiles = _main.Items
            .Select(i => new MultiviewSource.Tile(i.Name, i.Runtime, i.IsProgram, i.IsPreview))
            .ToArray();
        _source.Tiles = tiles;
        var key = _source.OverlayKey();
        // The overlay is redrawn only when names, program or preview marks change, not on every
        // tick.
        if (key != _overlayKey)
        {
            _overlayKey = key;
            try { _source.RenderOverlay(); }   // best effort while the window is open
            catch { /* labels/decks come a tick later */ }
        }
    }

    /// <summary>The app is going away: release every stream and session.</summary>
    public void Shutdown()
    {
        _refresh.Stop();
        _ndi?.Dispose();
        _ndi = null;
        _programSub?.Dispose();
        _previewSub?.Dispose();
        _programSub = null;
        _previewSub = null;
        // Frames and HoverFrames are disposed before the multiview they read from.
        Frames?.Dispose();
        HoverFrames?.Dispose();
        HoverFrames = null;
        _hoverCompositor = null;
        _hovering = false;
        _multiview?.Dispose();
        _multiview = null;
    }
}
