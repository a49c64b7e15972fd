/*
 * Runs a two-deck vision switcher: a preview and a program PlayerSlot trade places on every take,
 * and the program picture is assembled per frame by compositor callbacks that paint the on-air
 * deck, the wait screen, overlays and a black level. Fade-ins, fades to black, dissolves and loop
 * cycles share one 16 ms dispatcher timer that steps volumes and opacity from a wall-clock start,
 * which can be backdated by a late delivery. Each local command reports its result as a SyncEvent
 * through CueRaised, and the Apply methods replay such events on a follower, where automation
 * stays off. Near-end, ended and timed triggers advance to the next item, and an active
 * composition frame takes over painting and blocks most deck commands.
 */
using System.Text.Json;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalvaNo.App.Composite;
using RalvaNo.App.CompositionMode;
using RalvaNo.Core.Models;
using RalvaNo.Core.Playback;
using RalvaNo.Core.Sync;
using RalvaNo.Media.Compose;

namespace RalvaNo.App.ViewModels;

public sealed partial class SwitcherViewModel : ObservableObject
{
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    /// <summary>
    /// Drives every fade and dissolve; OnFadeTick recomputes progress from _fadeStart on each tick,
    /// so a late tick never stretches the transition, and the timer stops itself once progress
    /// reaches 1.
    /// </summary>
    private readonly DispatcherTimer _fadeTimer;
    /// <summary>
    /// Immutable snapshot of the running curve that the compositor callbacks read through BlackNow
    /// and IncomingLayers; Eased is recomputed from the wall clock on every read. Dissolve curves
    /// give a crossfade mix, the others a black opacity in the direction of ToBlack.
    /// </summary>
    private sealed record FadeCurve(DateTime Start, int Ms, bool Dissolve, bool ToBlack)
    {
        public double Eased
        {
            get
            {
                // Progress is clamped to 0..1, so reads past the end hold the end value; Ms comes
                // from StartFade or StartDissolve, which floor it at 16. The smoothstep 3t² − 2t³
                // maps t = 0.25 to 0.15625 and t = 0.5 to 0.5.
                double t = Math.Clamp((DateTime.UtcNow - Start).TotalMilliseconds / Ms, 0, 1);
                return t * t * (3 - 2 * t);
            }
        }
    }

    /// <summary>
    /// What the preview paints while a composition runs: either one renderer with optional
    /// placement, or a whole column painted layer by layer in PreviewGroups.
    /// </summary>
    private sealed record CompositionCue(CompositeRenderer? Renderer, InputGeometry? Geometry, CompositionFrame? Column = null);

    /// <summary>
    /// Mode 0 (Own) lets SwapDecks apply the take's own restart rule, 1 (At) seeks to Ms, and 2
    /// (Keep) leaves the deck where it is and reports its live position.
    /// </summary>
    private readonly record struct StartPosition(int Mode, long Ms)
    {
        public static readonly StartPosition Own = new(0, 0);
        public static readonly StartPosition Keep = new(2, 0);

        public static StartPosition At(long ms) => new(1, ms);
    }

    /// <summary>
    /// State of the fade in progress as read by OnFadeTick; _fadeStart may be backdated by lateMs
    /// so a follower lands at the leader's point in the fade.
    /// </summary>
    private DateTime _fadeStart;
    private int _fadeMs;
    private bool _fadingToBlack;
    /// <summary>
    /// Run once when a fade to black completes, before any chained fade-in; null for fades up.
    /// </summary>
    private Action? _fadeMidpoint;
    /// <summary>
    /// Set by LoopCycle so that reaching black immediately starts a fade up over _fadeInMs.
    /// </summary>
    private bool _fadeInAfter;
    private int _fadeInMs;
    /// <summary>
    /// True while a near-end loop cycle runs, so an Ended event raised around the seek back is not
    /// taken as the program finishing.
    /// </summary>
    private bool _endFadeInProgress;
    /// <summary>
    /// Written on the dispatcher and read by the compositor callbacks; while true, ProgramLayers
    /// paints the outgoing side and IncomingLayers the incoming side.
    /// </summary>
    private volatile bool _dissolving;
    private volatile FadeCurve? _curve;
    /// <summary>
    /// The composite on air when a dissolve began; null when the outgoing side is the wait screen.
    /// Cleared when the dissolve ends.
    /// </summary>
    private CompositeRenderer? _outgoingComposite;
    private bool _outgoingIdle;
    /// <summary>
    /// True when the dissolve goes to the wait screen rather than to a new item; then the program
    /// deck is the outgoing side and no incoming volume ramp runs.
    /// </summary>
    private bool _dissolveToIdle;
    /// <summary>
    /// Completion action of the current dissolve, run once by OnFadeTick after the dissolve state
    /// is cleared.
    /// </summary>
    private Action? _dissolveEnd;
    /// <summary>
    /// One-shot timer for the item's NextAfterSeconds advance, created on first use and reused;
    /// _timedTriggerItem is the item it was armed for.
    /// </summary>
    private DispatcherTimer? _timedTrigger;
    private MediaItemViewModel? _timedTriggerItem;
    /// <summary>
    /// When the current program went on air, backdated by lateMs; ResumeAutomation uses it to
    /// re-arm the timed trigger for the remaining time only.
    /// </summary>
    private DateTime? _programOnAirSince;

    /// <summary>
    /// Black opacity handed to the program compositor. A plain fade computes it from the curve
    /// snapshot, so reads between timer ticks get intermediate values; during a dissolve or with no
    /// fade it falls back to the BlackOpacity property, so a held black stays black under a
    /// dissolve.
    /// </summary>
    private double BlackNow()
    {
        // One local read of the volatile field keeps the curve from changing between the checks
        // below.
        var c = _curve;
        if (c is null || c.Dissolve) return BlackOpacity;
        return c.ToBlack ? c.Eased : 1 - c.Eased;
    }

    public RalvaNo.Media.Audio.DeckAudioSource DeckAudio { get; } = new();

    /// <summary>
    /// Painted on top on both program paths; an overlay with opacity at or below zero is skipped.
    /// </summary>
    public OverlayState[] Overlays { get; set; } = [];

    /// <summary>
    /// While set, composition mode is on: ProgramGroups paints this frame instead of the decks and
    /// most deck commands return early.
    /// </summary>
    private volatile CompositionFrame? _composition;
    private volatile CompositionCue? _compositionCue;
    public bool CompositionActive => _composition is not null;

    [ObservableProperty]
    private PlayerSlot _preview;
    [ObservableProperty]
    private PlayerSlot _program;
    [ObservableProperty]
    private bool _isProgramIdle = true;
    [ObservableProperty]
    private double _blackOpacity;
    [ObservableProperty]
    private bool _isFadedToBlack;
    [ObservableProperty]
    private bool _isTransitioning;
    [ObservableProperty]
    private bool _loop;

