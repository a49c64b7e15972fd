/*
 * Builds the main view model and keeps its live state in step with the UI. The constructor copies
 * the project settings from the app defaults, then creates the switcher, composition engine,
 * mixer, outputs, API, OSC and sync in dependency order, and starts the repeating timers (meters
 * every 50 ms, record blink, format refresh each second, license every 30 minutes, update checks).
 * Changes to the Items collection wire each new input's events and refresh overlays, next-texts
 * and deck audio. Overlays fade on a 16 ms render timer that moves each overlay's opacity toward
 * its target. The SOLO bus reads its device and volume from AppSettings, and the meter tick calls
 * RefreshSolo so SOLO follows the selection.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalvaNo.App.CompositionMode;
using RalvaNo.App.Composite;
using RalvaNo.App.Services;
using RalvaNo.Core.Audio;
using RalvaNo.Core.Models;
using RalvaNo.Core.Playback;
using RalvaNo.Core.Projects;
using RalvaNo.Core.Sync;
using RalvaNo.Media.Audio;
using RalvaNo.Media.Compose;
using RalvaNo.Media.Gpu;
using RalvaNo.Media.Probe;
using RalvaNo.Core.Licensing;
using RalvaNo.Media.Streaming;

namespace RalvaNo.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, ICompositionHost, RalvaNo.App.ViewModels.ILed3DSource, IAdvancedOutputHost
{
    public Guid SyncDocId { get; set; } = Guid.NewGuid();

    public AppSettings AppSettings { get; }

    /// <summary>
    /// In Composition mode this is the selected clip, or the NoClip hint; otherwise it is the
    /// selected input, or the NoInput hint. The constructor raises its change when CompositionUi's
    /// IsEnabled or SelectedClip changes.
    /// </summary>
    public object? SelectedAudio => CompositionUi.IsEnabled ? (object?)CompositionUi.SelectedClip ?? AudioSelectionHint.NoClip : SelectedItem ?? (object)AudioSelectionHint.NoInput;

    public string? SoloOutputDevice
    {
        get => AppSettings.SoloOutputDevice;
        set
        {
            // Blank or whitespace names become null, so "no device" has a single value and the
            // equality check below treats them the same.
            value = string.IsNullOrWhiteSpace(value) ? null : value;
            if (AppSettings.SoloOutputDevice == value) return;
            AppSettings.SoloOutputDevice = value;
            OnPropertyChanged(nameof(SoloOutputDevice));
            OnPropertyChanged(nameof(SoloToolTip));
            OnPropertyChanged(nameof(SoloStatusText));
            SettingsService.Save(AppSettings);
            Mixer?.Engine.SetSoloOutput(value);
            // The error is read right after SetSoloOutput, so a device that fails to open shows at
            // once; clearing the device also clears the error.
            SoloError = value is null ? null : Mixer?.Engine.SoloOutputError;
        }
    }

    public double SoloVolume
    {
        get
        {
            var v = AppSettings.SoloVolume;
            // A stored value is normalized on read, so the mixer never gets NaN or a level outside
            // 0..1.5 (a stored 2.0 reads as 1.5).
            return double.IsNaN(v) ? 1.0 : Math.Clamp(v, 0.0, 1.5);
        }
        set
        {
            // Normalizing before the equality check means that setting 1.7 when the stored value
            // is already 1.5 does nothing.
            value = double.IsNaN(value) ? 1.0 : Math.Clamp(value, 0.0, 1.5);
            if (AppSettings.SoloVolume == value) return;
            AppSettings.SoloVolume = value;
            Mixer?.Engine.SetSoloVolume(value);
            OnPropertyChanged(nameof(SoloVolume));
            OnPropertyChanged(nameof(SoloVolumeText));
            // Grava só depois de ~0,5 s sem mexer: arrastar o nível não bate no disco a cada pixel.
            if (_dispatcher is null) return;
            // The debounce timer is created once, on the dispatcher. Its Tick stops the timer
            // before saving, so each burst of changes produces a single save.
            if (_soloVolumeSave is null)
            {
                _soloVolumeSave = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
                    { Interval = TimeSpan.FromSeconds(0.5) };
                _soloVolumeSave.Tick += (_, _) => { _soloVolumeSave?.Stop(); SettingsService.Save(AppSettings); };
            }
            // Stop followed by Start restarts the 0.5 s countdown, so every new value pushes the
            // save back.
            _soloVolumeSave.Stop();
            _soloVolumeSave.Start();
        }
    }

    public string SoloVolumeText => AudioMixMath.ToDb(SoloVolume);

    /// <summary>O que o SOLO está ouvindo agora — o nome do item — ou o motivo de não haver nada.</summary>
    public string SoloStatusText =>
        SoloError is { } err ? err :
        SoloOutputDevice is null ? "Escolha a saída" :
        !SoloSelected ? "Desligado" :
        string.IsNullOrEmpty(SoloSource) ? "Nada selecionado" : SoloSource;

    public string SoloToolTip => SoloOutputDevice is null
        ? "SOLO: ouvir o selecionado no fone. Escolha antes a saída do bus SOLO (ex.: a saída de fone do computador)."
        : "SOLO: ouvir o selecionado na saída do bus SOLO, antes dos faders; segue a seleção. Não vai para o PA, a gravação nem os streams.";

    /// <summary>Liga o SOLO ao que está selecionado: o clip da Composição ou o input, com o nível do item.</summary>
    public void RefreshSolo()
    {
        // Does nothing until both Switcher and Composition exist. UpdateMeters calls this every 50
        // ms, so SOLO re-reads the selection on each tick.
        if (Switcher is null || Composition is null) return;
        // Feeds default to an empty list, so with SOLO off or nothing selected, SetSolo still
        // receives an explicit empty set.
        IReadOnlyList<(IClipAudio, float)> feeds = Array.Empty<(IClipAudio, float)>();
        var source = string.Empty;
        if (SoloSelected)
        {
            if (CompositionUi.IsEnabled)
            {
                if (CompositionUi.SelectedClip is { } cell)
                {
                    // In Composition mode the engine supplies the feeds for the selected cell,
                    // looked up by layer id and column id.
                    feeds = Composition.SoloFeeds(cell.Layer.Id, cell.Column.Id);
                    source = cell.DisplayName;
                }
            }
            else if (SelectedItem is { } item)
            {
                // An input passes its own Volume as the level. An input with no runtime yet yields
                // no feeds.
                feeds = item.Runtime?.SoloFeeds((float)item.Volume) ?? Array.Empty<(IClipAudio, float)>();
                source = item.Name;
            }
        }
        Switcher.DeckAudio.SetSolo(feeds);
        SoloSource = source;
    }

    private void OnItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // A Move changes only the order, so no events are wired or removed; the snapshot and every
        // refresh below still run, because they depend on item order.
        if (e.Action != NotifyCollectionChangedAction.Move)
        {
            if (e.NewItems is not null)
            {
                // The grid ids are computed once per change and used to decide, for each added
                // item, whether its runtime is lazy. EnsureRuntime is called only after that
                // choice.
                var gridIds = GridItemIds();
                foreach (MediaItemViewModel item in e.NewItems)
                {
                    item.LazyRuntime = WantsLazyRuntime(item, gridIds);
                    item.EnsureRuntime(_dispatcher, false);
                    item.AudioRoutingChanged += it => ApplyRuntimePolicy(it);
                    item.AudioRoutingChanged += _ => Switcher.RefreshDeckAudio();
                    item.OverlayChanged += it => ApplyRuntimePolicy(it);
                    item.OverlayChanged += _ => RefreshOverlays();
                    item.OverlayChanged += it => Sync?.OverlayChanged(it);
                    item.LoopChanged += it => { Switcher.ItemLoopChanged(it); MarkDirty(); };
                    item.ToggleOnDeck = TogglePlayOnDeck;
                    item.PropertyChanged += (s, args) =>
                    {
                        // Only Volume and Muted changes reach the composition, keyed by the item's
                        // model id.
                        if (args.PropertyName is "Volume" or "Muted" && s is MediaItemViewModel changed)
                            Composition.ItemGainChanged(changed.Model.Id);
                    };
                }
            }
            if (e.OldItems is not null)
            {
                foreach (MediaItemViewModel item in e.OldItems)
                {
                    // On removal, the composition forgets the item, then any rules that refer to
                    // its id are pruned. ModelChanged is raised only when at least one rule was
                    // removed. Finally the runtime is reset.
                    var id = item.Model.Id;
                    Composition.ItemRemoved(id);
                    if (Project.Settings.Composition is { } composition && CompositionRules.Prune(composition, id) > 0)
                        Composition.ModelChanged();
                    item.ResetRuntime(null);
                }
            }
        }
        // The snapshot is replaced by a new array rather than edited in place, so the thumbnail
        // callback that reads _itemsSnapshot always sees a whole array.
        _itemsSnapshot = Items.ToArray();
        SyncTimers();
        RefreshOverlays();
        RefreshNextTexts();
        Switcher.RefreshDeckAudio();
        RefreshInputFormats();
        Sync?.NoteLocalChange();
    }

    /// <summary>
    /// Builds each input's "next" label. For example, NextId pointing at "Intro" with
    /// NextAfterSeconds 10 and a Fade transition gives "→ Intro · após 10s · fade". A NextId with
    /// no matching item gives "→ (input removido)".
    /// </summary>
    public void RefreshNextTexts()
    {
        foreach (var item in Items)
        {
            var model = item.Model;
            if (model.NextId is not { } nextId)
            {
                item.NextText = null;
                continue;
            }
            var next = Items.FirstOrDefault(i => i.Model.Id == nextId);
            var text = next is null ? "→ (input removido)" : "→ " + next.Name;
            if (model.NextAfterSeconds > 0)
                text += $" · após {model.NextAfterSeconds}s";
            else if (model.Kind is not (MediaKind.File or MediaKind.Audio))
                text += " · sem tempo definido";
            if (model.NextTransition == TransitionKind.Fade)
                text += " · fade";
            item.NextText = text;
        }
    }

    /// <summary>
    /// Each overlay item with a runtime gets a state with Target 1. Items that have a state but no
    /// longer qualify get Target 0, so they fade out instead of vanishing.
    /// </summary>
    private void RefreshOverlays()
    {
        foreach (var item in Items)
        {
            var state = _overlays.FirstOrDefault(o => o.Item == item);
            if (item.IsOverlay && item.Runtime is not null)
            {
                // When the runtime was replaced, a new state is bound to it and keeps the old
                // opacity, so a fade in progress carries on from where it was.
                if (state is null || state.Renderer != item.Runtime)
                {
                    if (state is not null) _overlays.Remove(state);
                    state = new OverlayState(item, item.Runtime) { Opacity = state?.Opacity ?? 0.0 };
                    _overlays.Add(state);
                }
                state.Target = 1.0;
            }
            else if (state is not null)
            {
                state.Target = 0.0;
            }
        }
        // States whose item left the collection are dropped at once, with no fade.
        foreach (var stale in _overlays.Where(o => !Items.Contains(o.Item)).ToList())
            _overlays.Remove(stale);
        PublishOverlays();
        if (_overlayFade is null)
        {
            _overlayFade = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(16) };
            _overlayFade.Tick += (_, _) => StepOverlayFades();
        }
        // When the timer is idle, the last-step time is reset, so the first tick does not count
        // the time spent idle as fade progress.
        if (!_overlayFade.IsEnabled)
            _overlayLastStepMs = _overlayClock.Elapsed.TotalMilliseconds;
        _overlayFade.Start();
    }

    /// <summary>
    /// Each tick moves opacity by elapsed/fadeMs. With FadeMs 500 and a 16 ms tick the step is
    /// 0.032, so a full fade takes about 31 ticks. FadeMs 0 is raised to 16, which completes a fade
    /// in one tick.
    /// </summary>
    private void StepOverlayFades()
    {
        var now = _overlayClock.Elapsed.TotalMilliseconds;
        // Elapsed time is capped at 250 ms, so a stalled dispatcher moves a fade forward by at
        // most half of a 500 ms fade.
        var elapsed = Math.Clamp(now - _overlayLastStepMs, 0.0, 250.0);
        _overlayLastStepMs = now;
        int fadeMs = Math.Max(16, FadeMs);
        double step = elapsed / fadeMs;
        bool moving = false;
        // The loop runs over a copy because finished fade-outs are removed from _overlays inside
        // it.
        foreach (var state in _overlays.ToList())
        {
            if (Math.Abs(state.Opacity - state.Target) < 0.0001)
            {
                if (state.Target <= 0.0)
                {
                    _overlays.Remove(state);
                    // Once a fade-out ends, the item's lazy-runtime choice is checked again, and
                    // the runtime policy is reapplied only if the choice has changed.
                    if (state.Item.LazyRuntime != WantsLazyRuntime(state.Item, GridItemIds()))
                        ApplyRuntimePolicy(state.Item);
                }
            }
            else
            {
                state.Opacity = state.Target > state.Opacity
                    ? Math.Min(state.Target, state.Opacity + step)
                    : Math.Max(state.Target, state.Opacity - step);
                // The overlay's volume follows its opacity on a 0..100 scale (opacity 0.5 gives
                // 50), unless the composition holds that renderer's audio.
                if (!Composition.HoldsAudioOf(state.Renderer))
                    state.Renderer.SetVolume((int)Math.Round(state.Opacity * 100.0), false);
                moving = true;
            }
        }
        PublishOverlays();
        // The composition is told on every tick while something moves. The timer stops as soon as
        // every overlay has reached its target.
        if (moving)
            Composition.OverlaysChanged();
        else
            _overlayFade?.Stop();
    }

    private void PublishOverlays()
    {
        // The Switcher receives overlays in Items order, not in the order their states were
        // created.
        Switcher.Overlays = Items
            .Select(i => _overlays.FirstOrDefault(o => o.Item == i))
            .Where(o => o is not null)
            .ToArray()!;
    }

    /// <summary>
    /// Meters rise instantly and fall 0.04 per call. At the 50 ms meter tick, a drop from 1.0 to 0
    /// takes 25 ticks, or 1.25 s.
    /// </summary>
    private static float Decay(float current, float target) =>
        target >= current ? target : Math.Max(target, current - 0.04f);

    private void UpdateMeters()
    {
        foreach (var item in Items)
            item.Peak = Decay(item.Peak, Math.Min(1f, item.Runtime?.AudioPeak ?? 0f));
        // Each peak is capped at 1 before decay, so an overdriven bus does not hold the meter
        // above full scale.
        ProgramPeak = Decay(ProgramPeak, Math.Min(1f, Mixer.Engine.BusPeak(AudioBusId.Master)));
        float selected;
        if (CompositionUi.IsEnabled)
            selected = CompositionUi.SelectedCell is { } cell ? Composition.CellPeak(cell.Layer.Id, cell.Column.Id) : 0f;
        else
            selected = SelectedItem?.Peak ?? 0f;
        SelectedPeak = Decay(SelectedPeak, Math.Min(1f, selected));
        RefreshSolo();
        SoloPeak = Decay(SoloPeak, Math.Min(1f, Mixer.Engine.SoloPeak));
        // The SOLO error is re-read on every tick while a device is set, so a device that fails
        // later still shows up.
        SoloError = SoloOutputDevice is null ? null : Mixer.Engine.SoloOutputError;
        UpdateOnAirFlag();
    }

    public ObservableCollection<MediaItemViewModel> Items { get; } = new();
    public ObservableCollection<MonitorInfo> Monitors { get; } = new();
    public ObservableCollection<AuxOutputViewModel> AuxOutputs { get; } = new();
    public ObservableCollection<string> AudioDevices { get; } = new();
    public ObservableCollection<CanvasChoice> CanvasChoices { get; } = new();
    private volatile MediaItemViewModel[] _itemsSnapshot = Array.Empty<MediaItemViewModel>();

    [ObservableProperty] private string _statusText = "Pronto.";
    public ClipTimeViewModel ClipTimeUi { get; }
    public SwitcherViewModel Switcher { get; }
    public EncodingViewModel Encoding { get; }
    public AudioMixerViewModel Mixer { get; }
    public bool InteractiveOutputChecks { get; set; } = true;

    public ObservableCollection<TimerViewModel> Timers => TimerHub.Timers;

    [ObservableProperty] private bool _showDeckBars = true;

    [RelayCommand]
    public void ToggleDeckBars() => ShowDeckBars = !ShowDeckBars;

    public AuxOutputViewModel Aux { get; }
    public event Action<AuxOutputViewModel, bool>? AuxOutputActivationChanged;
    public ApiViewModel Api { get; }
    public OscViewModel Osc { get; }

    [ObservableProperty] private string _customCanvasWidth = "1920";
    [ObservableProperty] private string _customCanvasHeight = "1080";
    [ObservableProperty] private string _canvasInfoText = string.Empty;

    [ObservableProperty] private int _volume = 100;
    [ObservableProperty] private int _fadeMs = 500;
    [ObservableProperty] private TransitionKind _defaultTransition = TransitionKind.Fade;
    [ObservableProperty] private bool _doubleClickTakes = true;
    [ObservableProperty] private bool _previewAutoPlay = true;
    [ObservableProperty] private bool _restartOnTake = true;
    [ObservableProperty] private bool _outputTopmost = true;
    [ObservableProperty] private string _outputStatusText = "Saída: desligada";
    [ObservableProperty] private WaitScreenMode _waitScreenMode = WaitScreenMode.Black;
    [ObservableProperty] private string _licenseText = string.Empty;
    [ObservableProperty] private string _licenseDetail = string.Empty;
    [ObservableProperty] private string _engineInfo = string.Empty;
    [ObservableProperty] private string _updateText = string.Empty;
    [ObservableProperty] private string _updateNotes = string.Empty;
    [ObservableProperty] private string _updateStatusText = string.Empty;
    [ObservableProperty] private string _videoHardwareText = GpuDevice.StatusText;
    [ObservableProperty] private string _videoHardwareToolTip = GpuDevice.StatusDetail;
    [ObservableProperty] private bool _videoHardwareWarning = GpuDevice.StatusWarning;
    [ObservableProperty] private FrameRateChoice _outputFrameRate = new FrameRateChoice(30, false);
    [ObservableProperty] private string _inputRateSummary = string.Empty;

    [ObservableProperty] private string _cpuText = "CPU –";
    [ObservableProperty] private string _gpuText = "GPU –";

    private readonly ProjectHistory _history = new();
    private DateTime _lastSaveUtc = DateTime.UtcNow;
    private readonly Dictionary<Guid, ConversionJob> _conversions = new();
    private readonly Dictionary<Guid, ConversionPlan> _pendingConversions = new();
    private readonly HashSet<string> _acceptedOutputFits = new();
    private readonly Dictionary<string, string> _conversionMatrices = new();
    private readonly Dictionary<OutputScreenId, ScreenTestCard> _testCards = new();
    private string _identifyDrawnKey = "";
    private bool _virtualCameraInstalled = VirtualCameraDriver.IsInstalled;
    private string _virtualCameraState = string.Empty;
    [ObservableProperty] private string _soloSource = string.Empty;
    private string _displaySyncText = string.Empty;
    /// <summary>
    /// Holds one state per overlay, including overlays still fading out after their item stopped
    /// being an overlay.
    /// </summary>
    private readonly List<OverlayState> _overlays = new();
    /// <summary>
    /// A monotonic clock started at construction, used only for fade step timing.
    /// </summary>
    private readonly Stopwatch _overlayClock = Stopwatch.StartNew();

    public MainViewModel(Dispatcher dispatcher, AppSettings appSettings, LicenseManager license)
    {
        _dispatcher = dispatcher;
        AppSettings = appSettings;
        _license = license;
        _probe = new MediaProbe(AppPaths.ThumbnailsDir, 320);
        // The project starts from a clone of the app's default settings, and the Switcher, Mixer
        // and Aux below are built from that copy.
        Project = new Project { Settings = Clone(appSettings.Defaults) };
        ProjectMode.Start(Project.Settings, "RalvaNo");
        Switcher = new SwitcherViewModel(dispatcher, Project.Settings.Transition, Project.Settings.Audio);
        // The composition engine takes this object as its host. When it is enabled or disabled,
        // every runtime policy is reapplied.
        Composition = new CompositionEngine(this, dispatcher);
        Composition.EnabledChanged += _ => { ApplyRuntimePolicyAll(); OnPropertyChanged(nameof(CompositionEnabled)); };
        CompositionUi = new CompositionViewModel(this);
        ClipTimeUi = new ClipTimeViewModel(this, dispatcher);
        CompositionUi.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(CompositionUi.IsEnabled) or nameof(CompositionUi.SelectedClip))
                OnPropertyChanged(nameof(SelectedAudio));
        };
        // This subscription comes after Switcher and Composition are assigned, because
        // OnItemsChanged uses both.
        Items.CollectionChanged += OnItemsChanged;
        // Audio comes from inputs with audio on or marked as overlay, plus overlays still partly
        // visible. Distinct keeps a renderer from being counted twice.
        Switcher.AudioOnInputs = () => Items
            .Where(i => (i.AudioOn || i.IsOverlay) && i.Runtime is not null).Select(i => i.Runtime!)
            .Concat(_overlays.Where(o => o.Opacity > 0).Select(o => o.Renderer))
            .Distinct();
        Switcher.ResolveItem = id => Items.FirstOrDefault(i => i.Model.Id == id);
        Switcher.CueRaised = ev => Sync?.Publisher?.PublishEvent(ev);
        _thumbnails = new LiveThumbnails(dispatcher, () => _itemsSnapshot);
        _meters = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(50) };
        _meters.Tick += (_, _) => UpdateMeters();
        _meters.Start();
        _recordBlink = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(500) };
        _recordBlink.Tick += (_, _) => RecordWarningDim = !RecordWarningDim;
        _recordBlink.Start();
        _formats = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
        _formats.Tick += (_, _) => RefreshInputFormats();
        _formats.Start();
        _usage = new SystemUsageSampler();
        _usage.Sampled += sample => _dispatcher.BeginInvoke(DispatcherPriority.Background, () => ApplyUsage(sample));
        _usage.Start();
        GpuDevice.Changed += () => _dispatcher.BeginInvoke(DispatcherPriority.Background, RefreshVideoHardware);
        ShowDeckBars = appSettings.ShowDeckBars;
        Preview3D = appSettings.Preview3D;
        Program3D = appSettings.Program3D;
        // The Mixer needs Switcher.DeckAudio, so it is built after the Switcher. The SOLO device
        // and normalized volume are then pushed from AppSettings.
        Mixer = new AudioMixerViewModel(Project.Settings.Mixer, Switcher.DeckAudio);
        Mixer.Changed += MarkDirty;
        Mixer.Engine.SetSoloOutput(appSettings.SoloOutputDevice);
        Mixer.Engine.SetSoloVolume(SoloVolume);
        Encoding = new EncodingViewModel(this);
        GridView = Project.Settings.GridView;
        RefreshMonitors();
        Aux = NewAuxOutput(null);
        Aux.LoadFrom(Project.Settings.Aux);
        LoadExtraAuxOutputs(Project.Settings.ExtraAux);
        RebuildLayouts();
        Api = new ApiViewModel(this, appSettings, dispatcher);
        Osc = new OscViewModel(this, appSettings, dispatcher);
        ProgramCompositor.LockToDisplay = appSettings.SyncToDisplay;
        ApplyVirtualCamera();
        // API and OSC start only after Aux outputs, layouts and the virtual camera are set up.
        Api.Start();
        Osc.Start();
        Sync = new RalvaNo.App.Sync.SyncViewModel(this, appSettings, dispatcher);
        Sync.PropertyChanged += OnSyncPropertyChanged;
        RefreshAudioDevices();
        Mixer.Load(Project.Settings.Mixer);
        Mixer.SetMasterDevice(SelectedAudioDevice);
        UpdateWaitScreen();
        // License status events are marshalled to the dispatcher. The current status is applied
        // immediately, before any event arrives.
        _license.StatusChanged += status => _dispatcher.BeginInvoke(() => ApplyLicenseStatus(status));
        ApplyLicenseStatus(_license.Current);
        _licenseTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
        _licenseTimer.Tick += async (_, _) => await RefreshLicenseAsync();
        _licenseTimer.Start();
        // An immediate license refresh is started without awaiting, so the constructor does not
        // wait for it.
        _ = RefreshLicenseAsync();
        _updateTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(25) };
        _updateTimer.Tick += async (_, _) =>
        {
            // The first tick fires 25 s after start-up. It then sets the interval to 6 h, and
            // skips the check when checking is turned off or an update is already known.
            _updateTimer.Interval = TimeSpan.FromHours(6);
            if (AppSettings.CheckForUpdates && !UpdateAvailable)
                await CheckForUpdateAsync(manual: false);
        };
        _updateTimer.Start();
        // Resetting the history and marking the project as saved makes the freshly built project
        // start clean. Autosave and sync start last, once everything they use exists.
        ResetHistory();
        NoteSaved();
        StartAutoSave();
        Sync.Start();
    }

    /// <summary>
    /// A trailing " *" marks unsaved changes.
    /// </summary>
    public string WindowTitle => $"{AppPaths.ProductName} {AppVersion} · {Project.Name}{(IsDirty ? " *" : "")}";
    public string AppVersion => AppPaths.AppVersion;

    public bool CheckForUpdates
    {
        get => AppSettings.CheckForUpdates;
        set
        {
            // Unlike SoloVolume, every set is written to disk immediately, with no equality check
            // or delay.
            AppSettings.CheckForUpdates = value;
            OnPropertyChanged(nameof(CheckForUpdates));
            SettingsService.Save(AppSettings);
        }
    }
}