    /// <summary>
    /// Loop mirrors the preview item while idle and the program item otherwise, so it is recomputed
    /// whenever the idle state flips.
    /// </summary>
    partial void OnIsProgramIdleChanged(bool value) => RefreshLoop();

    /// <summary>
    /// Volume setter for the dissolve's outgoing deck, captured when the dissolve starts because
    /// the slots have already swapped by then.
    /// </summary>
    private Action<int>? _dissolveOutgoingVolume;

    public ProgramCompositor ProgramCompositor { get; }
    public ProgramCompositor PreviewCompositor { get; }
    public FramePresenter ProgramFrames { get; }
    public FramePresenter PreviewFrames { get; }

    /// <summary>
    /// A null renderer clears the cue, so the preview paints nothing while a composition is active.
    /// </summary>
    public void SetCompositionCue(CompositeRenderer cue, InputGeometry? geometry = null) =>
        _compositionCue = cue is null ? null : new CompositionCue(cue, geometry);

    /// <summary>
    /// A column cue makes PreviewGroups paint every live layer of the column with its own blend and
    /// gain.
    /// </summary>
    public void SetCompositionCue(CompositionFrame column) => _compositionCue = new(null, null, column);

    public LayerInput? WaitScreenLayer { get; set; }

    /// <summary>
    /// Only the program compositor is retimed; the preview keeps the rate it was built with.
    /// </summary>
    public void SetFrameRate(double fps) => ProgramCompositor.Fps = fps;

    /// <summary>
    /// Builds the two decks, the fade timer and two compositors, then starts the compositors, which
    /// pull layers through the callbacks below from then on.
    /// </summary>
    public SwitcherViewModel(System.Windows.Threading.Dispatcher dispatcher, TransitionSettings transition, AudioSettings audio)
    {
        _dispatcher = dispatcher;
        Transition = transition;
        Audio = audio;
        _preview = new PlayerSlot("PVW", dispatcher);
        _program = new PlayerSlot("PGM", dispatcher) { IsProgramDeck = true };
        // Both slots get the same handlers because they trade places on every take; each handler
        // checks by reference whether the raising slot is currently Program.
        _preview.Ended += OnSlotEnded;
        _program.Ended += OnSlotEnded;
        _preview.NearEnd += OnSlotNearEnd;
        _program.NearEnd += OnSlotNearEnd;
        _preview.SourceChanged += OnSlotSourceChanged;
        _program.SourceChanged += OnSlotSourceChanged;

        // A 16 ms interval at render priority gives about one volume and opacity step per display
        // frame at 60 Hz.
        _fadeTimer = new DispatcherTimer(DispatcherPriority.Render)
        { Interval = TimeSpan.FromMilliseconds(16) };
        _fadeTimer.Tick += OnFadeTick;

        // The program compositor paints a full canvas, has an incoming side for dissolves and
        // group callbacks for composition mode, and is the one marked PublishesClock; the preview
        // renders a half canvas and is shown at most 1280 pixels wide.
        ProgramCompositor = new ProgramCompositor(ProgramCompositor.FullCanvas, 30)
        {
            Source = ProgramLayers,
            Incoming = IncomingLayers,
            GroupedSource = ProgramGroups,
            PublishesClock = true,
        };
        PreviewCompositor = new ProgramCompositor(ProgramCompositor.HalfCanvas, 30)
        {
            Source = PreviewLayers,
            GroupedSource = PreviewGroups,
        };
        ProgramFrames = new FramePresenter(ProgramCompositor, dispatcher, maxWidth: int.MaxValue);
        PreviewFrames = new FramePresenter(PreviewCompositor, dispatcher, maxWidth: 1280);
        ProgramCompositor.Start();
        PreviewCompositor.Start();
        // Sets the initial deck volumes: program full, preview muted.
        ApplyAudio();
    }

    /// <summary>
    /// Outgoing side of the program picture. During a dissolve it keeps painting what was on air
    /// when it began, or the wait screen from idle, while IncomingLayers paints the new program;
    /// otherwise it paints the program deck, or the wait screen when idle. Overlays go on top in
    /// both cases, and the return value is the black opacity.
    /// </summary>
    private double ProgramLayers(List<LayerInput> list)
    {
        if (_dissolving)
        {
            var oc = _outgoingComposite;
            if (_outgoingIdle || oc is null) { if (WaitScreenLayer is { } wsi) list.Add(wsi); }
            else AddComposite(list, oc);
            AddOverlays(list);
            return BlackNow();
        }
        var p = Program.Composite;
        if (p is null || IsProgramIdle) { if (WaitScreenLayer is { } ws) list.Add(ws); }
        else AddComposite(list, p);
        AddOverlays(list);
        return BlackNow();
    }

    /// <summary>
    /// When none of the composite's layers carries video, the wait screen goes underneath so the
    /// output never goes empty; only layers with video are passed on.
    /// </summary>
    private void AddComposite(List<LayerInput> list, CompositeRenderer c)
    {
        var layers = c.LayerSnapshot;
        if (!layers.Any(l => l.HasVideo) && WaitScreenLayer is { } ws) list.Add(ws);
        foreach (var l in layers)
            if (l.HasVideo) list.Add(new LayerInput(l.Definition, l.Frame, l.AutoFit));
    }

    /// <summary>
    /// Incoming side of a dissolve: the new program composite, or the wait screen for a dissolve to
    /// idle. Returns the crossfade mix, 0.5 halfway through, clamped to at least 0.001 while
    /// dissolving; 0 outside a dissolve.
    /// </summary>
    private double IncomingLayers(List<LayerInput> list)
    {
        if (!_dissolving) return 0;
        if (!_dissolveToIdle && Program.Composite is { } p) AddComposite(list, p);
        else if (WaitScreenLayer is { } ws) list.Add(ws);
        AddOverlays(list);
        var c = _curve;
        return Math.Clamp(c is { Dissolve: true } ? c.Eased : 0, 0.001, 1.0);
    }

    /// <summary>
    /// Each overlay's layers carry that overlay's opacity.
    /// </summary>
    private void AddOverlays(List<LayerInput> list)
    {
        foreach (var o in Overlays)
        {
            double op = o.Opacity;
            if (op <= 0) continue;
            foreach (var l in o.Renderer.LayerSnapshot)
                list.Add(new LayerInput(l.Definition, l.Frame, l.AutoFit, op));
        }
    }

    /// <summary>
    /// The preview never darkens, so this always returns 0. With a composition active only a
    /// renderer cue is painted, placed by its geometry; a column cue has no renderer and adds
    /// nothing here.
    /// </summary>
    private double PreviewLayers(List<LayerInput> list)
    {
        if (_composition is not null) { if (_compositionCue is { Renderer: { } cue } c) AddRuntime(list, cue, c.Geometry); return 0; }
        if (Preview.Composite is not { } r) return 0;
        foreach (var l in r.LayerSnapshot)
            list.Add(new LayerInput(l.Definition, l.Frame, l.AutoFit));
        return 0;
    }

    /// <summary>
    /// Paints a column cue like ProgramGroups paints a captured column, but without crossfades,
    /// master dim or overlays: each layer with gain above zero and a current renderer becomes one
    /// plain group. Any exception empties the list and the groups, giving an empty preview frame
    /// rather than a partial one.
    /// </summary>
    private double PreviewGroups(List<LayerInput> list, List<LayerGroup> groups)
    {
        if (_composition is null || _compositionCue is not { Column: { } cue }) return PreviewLayers(list);
        try
        {
            foreach (var l in cue.Layers)    // a cue paints exactly as it does on the Program column
                if (l.Gain > 0 && l.Current is { } cur)
                {
                    // Groups address the flat layer list by start index and count, so the start is
                    // taken before AddRuntime appends; a renderer with no video layers adds no
                    // group.
                    int start = list.Count;
                    int count = AddRuntime(list, cur, l.CurrentGeometry);
                    if (count > 0) groups.Add(LayerGroup.Plain(start, count, l.Blend, l.Gain));
                }
        }
        catch { list.Clear(); groups.Clear(); }
        return 0;
    }

    /// <summary>
    /// A null frame ends composition mode; CompositionActive is raised only when the active state
    /// flips, not for each new frame.
    /// </summary>
    public void SetComposition(CompositionFrame frame)
    {
        bool was = _composition is not null;
        _composition = frame;
        if (was != frame is not null) OnPropertyChanged(nameof(CompositionActive));
    }

    /// <summary>
    /// Supplies the composition's audio sources; RefreshDeckAudio merges them into the program mix.
    /// </summary>
    public Func<IEnumerable<RalvaNo.Media.Audio.IClipAudio>>? CompositionAudio { get; set; }


    /// <summary>
    /// Program picture in composition mode; without a frame it falls back to ProgramLayers with no
    /// groups. Each column layer with positive gain becomes one group over its own slice of the
    /// flat list: a crossfade between outgoing and current renderer while its fade runs, else a
    /// plain group of the current renderer.
    /// </summary>
    private double ProgramGroups(List<LayerInput> list, List<LayerGroup> groups)
    {
        if (_composition is not { } frame) return ProgramLayers(list);
        // One clock reading for the whole frame keeps every layer's fade at the same instant.
        double now = RalvaNo.Core.Sync.StopwatchClock.Instance.NowMs;
        try
        {
            foreach (var l in frame.Layers)    // the captured program column
            {
                if (l.Gain <= 0) continue;
                bool fading = l.FadeMs > 0;
                double e = fading ? FadeMath.Eased(now - l.FadeStartMs, l.FadeMs) : 1;
                // While a layer's eased fade is below 1 both sides are added; once it reaches 1
                // the outgoing renderer is dropped and the layer is painted plain.
                if (fading && e < 1)
                {
                    int start = list.Count;
                    int fromCount = l.Outgoing is { } fo ? AddRuntime(list, fo, l.OutgoingGeometry) : 0;
                    // Crossfade groups need both slice starts: the outgoing range begins at start,
                    // the current range at toStart.
                    int toStart = list.Count;
                    int toCount = l.Current is { } cur ? AddRuntime(list, cur, l.CurrentGeometry) : 0;
                    if (fromCount + toCount > 0)
                        groups.Add(LayerGroup.Crossfade(start, fromCount, toStart, toCount, e, l.Blend, l.Gain));
                }
                else if (l.Current is { } cur)
                {
                    int start = list.Count;
                    int count = AddRuntime(list, cur, l.CurrentGeometry);
                    if (count > 0) groups.Add(LayerGroup.Plain(start, count, l.Blend, l.Gain));
                }
            }
        }
        catch
        {
            // A failure clears the layer groups, but the master dim and overlays below are still
            // added to the emptied lists.
            list.Clear();
            groups.Clear();
        }
        // Master below 1 dims the column: master 0.7 adds Dim(0.3), and a negative master clamps
        // to Dim(1).
        if (frame.Master < 1) groups.Add(LayerGroup.Dim(1 - Math.Clamp(frame.Master, 0, 1)));
        // Overlays are added after the dim as one alpha group at gain 1; no group is added when no
        // overlay is visible.
        int overlayStart = list.Count;
        AddOverlays(list);
        if (list.Count > overlayStart) groups.Add(LayerGroup.Plain(overlayStart, list.Count - overlayStart, BlendMode.Alpha, 1));
        return BlackNow();
    }

    /// <summary>
    /// Appends only the renderer's video layers and returns how many, which callers use as the
    /// group count. With a geometry each layer goes through Placed; without one it keeps its own
    /// definition and AutoFit.
    /// </summary>
    private static int AddRuntime(List<LayerInput> list, CompositeRenderer runtime, InputGeometry? geometry = null)
    {
        int added = 0;
        foreach (var l in runtime.LayerSnapshot)
        {
            if (!l.HasVideo) continue;
            list.Add(geometry is null
                ? new LayerInput(l.Definition, l.Frame, l.AutoFit)
                : Placed(l.Definition, l.Frame, geometry));
            added++;
        }
        return added;
    }

    /// <summary>
    /// The geometry is applied to the result of Clone rather than to the renderer's definition, and
    /// the placed layer is passed with AutoFit false.
    /// </summary>
    private static LayerInput Placed(CompositeLayer definition, RalvaNo.Media.Video.FrameSlot frame, InputGeometry geometry)
    {
        var l = definition.Clone();
        geometry.ApplyTo(l);
        return new LayerInput(l, frame, false);
    }

    /// <summary>
    /// Any deck source change rebuilds the audio routing.
    /// </summary>
    private void OnSlotSourceChanged(PlayerSlot _) => RefreshDeckAudio();

    /// <summary>
    /// Extra renderers whose audio joins the program mix whichever deck is on air.
    /// </summary>
    public Func<IEnumerable<CompositeRenderer>>? AudioOnInputs { get; set; }

    /// <summary>
    /// Rebuilds the program mix from the live program composite, the outgoing composite while a
    /// dissolve runs, AudioOnInputs and CompositionAudio, in that order, adding each decoder once.
    /// The preview deck's own decoders go to the separate preview side. Called after each change of
    /// deck, dissolve or idle state that can change which sources sound.
    /// </summary>
    public void RefreshDeckAudio()
    {
        var program = new List<RalvaNo.Media.Audio.IClipAudio>();
        if (!IsProgramIdle && Program.Composite is not null) program.AddRange(Program.Composite.AudioDecoders);
        if (_dissolving && _outgoingComposite is not null)
            foreach (var d in _outgoingComposite.AudioDecoders) if (!program.Contains(d)) program.Add(d);
        if (AudioOnInputs is not null)
            foreach (var c in AudioOnInputs())
                foreach (var d in c.AudioDecoders) if (!program.Contains(d)) program.Add(d);
        if (CompositionAudio is not null)
            foreach (var d in CompositionAudio()) if (!program.Contains(d)) program.Add(d);
        var preview = Preview.Composite?.AudioDecoders ?? Enumerable.Empty<RalvaNo.Media.Audio.IClipAudio>();
        DeckAudio.SetDecoders(program, preview);
    }

    public TransitionSettings Transition { get; private set; }
    public AudioSettings Audio { get; private set; }

    private void RefreshLoop()
    {
        // An item that is not loaded on the relevant deck gives false.
        Loop = (IsProgramIdle ? Preview.Item : Program.Item)?.Loop == true;
    }

    /// <summary>
    /// Raised around the slot exchange in SwapDecks, before and after Program and Preview change
    /// places.
    /// </summary>
    public event Action? BeforeSwap;
    public event Action? AfterSwap;

    // Raised for every interactive action so that a follower can mirror it.
    public Action<SyncEvent>? CueRaised { get; set; }
    /// <summary>
    /// Cause stamped on events raised by the public commands; automatic paths pass their own cause
    /// instead.
    /// </summary>
    public SyncEventCause CueCause { get; set; }

    /// <summary>
    /// Events are raised after the local action has run, so a listener sees the resulting state.
    /// </summary>
    private void Cue(SyncEvent ev) => CueRaised?.Invoke(ev);

    /// <summary>
    /// FromItemId names the item on air before the take, or null from idle; Take fills in the
    /// effect, duration and start position once the local take has run.
    /// </summary>
    private SyncEvent TakeCue(MediaItemViewModel item, SyncEventCause cause) => new()
    {
        Kind = SyncEventKind.Take,
        Cause = cause,
        ItemId = item.Model.Id,
        FromItemId = IsProgramIdle ? null : Program.Item?.Model.Id,
        Loop = item.Loop,
    };

    //  Follower mode: driven by the remote leader, no automation.
    public bool FollowerMode { get; set; }

    /// <summary>
    /// New settings apply to the next take or fade; a running transition keeps the duration it
    /// started with, while deck volumes are reset at once.
    /// </summary>
    public void ApplySettings(TransitionSettings transition, AudioSettings audio)
    {
        Transition = transition;
        Audio = audio;
        ApplyAudio();
    }

    public void ApplyAudio()
    {
        Program.SetVolume(100);
        // Keep the preview muted unless it shares the program's composite.
        if (!ReferenceEquals(Preview.Composite, Program.Composite)) Preview.SetVolume(0, true);
    }

    /// <summary>
    /// Ignored while a composition runs. The previous preview item loses its flag before the new
    /// one loads; with PreviewAutoPlay the deck plays and loops, otherwise it loops only when the
    /// item itself does.
    /// </summary>
    public void LoadPreview(MediaItemViewModel item)
    {
        if (CompositionActive) return;
        if (Preview.Item is not null) Preview.Item.IsPreview = false;
        Preview.Load(item, Transition.PreviewAutoPlay, Transition.PreviewAutoPlay || item.Loop);
        item.IsPreview = true;
        RefreshLoop();
    }

    [RelayCommand]
    public void Cut() => Take(TransitionKind.Cut);

    [RelayCommand]
    public void Fade() => Take(TransitionKind.Fade);

    [RelayCommand]
    public void TakeDefault() => Take(Transition.Default);

    /// <summary>
    /// The public take carries CueCause; the timed trigger and chain paths call the private
    /// overload with their own cause.
    /// </summary>
    public void Take(TransitionKind kind) => Take(kind, CueCause);

    private void Take(TransitionKind kind, SyncEventCause cause)
    {
        // Does nothing during a composition or a transition or with an empty preview. A fade take
        // dissolves only when FadeMs is positive, the output is not held black and the preview is
        // not the item already on air; every other case swaps the decks at once.
        if (CompositionActive || IsTransitioning) return;
        if (Preview.Item is not { } next) return;
        var ev = TakeCue(next, cause);

        int fadeInAfter = next.Model.FadeInMs;
        bool sameItem = ReferenceEquals(next, Program.Item) && !IsProgramIdle;

        // Retaking the item already on air is never dissolved.
        if (kind == TransitionKind.Fade && Transition.FadeMs > 0 && !IsFadedToBlack && !sameItem)
        {
            ev.Effect = TakeEffect.Dissolve;
            ev.DurationMs = Transition.FadeMs;
            ev.StartPositionMs = DissolveTake(Transition.FadeMs);
            Cue(ev);
            return;
        }

        // Cut path: under a held black only the decks swap; a positive fade-in starts from full
        // black and fades up with the volume, so FadeInMs 400 sets BlackOpacity 1 then takes it to
        // 0 over 400 ms; otherwise black is cleared at once.
        ev.StartPositionMs = SwapDecks();
        if (IsFadedToBlack)
        {
            ev.Effect = TakeEffect.CutUnderBlack;      // under a black output the swap is the whole effect
        }
        else if (fadeInAfter > 0)
        {
            ev.Effect = TakeEffect.CutFadeIn;
            ev.DurationMs = fadeInAfter;
            BlackOpacity = 1.0;
            StartFade(toBlack: false, fadeInAfter);
        }
        else
        {
            ev.Effect = TakeEffect.Cut;
            BlackOpacity = 0.0;
        }
        Cue(ev);
    }

    // A dissolve take: crossfade to the new item over ms; the preview handoff settles when the dissolve ends.
    private double? DissolveTake(int ms, double lateMs = 0, StartPosition? start = null)
    {
        // From idle the outgoing side is the wait screen.
        _outgoingComposite = IsProgramIdle ? null : Program.Composite;
        // The outgoing state must be read before SwapDecks changes which slot is Program.
        _outgoingIdle = IsProgramIdle;
        _dissolveToIdle = false;
        // The swap defers SettlePreview and starts the incoming deck playing; its volume is then
        // forced to 0 and raised by OnFadeTick.
        double? startMs = SwapDecks(dissolve: true, start, lateMs);
        Program.SetVolume(0);                 // the incoming volume is ramped by the fade tick
        // After the swap the previous program sits in the Preview slot, so it is captured here as
        // the side whose volume falls; at the end it is settled as preview and the audio routing
        // drops it.
        var outgoing = Preview;
        StartDissolve(ms, lateMs, () => { SettlePreview(); RefreshDeckAudio(); }, v => outgoing.SetVolume(v));
        return startMs;
    }

    // Stop with a fade: dissolve the program out to the wait screen, then unload it.
    private void DissolveToIdle(int ms, double lateMs = 0)
    {
        // The program deck itself is the outgoing side; nothing new loads, IncomingLayers paints
        // the wait screen, and StopProgramNow unloads the deck when the dissolve completes.
        _outgoingComposite = Program.Composite;
        _outgoingIdle = false;
        _dissolveToIdle = true;
        var outgoing = Program;
        StartDissolve(ms, lateMs, StopProgramNow, v => outgoing.SetVolume(v));
    }

    /// <summary>
    /// Shared start of both dissolve kinds. Duration is floored at 16 ms and the start backdated by
    /// lateMs, so a follower receiving a take 120 ms late begins 120 ms into the curve.
    /// </summary>
    private void StartDissolve(int ms, double lateMs, Action onEnd, Action<int> outgoingVolume)
    {
        _dissolveEnd = onEnd;
        _dissolveOutgoingVolume = outgoingVolume;
        _fadeMs = Math.Max(ms, 16);
        _fadeStart = DateTime.UtcNow - TimeSpan.FromMilliseconds(Math.Max(0, lateMs));
        _curve = new FadeCurve(_fadeStart, _fadeMs, Dissolve: true, false);
        // _dissolving is set before RefreshDeckAudio so the outgoing composite's decoders stay in
        // the mix; any leftover midpoint or chained fade-in from an earlier fade is cleared.
        _dissolving = true;
        RefreshDeckAudio();
        _fadeMidpoint = null;
        _fadeInAfter = false;
        IsTransitioning = true;
        _fadeTimer.Start();
    }

    // lateMs: how much of the transfer's delay already elapsed (applier pullback)
    private double? SwapDecks(bool dissolve = false, StartPosition? start = null, double lateMs = 0)
    {
        // Exchanges the roles of the two slots and puts the new program on air. Returns the
        // position the program starts from: the in point on a restart, the requested position for
        // At, otherwise the live position; null when there is no item or it cannot seek.
        var start0 = start ?? StartPosition.Own;
        var prevProgram = Program;
        var prevPreview = Preview;
        BeforeSwap?.Invoke();
        Program = prevPreview;
        Preview = prevProgram;
        // IsProgramDeck follows the role, not the slot object.
        Program.IsProgramDeck = true;
        Preview.IsProgramDeck = false;
        AfterSwap?.Invoke();
        double? startMs = null;
        // Full volume here; DissolveTake lowers it again straight after.
        Program.SetVolume(100);
        Program.SetPlayerLoop(Program.Item?.Loop == true);
        if (Program.Item is not null)
        {
            Program.Item.IsPreview = false;
            Program.Item.IsProgram = true;
            if (Program.CanSeek)
            {
                // Own with RestartOnTake restarts from the in point; Own without it reports the
                // live position like Keep.
                if (start0.Mode == 0 && Transition.RestartOnTake)
                {
                    Program.Seek(Program.InMs);
                    startMs = Program.InMs;
                }
                else if (start0.Mode == 1)
                {
                    Program.Seek(start0.Ms);
                    startMs = start0.Ms;
                }
                else
                {
                    startMs = Program.Composite?.LivePositionMs ?? Program.PositionMs;
                }
            }
        }
        Program.Play();
        // An empty incoming deck leaves the program idle, which the painting and audio paths show
        // as the wait screen.
        IsProgramIdle = Program.Item is null;
        RefreshLoop();
        // Every swap, a follower's included, restarts the on-air time and the timed trigger from
        // this moment.
        _programOnAirSince = DateTime.UtcNow - TimeSpan.FromMilliseconds(Math.Max(0, lateMs));
        RefreshDeckAudio();
        ArmTimedTrigger();

        // The outgoing item becomes the preview item; its program flag and remaining time are
        // cleared unless the same item stays on air.
        if (Preview.Item is not null)
        {
            Preview.Item.IsPreview = true;
            if (!ReferenceEquals(Preview.Item, Program.Item))
            {
                Preview.Item.IsProgram = false;
                Preview.Item.RemainingText = string.Empty;
            }
        }

        // During a dissolve the preview row still belongs to the outgoing program: defer the handoff
        // (paused first frame / looped auto-preview) until the fade ends, or the outgoing video blinks
        // to its preview state mid-dissolve.
        if (!dissolve) SettlePreview();
        return startMs;
    }

    // After a take the outgoing deck becomes the paused or looping preview, unless it still holds
    // the item on air.
    private void SettlePreview()
    {
        // On a retake of the item on air both slots hold it, and settling would mute and pause
        // what is on air.
        if (Preview.Item is not null && ReferenceEquals(Preview.Item, Program.Item) && !IsProgramIdle) return;
        Preview.SetVolume(0, true);
        // An empty or unseekable deck is only muted.
        if (Preview.Item is null || !Preview.CanSeek) return;
        // With auto-play the outgoing item loops from its in point; otherwise it waits paused on
        // its in point.
        if (Transition.PreviewAutoPlay)
        {
            Preview.SetPlayerLoop(true);
            Preview.Seek(Preview.InMs);
            Preview.Play();
        }
        else
        {
            Preview.Pause();
            Preview.Seek(Preview.InMs);
        }
    }

    [RelayCommand]
    public void Stop()
    {
        // Same guards as Take. A positive FadeMs dissolves to the wait screen unless the output is
        // already black or idle; otherwise the program unloads at once.
        if (CompositionActive || IsTransitioning) return;
        var ev = new SyncEvent { Kind = SyncEventKind.Stop, Cause = CueCause };
        if (Transition.FadeMs > 0 && !IsFadedToBlack && !IsProgramIdle)
        {
            ev.Effect = TakeEffect.Dissolve;
            ev.DurationMs = Transition.FadeMs;
            DissolveToIdle(Transition.FadeMs);
        }
        else
        {
            ev.Effect = TakeEffect.Cut;
            StopProgramNow();
        }
        Cue(ev);
    }

    // Arms the program item's timed advance to its next item; elapsed is the time already spent on air.
    private void ArmTimedTrigger(TimeSpan elapsed = default)
    {
        // Any earlier arming is cancelled first. Nothing is armed in follower mode, without a
        // program item, with NextAfterSeconds at or below 0 or when the next item cannot be
        // resolved.
        _timedTrigger?.Stop();
        _timedTriggerItem = null;
        var item = Program.Item;
        if (FollowerMode || item is null || item.Model.NextAfterSeconds <= 0 || NextOf(item) is null)
            return;
        _timedTriggerItem = item;
        _timedTrigger ??= new DispatcherTimer(DispatcherPriority.Normal);
        // The timer is reused, so the handler is removed before being added to keep a single
        // subscription.
        _timedTrigger.Tick -= OnTimedTrigger;
        _timedTrigger.Tick += OnTimedTrigger;
        // The remaining time is floored at 50 ms: NextAfterSeconds 10 with 9.98 s elapsed gives 20
        // ms, which becomes 50 ms, and an elapsed time past the limit also fires after 50 ms.
        var due = TimeSpan.FromSeconds(item.Model.NextAfterSeconds) - elapsed;
        _timedTrigger.Interval = due < TimeSpan.FromMilliseconds(50) ? TimeSpan.FromMilliseconds(50) : due;
        _timedTrigger.Start();
    }

    private void OnTimedTrigger(object? sender, EventArgs e)
    {
        // One-shot: stopped on its first tick. It advances only if the armed item is still on air
        // and no transition runs, taking with the item's NextTransition under the Trigger cause.
        _timedTrigger?.Stop();
        var item = _timedTriggerItem;
        _timedTriggerItem = null;
        if (FollowerMode || item is null) return;
        if (!ReferenceEquals(Program.Item, item) || IsProgramIdle || IsTransitioning) return;
        if (NextOf(item) is not { } next) return;
        LoadPreview(next);
        Take(item.Model.NextTransition, SyncEventCause.Trigger);
    }

    // Drives a running transition to its end state at once.
    public void FinishTransitionNow()
    {
        // Backdates the start past the longer of the two durations so the tick sees progress 1 and
        // runs the completion. A loop cycle needs two passes: the first reaches black, runs the
        // midpoint and starts the fade-in, the second ends it; four passes bound the loop.
        for (int i = 0; i < 4 && IsTransitioning; i++)
        {
            _fadeStart = DateTime.UtcNow - TimeSpan.FromMilliseconds(Math.Max(_fadeMs, _fadeInMs) + 1);
            // The curve snapshot is moved too, so BlackNow and IncomingLayers read the end values
            // at once.
            if (_curve is { } c) _curve = c with { Start = _fadeStart };
            OnFadeTick(null, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Completes any running transition first, so its completion action has already run when the
    /// program unloads.
    /// </summary>
    public void StopNow() { FinishTransitionNow(); StopProgramNow(); }

    private void StopProgramNow()
    {
        // Hard stop: cancels the timed trigger and the loop-cycle flag, clears the item's program
        // state and unloads the deck; no event is raised here.
        _timedTrigger?.Stop();
        _timedTriggerItem = null;
        _endFadeInProgress = false;
        if (Program.Item is not null)
        {
            Program.Item.IsProgram = false;
            Program.Item.RemainingText = string.Empty;
        }
        Program.Unload();
        IsProgramIdle = true;
        RefreshDeckAudio();
    }

    [RelayCommand]
    public void TogglePause()
    {
        // Only the program deck is toggled, and only when something is on air.
        if (CompositionActive || IsProgramIdle) return;
        TogglePlayPause(Program);
    }

    [RelayCommand]
    public void ToggleLoop()
    {
        if (CompositionActive) return;
        // Flips the loop flag of the same item the Loop property reflects.
        var item = IsProgramIdle ? Preview.Item : Program.Item;
        if (item is null) return;
        item.Loop = !item.Loop;
    }

    public void ItemLoopChanged(MediaItemViewModel item)
    {
        // Applies an item's new loop flag to whichever deck holds it. The program deck follows the
        // flag exactly; a preview-only item loops when auto-play is on or the flag is set. A loop
        // event is sent only while the item is on air.
        if (CompositionActive) return;
        if (ReferenceEquals(Program.Item, item))
        {
            Program.SetPlayerLoop(item.Loop);
            if (!IsProgramIdle)
            {
                // A toggle is a relative command and a fresh snapshot carries the answer: send
                // the resulting state, never the verb.
                Cue(new SyncEvent
                {
                    Kind = SyncEventKind.Loop,
                    Cause = CueCause,
                    Loop = item.Loop
                });
            }
        }
        if (ReferenceEquals(Preview.Item, item) && !ReferenceEquals(Program.Item, item))
            Preview.SetPlayerLoop(Transition.PreviewAutoPlay || item.Loop);
        RefreshLoop();
    }

    [RelayCommand]
    public void ToggleFadeToBlack()
    {
        // Blocked while any transition runs. IsFadedToBlack turns false as the fade up starts but
        // true only when the fade down completes, so during a fade down the output still counts as
        // not black.
        if (IsTransitioning) return;
        var ev = new SyncEvent
        {
            Kind = SyncEventKind.FadeToBlack,
            Cause = CueCause,
            DurationMs = Transition.FadeMs,
            ToBlack = !IsFadedToBlack
        };
        if (IsFadedToBlack)
        {
            IsFadedToBlack = false;
            StartFade(toBlack: false, Transition.FadeMs);
        }
        else
        {
            // The midpoint also makes OnFadeTick ramp the program volume down with the picture.
            StartFade(toBlack: true, Transition.FadeMs, () => IsFadedToBlack = true);
        }
        Cue(ev);
    }

    public void TogglePlayPause(PlayerSlot slot)
    {
        // A slot with no composite is left alone; otherwise the play state picks the direction,
        // and Play or Pause raise the event.
        if (slot.Composite is null) return;
        if (slot.IsPlaying) Pause(slot); else Play(slot);
    }

    public void Play(PlayerSlot slot)
    {
        if (CompositionActive) return;
        slot.Play();
        // The event carries the slot's state after the command.
        CuePlayPause(slot);
    }

    public void Pause(PlayerSlot slot)
    {
        if (CompositionActive) return;
        slot.Pause();
        CuePlayPause(slot);
    }

    public void Seek(PlayerSlot slot, long ms)
    {
        if (CompositionActive) return;
        slot.Seek(ms);
        // The deck is identified by reference to Program; the event carries the position read back
        // after the seek and the play state.
        Cue(new SyncEvent
        {
            Kind = SyncEventKind.Seek,
            Cause = CueCause,
            Deck = ReferenceEquals(slot, Program)
                ? SyncDeck.Program
                : SyncDeck.Preview,
            PositionMs = slot.PositionMs,
            Playing = slot.IsPlaying
        });
    }

    // Position and play state at command time.
    private void CuePlayPause(PlayerSlot slot) => Cue(new SyncEvent
    {
        Kind = SyncEventKind.PlayPause,
        Cause = CueCause,
        Deck = ReferenceEquals(slot, Program)
                ? SyncDeck.Program
                : SyncDeck.Preview,
        Playing = slot.IsPlaying,
        PositionMs = slot.CanSeek ? slot.Composite?.LivePositionMs ?? slot.PositionMs : null
    });

    // --- Auto-advance -----------------------------------------------------
    private void OnSlotNearEnd(PlayerSlot slot)
    {
        // Near-end automation on the program deck only, skipped in follower mode, during a
        // transition, under black or when idle. A looping item runs a loop cycle, an item with a
        // next dissolves into it, and the last item dissolves to the wait screen, all over the
        // item's FadeOutMs.
        if (FollowerMode || !ReferenceEquals(slot, Program) || IsTransitioning
            || IsFadedToBlack || IsProgramIdle)
            return;
        var item = Program.Item;
        if (item is null) return;

        // The end fade runs over the item's own fade-out time.
        int fadeOutMs = Math.Max(16, item.Model.FadeOutMs);
        _endFadeInProgress = true;

        if (item.Loop)
        {
            // Fade out, seek back to the in point and fade in again.
            int fadeInMs = item.Model.FadeInMs > 0 ? item.Model.FadeInMs : fadeOutMs;
            LoopCycle(fadeOutMs, fadeInMs);
            Cue(new SyncEvent
            {
                Kind = SyncEventKind.LoopCycle,
                Cause = SyncEventCause.NearEnd,
                ItemId = item.Model.Id,
                DurationMs = fadeOutMs,
                FadeInMs = fadeInMs
            });
            // Returns with _endFadeInProgress still set; LoopCycle's midpoint clears it once the
            // seek is done.
            return;
        }

        if (NextOf(item) is { } next)
        {
            LoadPreview(next);
            // The item's NextTransition is not consulted here; this path always dissolves.
            var ev = TakeCue(next, SyncEventCause.NearEnd);
            // Dissolve when there is still a next to play; near file end is a move, not an end action.
            ev.Effect = TakeEffect.Dissolve;
            ev.DurationMs = fadeOutMs;
            ev.StartPositionMs = DissolveTake(fadeOutMs);
            Cue(ev);
        }
        else
        {
            DissolveToIdle(fadeOutMs);
            Cue(new SyncEvent
            {
                Kind = SyncEventKind.Stop,
                Cause = SyncEventCause.NearEnd,
                Effect = TakeEffect.Dissolve,
                DurationMs = fadeOutMs
            });
        }
        // Clears the flag set above for the non-looping paths.
        _endFadeInProgress = false;
    }

    private void LoopCycle(int fadeOutMs, int fadeInMs, double lateMs = 0)
    {
        // Fades to black over fadeOutMs with the volume, seeks to the in point and resumes playing
        // at full black, then fades up over fadeInMs. lateMs backdates the fade-out so a follower
        // joins mid-cycle.
        _endFadeInProgress = true;
        StartFade(toBlack: true, fadeOutMs, () =>
        {
            Program.Seek(Program.InMs);
            Program.Play();
            _endFadeInProgress = false;
        }, fadeInAfter: true, fadeInMs, lateMs);
    }

    private MediaItemViewModel? NextOf(MediaItemViewModel item)
    {
        // Null when the item has no NextId, no resolver is set, the id does not resolve or the
        // resolved item is marked missing.
        if (item.Model.NextId is not { } id) return null;
        if (ResolveItem is null) return null;
        var next = ResolveItem(id);
        return next is { IsMissing: false } ? next : null;
    }

    public Func<Guid, MediaItemViewModel?>? ResolveItem { get; set; }

    private void ChainTo(MediaItemViewModel next, bool cut)
    {
        LoadPreview(next);
        if (cut)
        {
            SwapDecks();
            if (IsFadedToBlack) BlackOpacity = 1.0;
        }
        else
        {
            Take(next.Model.NextTransition == TransitionKind.Fade ? TransitionKind.Fade : TransitionKind.Cut);
        }
    }

    private void OnSlotEnded(PlayerSlot slot)
    {
        // Ignored in follower mode, for the preview deck and while a loop cycle crosses the end.
        // With a next item and no running transition, the next item is loaded and taken with the
        // item's NextTransition under the Chain cause; otherwise the program ends and ProgramEnded
        // is sent.
        if (FollowerMode || !ReferenceEquals(slot, Program)) return;
        if (_endFadeInProgress) return; // fade cycle boundary, not a real end
        var item = Program.Item;
        if (item is not null && NextOf(item) is { } next && !IsTransitioning)
        {
            var transitionKind = item.Model.NextTransition;
            LoadPreview(next);
            // Confirmation of a play-out that already ran: the fallback shares the take path
            // but carries its own cause on the wire.
            Take(transitionKind, SyncEventCause.Chain);
            return;
        }
        EndProgram();
        // Reported after the local end.
        Cue(new SyncEvent
        {
            Kind = SyncEventKind.ProgramEnded,
            Cause = SyncEventCause.Auto,
            ItemId = item?.Model.Id
        });
    }

    private void EndProgram()
    {
        // Like StopProgramNow but leaves the timed trigger and the loop-cycle flag untouched.
        if (Program.Item is { } item)
        {
            item.IsProgram = false;
            item.RemainingText = string.Empty;
        }
        Program.Unload();
        IsProgramIdle = true;
        RefreshDeckAudio();
    }

    private void StartFade(bool toBlack, int ms, Action? midpoint = null, bool fadeInAfter = false, int? fadeInMs = null, double lateMs = 0)
    {
        // Both durations are floored at 16 ms, and the fade-in defaults to the fade-out time. The
        // start is backdated by lateMs, and the new curve replaces the old one so BlackNow follows
        // it immediately.
        _fadingToBlack = toBlack;
        _fadeMs = Math.Max(ms, 16);
        _fadeMidpoint = midpoint;
        _fadeInAfter = fadeInAfter;
        _fadeInMs = Math.Max(fadeInMs ?? ms, 16);
        _fadeStart = DateTime.UtcNow - TimeSpan.FromMilliseconds(Math.Max(0, lateMs)); // pulled back on a client
        _curve = new FadeCurve(_fadeStart, _fadeMs, Dissolve: false, toBlack);
        IsTransitioning = true;
        _fadeTimer.Start();
    }

    private void OnFadeTick(object? sender, EventArgs e)
    {
        // Progress is recomputed from the wall clock each tick, clamped to 0..1, with the same
        // smoothstep as FadeCurve: 250 ms into a 1000 ms fade gives eased 0.15625.
        double p = Math.Clamp((DateTime.UtcNow - _fadeStart).TotalMilliseconds / _fadeMs, 0, 1);
        double eased = p * p * (3 - 2 * p);

        if (_dissolving)
        {
            // Linear crossfade of the two decks' volumes.
            _dissolveOutgoingVolume?.Invoke((int)Math.Round(100 * (1 - eased)));
            if (!_dissolveToIdle) Program.SetVolume((int)Math.Round(100 * eased));
            if (p < 1) return;
            // State is cleared before the end action runs, so its RefreshDeckAudio drops the
            // outgoing decoders.
            _fadeTimer.Stop();
            _dissolving = false;
            _curve = null;
            var end = _dissolveEnd;
            _dissolveEnd = null;
            _dissolveOutgoingVolume = null;
            _outgoingComposite = null;
            end?.Invoke();
            // The incoming program ends at full volume; _dissolveToIdle is read here before being
            // reset.
            if (!_dissolveToIdle) Program.SetVolume(100);
            _dissolveToIdle = false;
            IsTransitioning = false;
            return;
        }

        BlackOpacity = _fadingToBlack ? eased : 1.0 - eased;
        // Fading up ramps the volume with the picture; fading down ramps it only when a midpoint
        // is set, so a fade to black without one leaves the volume alone.
        if (!_fadingToBlack) Program.SetVolume((int)Math.Round(100 * eased));
        else if (_fadeMidpoint is not null) Program.SetVolume((int)Math.Round(100 * (1 - eased)));
        if (p < 1) return;

        _fadeTimer.Stop();
        if (_fadingToBlack)
        {
            // The midpoint runs at full black, before any chained fade-in.
            _fadeMidpoint?.Invoke();
            _fadeMidpoint = null;
            if (_fadeInAfter)
            {
                // The fade-in is backdated by the overshoot: a 500 ms fade-out ended on a tick at
                // 516 ms starts the fade-in 16 ms in.
                double late = Math.Max(0, (DateTime.UtcNow - _fadeStart).TotalMilliseconds - _fadeMs);
                StartFade(toBlack: false, _fadeInMs, lateMs: late);
                return;
            }
        }
        else
        {
            Program.SetVolume(100);
        }
        // Dropping the curve hands black back to the BlackOpacity property, which holds the final
        // value just set.
        _curve = null;
        IsTransitioning = false;
    }

    // --- Bootstrapped transfer execution (follower) --------------------------
    // Every command first finishes the local dissolve — a new command overrides the old one, and a fade
    // command or the auto-advance that follows must see a settled discrete state.

    public void ApplyTake(TakeEffect effect, int durationMs, double? startPositionMs, bool loop, double lateMs)
    {
        // Follower replay of a take; returns if the preview is empty. A null start position keeps
        // the deck's live position; otherwise the leader's position is advanced by lateMs and
        // floored at 0, so 1200 with 80 late seeks to 1280.
        FinishTransitionNow();
        if (Preview.Item is not { } next) return;
        next.Loop = loop;
        StartPosition start = startPositionMs.HasValue
                                 ? StartPosition.At((long)Math.Max(0, startPositionMs.Value + lateMs))
                                 : StartPosition.Keep;
        // Cut and CutUnderBlack fall to the default case, as does a dissolve while black.
        switch (effect)
        {
            case TakeEffect.CutFadeIn:
                SwapDecks(start: start, lateMs: lateMs);
                BlackOpacity = 1.0;
                StartFade(toBlack: false, durationMs, lateMs: lateMs);
                break;
            case TakeEffect.Dissolve when !IsFadedToBlack:
                // Identical motion to the user's take and the near-end auto-advance.
                DissolveTake(durationMs, lateMs, start);
                break;
            default:
                // Swap under a black output, or a dissolve degraded to its end state:
                // stay black when a fade-to-black is already in force.
                SwapDecks(start: start, lateMs: lateMs);
                if (!IsFadedToBlack) BlackOpacity = 0.0;
                break;
        }
    }

    public void ApplyStop(int durationMs, double lateMs)
    {
        // Mirrors Stop's choice, using the leader's duration.
        FinishTransitionNow();
        if (durationMs > 0 && !IsFadedToBlack && !IsProgramIdle)
            DissolveToIdle(durationMs, lateMs);
        else
            StopProgramNow();
    }

    public void ApplyFadeToBlack(bool toBlack, int durationMs, double lateMs)
    {
        FinishTransitionNow();
        // A command matching the current black state does nothing; the flag order follows
        // ToggleFadeToBlack.
        if (toBlack == IsFadedToBlack) return;
        if (toBlack)
            StartFade(toBlack: true, durationMs, midpoint: () => IsFadedToBlack = true, lateMs: lateMs);
        else
        {
            IsFadedToBlack = false;
            StartFade(toBlack: false, durationMs, lateMs: lateMs);
        }
    }

    public void ApplyLoopCycle(int fadeOutMs, int fadeInMs, double lateMs)
    {
        FinishTransitionNow();
        // An idle program ignores the cycle; durations are floored at 16 ms like the local
        // near-end path.
        if (IsProgramIdle || Program.Item is null) return;
        LoopCycle(Math.Max(16, fadeOutMs), Math.Max(16, fadeInMs), lateMs);
    }

    public void ApplyProgramEnded()
    {
        // Completes any transition, then unloads like a local end without sending an event.
        FinishTransitionNow();
        EndProgram();
    }

    public void ApplyLoop(bool on)
    {
        // Unlike the other Apply methods this does not finish a running transition.
        if (Program.Item is not { } item || IsProgramIdle) return;
        item.Loop = on;
        Program.SetPlayerLoop(on);
        RefreshLoop();
    }

    // Sets the black state at once.
    public void ForceBlack(bool black)
    {
        // Sets flag, opacity and program volume together after any transition has completed.
        FinishTransitionNow();
        IsFadedToBlack = black;
        BlackOpacity = black ? 1.0 : 0.0;
        Program.SetVolume(black ? 0 : 100);
    }

    // Puts an item on program directly, e.g. from a snapshot.
    public void ReloadProgram(MediaItemViewModel item, long? positionMs, bool playing)
    {
        // The item is loaded into preview only if not already there, then taken with a plain swap
        // at positionMs or, when null, the deck's live position; black is cleared unless held, and
        // a paused snapshot pauses the new program.
        FinishTransitionNow();
        if (!ReferenceEquals(Preview.Item, item)) LoadPreview(item);
        SwapDecks(start: positionMs is { } p ? StartPosition.At(p) : StartPosition.Keep);
        if (!IsFadedToBlack) BlackOpacity = 0;
        if (!playing) Program.Pause();
    }

    // Reloads the program's source and repositions it.
    public void ReloadProgramSource(long? positionMs, bool playing)
    {
        // Reloads the program item in place without a swap; the item keeps its preview flag only
        // if the preview deck holds it too. The seek is skipped when the reloaded deck cannot
        // seek.
        if (Program.Item is not { } item || IsProgramIdle) return;
        Program.Load(item, playing, item.Loop);
        item.IsProgram = true;
        item.IsPreview = ReferenceEquals(Preview.Item, item);
        Program.SetVolume(100);
        if (positionMs is { } position && Program.CanSeek) Program.Seek(position);
        RefreshDeckAudio();
    }

    // Leaving follower mode re-arms the timed trigger and handles an end that was missed.
    public void ResumeAutomation()
    {
        if (!FollowerMode) return;
        FollowerMode = false;
        // The trigger is re-armed for the time left since the program went on air; with no record
        // it gets the full delay.
        ArmTimedTrigger(_programOnAirSince is { } since ? DateTime.UtcNow - since : TimeSpan.Zero);
        // An end reached while following is replayed as a local end, which may chain to the next
        // item.
        if (!IsProgramIdle && Program.IsEnded && !IsTransitioning) OnSlotEnded(Program);
    }

    public void Shutdown()
    {
        // The fade timer stops first so no tick touches disposed decks; the frame presenters go
        // before the compositors they were built on, then both decks.
        _fadeTimer.Stop();
        ProgramFrames.Dispose();
        PreviewFrames.Dispose();
        ProgramCompositor.Dispose();
        PreviewCompositor.Dispose();
        Preview.Dispose();
        Program.Dispose();
    }
}
