/*
 * Runs a grid of layered clips as live program output. Each layer's player holds a current clip,
 * an outgoing clip and a pending member, and its clips are leased from a runtime pool. Every fire,
 * eject, restore or remote event becomes a start batch whose members replace what their layers
 * were waiting for. The batch goes on air at submit time or on a later tick, once all its leased
 * clips are warm or ready or the arm timeout has passed. The dispatcher timer then reads each
 * layer's clock for autopilot and ends, ends crossfades, sets audio gains, periodically prepares
 * wanted runtimes and the cue, and publishes a new frame to the switcher. Fader values live on the
 * players, and in a cell-audio map, until a commit writes them into the settings model; the sync
 * methods capture this state or apply a master's.
 */
using System.Windows.Threading;
using RalvaNo.App.Composite;
using RalvaNo.App.ViewModels;
using RalvaNo.Core.Api;
using RalvaNo.Core.Models;
using RalvaNo.Core.Playback;
using RalvaNo.Core.Sync;
using RalvaNo.Media.Audio;

namespace RalvaNo.App.CompositionMode;

/// <summary>
/// The grid's playback: one <see cref="LayerPlayer"/> per layer, fed by start batches that lease their
/// runtimes from the <see cref="RuntimePool"/> and go on air together once every member has a picture.
/// Everything runs on the UI dispatcher; the program column reaches the switcher as a
/// <see cref="CompositionFrame"/> every tick.
/// </summary>
public sealed class CompositionEngine : ICompositionEngine
{
    /// <summary>The engine's clock, in ms: the same stopwatch the switcher fades on.</summary>
    public static double Now => StopwatchClock.Instance.NowMs;

    /// <summary>How long a start waits for its members' first picture before it goes anyway.</summary>
    public const double ArmTimeoutMs = 1500;

    /// <summary>
    /// ClocksChanged fires at most once per 100 ms, and only while some layer has a current clip,
    /// so clock displays do not refresh on every 15 ms tick.
    /// </summary>
    private const double ClocksEveryMs = 100;
    /// <summary>
    /// Prepare runs at most every 200 ms from the tick, but Changed resets the due time to zero so
    /// a state change prepares on the very next tick.
    /// </summary>
    private const double PrepareEveryMs = 200;

    private readonly ICompositionHost _host;
    private readonly DispatcherTimer _timer;
    private readonly RuntimePool _pool;
    /// <summary>
    /// Players by layer id; _order holds the same players in the model's layer order, which is the
    /// stacking order Publish sends bottom to top.
    /// </summary>
    private readonly Dictionary<Guid, LayerPlayer> _players = new();
    private readonly List<LayerPlayer> _order = [];
    /// <summary>
    /// Batches submitted but not yet released; a batch leaves this list on Release, or when Drop
    /// removes its last member.
    /// </summary>
    private readonly List<StartBatch> _batches = [];
    /// <summary>
    /// Uncommitted cell audio by layer and column; CellGain prefers these values over the cell's
    /// stored ones, RemapCell moves an entry with its cell, and any commit clears them.
    /// </summary>
    private readonly Dictionary<(Guid Layer, Guid Column), (double Volume, bool Mute)> _cellAudio = new();
    /// <summary>
    /// The cell each layer last played, set by Play; ModelChanged compares it with the grid to tell
    /// a cell dragged to another column from one that was removed.
    /// </summary>
    private readonly Dictionary<Guid, CompositionCell> _onAirCells = new();
    private readonly CompositionFollower _follower = new();
    /// <summary>
    /// Passed to the autopilot target choice, so random modes draw from one generator for the
    /// engine's lifetime.
    /// </summary>
    private readonly Random _rnd = new();
    private CompositionSettings? _model;
    /// <summary>
    /// _masterDirty means the master fader moved without a commit, and while it is set ModelChanged
    /// keeps the live value over the model's. _loadDirty starts true so the first read of
    /// LoadWarning computes an estimate.
    /// </summary>
    private bool _enabled, _followerMode, _masterDirty, _loadDirty = true;
    /// <summary>
    /// _clocksAt is when ClocksChanged last fired; _prepareDue is the earliest time Tick runs
    /// Prepare again.
    /// </summary>
    private double _master = 1, _audioMaster = 1, _clocksAt, _prepareDue;
    /// <summary>
    /// _seq numbers raised events and is raised to any master sequence seen in ApplyRemote, so
    /// later local events go past it; _generation numbers every published frame.
    /// </summary>
    private long _seq, _generation;
    private Guid _tabId = CompositionTabs.Single;
    /// <summary>
    /// The cached result of EstimateLoad, recomputed only when _loadDirty is set.
    /// </summary>
    private string? _loadWarning;

    public CompositionEngine(ICompositionHost host, Dispatcher dispatcher)
    {
        _host = host;
        // Lazy runtimes keep about one column warm; otherwise a few columns of the tab sit ready.
        _pool = new RuntimePool(dispatcher, () => 1000.0 / Math.Max(1, Main?.OutputFrameRate.Fps ?? 30),
            () => Math.Max(1, _model?.Layers.Count ?? 1) * (host.AppSettings.CompositionLazyRuntimes ? 1 : 4));
        // The pool's frame period comes from the output rate, 30 fps when there is no main view
        // model: 1000 / 30 ≈ 33.3 ms. Its wanted count is layers times one or four, so 3 layers
        // without lazy runtimes give 12. The 15 ms timer is not started here; ApplyEnabled starts
        // it when the grid turns on.
        _timer = new DispatcherTimer(DispatcherPriority.Render, dispatcher) { Interval = TimeSpan.FromMilliseconds(15) };
        _timer.Tick += (_, _) => Tick();
    }

    /// <summary>
    /// Given empty delegates so they can be invoked without a null check; the nullable events below
    /// are invoked with ?.
    /// </summary>
    public event Action StateChanged = delegate { };
    public event Action ClocksChanged = delegate { };
    public event Action<bool>? EnabledChanged;

    /// <summary>A local gesture that the sync master publishes.</summary>
    public event Action<CompositionEventBody>? EventRaised;

    /// <summary>A layer's own end ran here while following.</summary>
    public event Action<Guid>? FollowerEndRan;

    public CompositionSettings? Model => _model;
    public bool Enabled => _enabled;
    public Guid TabId => _tabId;
    public double Master => _master;
    public double AudioMaster => _audioMaster;
    public long StateVersion { get; private set; }
    public Guid? SelectedLayerId { get; private set; }
    public Guid? SelectedColumnId { get; private set; }
    public Guid? CurrentColumnId { get; private set; }
    /// <summary>
    /// Counts layers with a current clip, whether paused, ended or playing.
    /// </summary>
    public int PlayingCount => _order.Count(p => p.Current is not null);
    public RuntimeReaper Reaper => _pool.Reaper;

    public string? LoadWarning
    {
        get
        {
            // The estimate is recomputed on read only after something marked it dirty, such as a
            // clip starting or ejecting or the model changing.
            if (_loadDirty) { _loadDirty = false; _loadWarning = EstimateLoad(); }
            return _loadWarning;
        }
    }

    /// <summary>Follower (sync slave): autopilot waits for the master's events; ticks are kept for adoption.</summary>
    public bool FollowerMode
    {
        get => _followerMode;
        // Every existing clock takes the flag now; Play copies it again onto each clock it starts.
        set { _followerMode = value; foreach (var p in _order) p.Clock.Follower = value; }
    }

    /// <summary>
    /// When the host is not the main view model, Switcher is null too, so publishing, cueing and
    /// audio refresh do nothing.
    /// </summary>
    private MainViewModel? Main => _host as MainViewModel;
    private SwitcherViewModel? Switcher => Main?.Switcher;
    /// <summary>
    /// Off when the grid is disabled or has no model; most control methods return ModeOff in that
    /// case.
    /// </summary>
    private bool Off => !_enabled || _model is null;
    private bool AnySolo => _order.Exists(p => p.Live.Solo);
    /// <summary>
    /// The model narrowed to the shown tab; it dereferences _model, so callers check Off or the
    /// model first.
    /// </summary>
    private CompositionSettings View => CompositionTabs.View(_model!, _tabId);

    // ── Loading ───────────────────────────────────────────────────────────

    public void Load(CompositionSettings? s)
    {
        // Every layer stops while the players still exist, so all leases and pending members
        // return to the pool before the collections are emptied.
        var now = Now;
        foreach (var p in _order) Stop(p, now);
        _batches.Clear();
        _players.Clear();
        _order.Clear();
        _pool.Clear(now);
        _cellAudio.Clear();
        _onAirCells.Clear();
        _follower.Reset();
        _model = s;
        SelectedLayerId = SelectedColumnId = CurrentColumnId = null;
        // A new document shows its first tab, and a null one falls back to the single-tab id.
        _tabId = s is null ? CompositionTabs.Single : CompositionTabs.FirstId(s);
        _master = s?.Master ?? 1;
        // A loaded document's master wins over any uncommitted fader value.
        _masterDirty = false;
        // ModelChanged builds a player for each layer of the new model and applies its enabled
        // state.
        ModelChanged();
    }

    /// <summary>A document replaced the settings object without reloading the grid: what plays goes on.</summary>
    public void Rebind(CompositionSettings? s)
    {
        // If either the new or the current settings object is null, this is a full Load. Otherwise
        // the players stay, and ModelChanged rebinds each one to the new layer object with the
        // same id.
        if (s is null || _model is null) { Load(s); return; }
        _model = s;
        ModelChanged();
    }

    /// <summary>A project is leaving: every clip goes back before its items are reset.</summary>
    public void Reset()
    {
        // The model and tab stay; StopAll also clears the current column, and only the selection
        // is dropped here.
        var now = Now;
        StopAll(now);
        _pool.Clear(now);
        SelectedLayerId = SelectedColumnId = null;
        Changed();
    }

    /// <summary>The model was edited: players follow its layers, and a layer whose cell left or changed stops.</summary>
    public void ModelChanged()
    {
        var now = Now;
        if (_model is { } s)
        {
            // The ids of the layers that still exist, used both to drop players and to check the
            // selection below.
            var ids = s.Layers.Select(l => l.Id).ToHashSet();
            foreach (var gone in _order.Where(p => !ids.Contains(p.LayerId)).ToList())
            {
                Stop(gone, now);
                _players.Remove(gone.LayerId);
            }
            // _order is rebuilt in the model's layer order, so reordering layers in the model
            // changes their stacking in Publish.
            _order.Clear();
            foreach (var layer in s.Layers)
            {
                // An existing player keeps its clips, pending member and clock; only new layers
                // get a fresh player.
                if (!_players.TryGetValue(layer.Id, out var p)) _players[layer.Id] = p = new LayerPlayer(layer);
                p.Model = layer;
                // A player with uncommitted live edits keeps them; others reload opacity, volume
                // and the rest from the model.
                if (!p.Dirty) p.AdoptValues();
                p.Clock.Follower = _followerMode;
                _order.Add(p);
                // A cell dragged to another column of its layer takes what it plays along; one that left stops it.
                if (p.Current is { } c && p.NextColumnId is { } col && CompositionRules.Cell(layer, col)?.ItemId != c.Item.Model.Id
                    && _onAirCells.GetValueOrDefault(p.LayerId) is { } moved && layer.Cells.Contains(moved) && moved.ItemId == c.Item.Model.Id)
                    RemapCell(p.LayerId, col, moved.ColumnId);
                // After any remap, a layer whose current item no longer sits in its column fades
                // out with its transition; for example, emptying the playing cell ejects it.
                if (p.Current is { } on && (p.NextColumnId is not { } at || CompositionRules.Cell(layer, at)?.ItemId != on.Item.Model.Id))
                    EjectNow(p, CompositionRules.EffectiveTransitionMs(p.Live), now);
                // A waiting start or restart whose cell now holds a different item is dropped, and
                // its lease goes back.
                if (p.Pending is { Kind: not MemberKind.Eject, ColumnId: { } pc } m && CompositionRules.Cell(layer, pc)?.ItemId != m.ItemId)
                    Drop(m, now);
            }
            // Resolve keeps the shown tab when it still exists.
            _tabId = CompositionTabs.Resolve(s, _tabId);
            if (SelectedLayerId is { } sl && !ids.Contains(sl)) SelectedLayerId = null;
            if (SelectedColumnId is { } sc && CompositionRules.ColumnIndex(s, sc) < 0) SelectedColumnId = null;
            if (CurrentColumnId is { } cc && CompositionRules.ColumnIndex(s, cc) < 0) CurrentColumnId = null;
            // With no pending master edit, the model's value is taken, so an external edit of the
            // master shows up.
            if (!_masterDirty) _master = s.Master;
        }
        else
        {
            foreach (var p in _order) Stop(p, now);
            _players.Clear();
            _order.Clear();
        }
        _loadDirty = true;
        // May start the timer, or stop everything and detach from the switcher, when the model's
        // enabled flag changed.
        ApplyEnabled(now);
        Publish(now);
        Changed();
    }

    /// <summary>The canvas changed: every leased runtime is rebuilt, what plays comes back where it was.</summary>
    public void RebuildRuntimes()
    {
        // Each distinct item in any cell is handled once, so a layer showing it re-binds to a
        // freshly leased runtime.
        if (_model is not { } s) return;
        foreach (var id in s.Layers.SelectMany(l => l.Cells).Select(c => c.ItemId).Distinct().ToList())
            ItemSourceChanged(id);
    }

    public void Shutdown()
    {
        var now = Now;
        // The timer stops first so no tick touches runtimes while they are being stopped and shut
        // down.
        _timer.Stop();
        StopAll(now);
        // Passes null where the parameter is declared non-nullable, which detaches the composition
        // from the switcher.
        if (Switcher is { } sw) { sw.SetComposition(null!); sw.CompositionAudio = null; }
        _pool.Shutdown(3000);
    }

    private void ApplyEnabled(double now)
    {
        // Acts only when the model's flag differs from the current state; a null model counts as
        // off.
        var on = _model?.Enabled == true;
        if (on == _enabled) return;
        _enabled = on;
        var sw = Switcher;
        // The switcher gets a method group, so it enumerates the current decoders each time it
        // reads them.
        if (on) { if (sw is not null) sw.CompositionAudio = AudioFeeds; _timer.Start(); }
        else
        {
            // Turning off leaves the timer running; Tick then only lets the pool retire runtimes
            // and stops the timer once the pool has no work.
            StopAll(now);
            _pool.Clear(now);
            if (sw is not null)
            {
                sw.SetComposition(null!);
                sw.SetCompositionCue((CompositeRenderer)null!);
                sw.CompositionAudio = null;
            }
        }
        sw?.RefreshDeckAudio();
        EnabledChanged?.Invoke(on);
    }

    // ── Item notices ──────────────────────────────────────────────────────

    public void ItemRemoved(Guid itemId)
    {
        var now = Now;
        foreach (var p in _order)
            if (Clips(p).Any(c => c.Item.Model.Id == itemId) || p.Pending?.ItemId == itemId) Stop(p, now);
        // The pool releases what it holds for the item only after the layers have returned their
        // leases.
        _pool.Drop(itemId, now);
        RefreshAudio();
        Changed();
    }

    /// <summary>The item's source changed: stale runtimes retire and the layers showing it re-bind at the same spot.</summary>
    public void ItemSourceChanged(Guid itemId)
    {
        var now = Now;
        // The pool drops its stale runtimes first, so the leases taken below get rebuilt ones.
        _pool.Drop(itemId, now);
        foreach (var p in _order)
        {
            if (p.Pending is { } m && m.ItemId == itemId) Drop(m, now);
            if (p.Current is not { } c || c.Item.Model.Id != itemId || p.NextColumnId is not { } col) continue;
            var b = NewBatch(SyncEventCause.Operator, "Rebind", null, raise: false);
            // The new start keeps the live position, keeps the clock, uses no transition and stays
            // paused if the old runtime was paused. The batch raises no sync event, and if the
            // pool cannot lease a clip, nothing is submitted and the old clip stays on air.
            if (AddStart(b, p, col, c.Item, c.Runtime.LivePositionMs, 0, keep: true, paused: !c.Runtime.IsPlaying) is null) Submit(b);
        }
    }

    public void ItemTrimChanged(Guid itemId)
    {
        // The pool re-parks its idle runtimes of the item at the new trim.
        _pool.Repark(itemId);
        foreach (var p in _order)
            if (p.Current is { } c && c.Item.Model.Id == itemId)
            {
                var m = c.Item.Model;
                // A shared runtime's trim is left alone; only leased runtimes take the new in and
                // out points, with the in point truncated to whole milliseconds.
                if (!c.Shared) c.Runtime.SetTrim((long)RuntimePool.InOf(m), RuntimePool.OutOf(m));
                // The clock gets the new end and in point so remaining time and autopilot timing
                // follow the trim.
                p.Clock.SetEnd(EndOf(c), RuntimePool.InOf(m));
            }
        Changed();
    }

    public void ItemGeometryChanged(Guid itemId)
    {
        if (Item(itemId) is not { } item) return;
        // Geometry goes to every leased runtime of the item, and a new frame is published so the
        // change shows at once.
        foreach (var rt in RuntimesOf(itemId)) InputRuntimes.ApplyGeometry(rt, item.Model);
        Publish(Now);
    }

    public void ItemGainChanged(Guid itemId)
    {
        if (Item(itemId) is not { } item) return;
        // Input gain and mute go to each leased runtime; the engine sets the fade gain separately
        // in ApplyGains.
        foreach (var rt in RuntimesOf(itemId)) rt.SetInputGain((float)item.Volume, item.Muted);
    }

    /// <summary>The runtimes the grid leases for an item (the item's own shared runtime is not among them).</summary>
    public IEnumerable<CompositeRenderer> RuntimesOf(Guid itemId)
    {
        // Reference equality lists each runtime once, even when a layer and the pool both report
        // it.
        var set = new HashSet<CompositeRenderer>(ReferenceEqualityComparer.Instance);
        foreach (var p in _order)
        {
            foreach (var c in Clips(p))
                if (!c.Shared && c.Item.Model.Id == itemId) set.Add(c.Runtime);
            if (p.Pending?.Clip is { Shared: false } q && q.Item.Model.Id == itemId) set.Add(q.Runtime);
        }
        // The pool's own idle, warm or preview runtimes of the item are added as well.
        foreach (var rt in _pool.RuntimesOf(itemId)) set.Add(rt);
        return set;
    }

    /// <summary>The grid sets this renderer's audio level itself (the overlay fade only raises it).</summary>
    public bool HoldsAudioOf(CompositeRenderer renderer)
        => _enabled && _order.Exists(p => Clips(p).Any(c => ReferenceEquals(c.Runtime, renderer)));

    public void OverlaysChanged() => ApplyGains(Now);

    // ── Control ──────────────────────────────────────────────────────────

    public (double Opacity, double Volume, bool Bypass, bool Solo) Layer(Guid layerId)
        => _players.TryGetValue(layerId, out var p) ? (p.Live.Opacity, p.Live.Volume, p.Live.Bypass, p.Live.Solo) : (1, 1, false, false);

    public string? TriggerCell(Guid layerId, Guid columnId, SyncEventCause cause)
        => Fire(layerId, columnId, cause, cause != SyncEventCause.Auto, "TriggerCell");

    public string? TriggerColumn(Guid columnId, SyncEventCause cause)
    {
        if (Off) return CompositionText.ModeOff;
        var s = _model!;
        if (CompositionRules.ColumnIndex(s, columnId) < 0) return CompositionText.NoColumn;
        var b = NewBatch(cause, "TriggerColumn", columnId);
        string? error = null;
        // ResolveColumn gives one target per layer that takes part, eject targets included; an
        // eject is only added when the layer has something to let go.
        foreach (var t in CompositionRules.ResolveColumn(s, columnId, Usable))
        {
            var p = _players[t.LayerId];
            // The first error is kept while the other layers still fire, so one missing file does
            // not stop the column.
            if (!t.IsEject) error ??= Decide(b, p, columnId, false, cause == SyncEventCause.Auto);
            else if (p.Current is not null || p.Pending is not null) Add(b, p, MemberKind.Eject, null, Transition(p));
        }
        // The column becomes current even if some layers failed, so stepping continues from it.
        CurrentColumnId = columnId;
        Submit(b);
        return error;
    }

    public string? NextColumn(SyncEventCause cause) => StepColumn(CompositionRules.NextColumn, cause);

    public string? PreviousColumn(SyncEventCause cause) => StepColumn(CompositionRules.PrevColumn, cause);

    private string? StepColumn(Func<CompositionSettings, Guid?, Guid?> step, SyncEventCause cause)
    {
        if (Off) return CompositionText.ModeOff;
        // The step runs inside the shown tab from the current column; no neighbour reports
        // NoClips.
        return step(View, CurrentColumnId) is { } c ? TriggerColumn(c, cause) : CompositionText.NoClips;
    }

    public string? LayerNextClip(Guid layerId, SyncEventCause cause) => StepLayer(layerId, 1, cause);

    public string? LayerPreviousClip(Guid layerId, SyncEventCause cause) => StepLayer(layerId, -1, cause);

    private string? StepLayer(Guid layerId, int step, SyncEventCause cause)
    {
        if (Off) return CompositionText.ModeOff;
        if (!_players.TryGetValue(layerId, out var p)) return CompositionText.NoLayer;
        // The neighbour is searched in the shown tab from the layer's current column, skipping
        // unusable items, and fires as a non-single press.
        return CompositionRules.LayerNeighbour(View, p.Model, p.NextColumnId, step, Usable) is { } c
            ? Fire(layerId, c, cause, false, step > 0 ? "LayerNextClip" : "LayerPreviousClip")
            : CompositionText.NoClips;
    }

    public string? EjectLayer(Guid layerId, SyncEventCause cause)
    {
        if (Off) return CompositionText.ModeOff;
        if (!_players.TryGetValue(layerId, out var p)) return CompositionText.NoLayer;
        var b = NewBatch(cause, "EjectLayer", null);
        // Nothing is checked here: on an empty layer, the eject ends with no fade when released.
        Add(b, p, MemberKind.Eject, null, Transition(p));
        Submit(b);
        return null;
    }

    public string? EjectAll(SyncEventCause cause)
    {
        if (Off) return CompositionText.ModeOff;
        var b = NewBatch(cause, "EjectAll", null);
        foreach (var p in _order)
            if (!p.Model.Locked && (p.Current is not null || p.Pending is not null)) Add(b, p, MemberKind.Eject, null, Transition(p));
        // With no column current, the next column step starts from the beginning of the tab's
        // order as NextColumn defines it.
        CurrentColumnId = null;
        Submit(b);
        return null;
    }

    public string? Select(Guid? layerId, Guid? columnId)
    {
        if (_model is not { } s) return CompositionText.ModeOff;
        // Ids are checked before any change, so a bad layer or column leaves the selection
        // untouched.
        if (layerId is { } l && CompositionRules.LayerIndex(s, l) < 0) return CompositionText.NoLayer;
        if (columnId is { } c && CompositionRules.ColumnIndex(s, c) < 0) return CompositionText.NoColumn;
        SelectedLayerId = layerId;
        SelectedColumnId = columnId;
        // Selecting a column of another tab shows that tab.
        if (columnId is { } col && CompositionTabs.OfColumn(s, col) is { } tab) _tabId = tab;
        Changed();
        return null;
    }

    public string? SelectWholeColumn(Guid columnId) => Select(null, columnId);

    public string? SelectTab(Guid tabId)
    {
        if (_model is not { } s) return CompositionText.ModeOff;
        if (CompositionTabs.Index(s, tabId) < 0) return CompositionText.NoTab;
        _tabId = tabId;
        // What plays goes on; only a selection outside the tab is let go.
        if (SelectedColumnId is { } c && CompositionTabs.OfColumn(s, c) != tabId) SelectedLayerId = SelectedColumnId = null;
        Changed();
        return null;
    }

    public string? TriggerSelected(SyncEventCause cause)
    {
        // With a column but no layer selected, the whole column fires.
        if (SelectedColumnId is not { } c) return CompositionText.SelectCell;
        return SelectedLayerId is { } l ? TriggerCell(l, c, cause) : TriggerColumn(c, cause);
    }

    public string? TriggerSelectedColumn(SyncEventCause cause)
        => SelectedColumnId is { } c ? TriggerColumn(c, cause) : CompositionText.SelectColumn;

    /// <summary>A cell moved to another column: what plays or waits there follows it.</summary>
    public void RemapCell(Guid layerId, Guid fromColumnId, Guid toColumnId)
    {
        if (!_players.TryGetValue(layerId, out var p)) return;
        // The layer's on-air column, its waiting member and both clips are moved, so status and
        // geometry keep finding the cell.
        if (p.NextColumnId == fromColumnId) p.NextColumnId = toColumnId;
        if (p.Pending is { } m && m.ColumnId == fromColumnId) m.ColumnId = toColumnId;
        foreach (var c in Clips(p).Append(p.Pending?.Clip))
            if (c is not null && c.ColumnId == fromColumnId) c.ColumnId = toColumnId;
        // An uncommitted cell-audio value moves with the cell.
        if (_cellAudio.Remove((layerId, fromColumnId), out var a)) _cellAudio[(layerId, toColumnId)] = a;
        Changed();
    }

    /// <summary>
    /// Unit clamps to 0..1 and maps NaN to 1: 1.4 becomes 1, -0.2 becomes 0.
    /// </summary>
    public string? SetOpacity(Guid layerId, double value, bool commit) => SetValue(layerId, commit, l => l.Opacity = Unit(value));

    public string? SetVolume(Guid layerId, double value, bool commit) => SetValue(layerId, commit, l => l.Volume = Unit(value));

    public string? SetBypass(Guid layerId, bool on) => SetValue(layerId, true, l => l.Bypass = on);

    public string? SetSolo(Guid layerId, bool on) => SetValue(layerId, true, l => l.Solo = on);

    public string? SetTransition(Guid layerId, int ms, string? type) => SetValue(layerId, true, l =>
    {
        // The time is clamped to 0..MaxTransitionMs; a null type keeps the current transition.
        l.TransitionMs = Math.Clamp(ms, 0, CompositionRules.MaxTransitionMs);
        if (type is not null) l.Transition = CompositionOptions.ParseTransition(type);
    });

    public string? SetBlend(Guid layerId, string blend) => SetValue(layerId, true, l => l.Blend = CompositionOptions.ParseBlend(blend));

    /// <summary>A live value: applied at once, folded into the model on commit (or by <see cref="CommitPending"/>).</summary>
    private string? SetValue(Guid layerId, bool commit, Action<CompositionLayer> set)
    {
        if (!_players.TryGetValue(layerId, out var p)) return CompositionText.NoLayer;
        set(p.Live);
        // Dirty marks values that ModelChanged must not overwrite and CommitPending must write
        // into the model.
        p.Dirty = true;
        // On commit, the player's live values go into its layer model and the host hears of an
        // edit.
        if (commit) { p.CommitValues(); _host.CompositionEdited(); }
        Applied();
        return null;
    }

    public string? SetMaster(double value, bool commit)
    {
        // The master is clamped like the faders; without a commit it stays dirty until
        // CommitPending or a commit.
        _master = Unit(value);
        _masterDirty = true;
        if (commit && _model is { } s) { s.Master = _master; _masterDirty = false; _host.CompositionEdited(); }
        Applied();
        return null;
    }

    /// <summary>The grid's audio master is a live level only: the file has no place for it.</summary>
    public string? SetAudioMaster(double value, bool commit)
    {
        // No dirty flag and no model write; only the live level and the output change.
        _audioMaster = Unit(value);
        Applied();
        return null;
    }

    public string SetCellAudio(Guid layerId, Guid columnId, double volume, bool mute, bool commit)
    {
        // On success this returns an empty string, not null as the other setters do.
        if (!_players.TryGetValue(layerId, out var p)) return CompositionText.NoLayer;
        if (CompositionRules.Cell(p.Model, columnId) is not { } cell) return CompositionText.EmptyCell;
        if (commit)
        {
            // A commit drops the live entry and writes the values straight into the cell, so
            // CellGain reads them from the model from then on.
            _cellAudio.Remove((layerId, columnId));
            CompositionRules.SetCellAudio(cell, volume, mute);
            _host.CompositionEdited();
        }
        else _cellAudio[(layerId, columnId)] = (volume, mute);
        Applied();
        return string.Empty;
    }

    /// <summary>Folds every value still held live (faders, cell audio, master) into the model.</summary>
    public void CommitPending()
    {
        var any = false;
        foreach (var p in _order)
            if (p.Dirty) { p.CommitValues(); any = true; }
        if (_masterDirty && _model is { } s) { s.Master = _master; _masterDirty = false; any = true; }
        // Cell-audio entries are written only while their layer and cell still exist; the rest are
        // lost when the map clears.
        foreach (var ((layerId, columnId), (volume, mute)) in _cellAudio)
            if (_players.TryGetValue(layerId, out var p) && CompositionRules.Cell(p.Model, columnId) is { } cell)
            {
                CompositionRules.SetCellAudio(cell, volume, mute);
                any = true;
            }
        _cellAudio.Clear();
        // The host hears of an edit only when something was actually written.
        if (any) _host.CompositionEdited();
    }

    // ── Reading ──────────────────────────────────────────────────────────

    public bool TryGetLayer(Guid layerId, out LayerStatus status)
    {
        if (!_players.TryGetValue(layerId, out var p)) { status = default; return false; }
        // Status needs to know whether any layer is solo, since solo hides the other layers.
        status = Status(p, Now, AnySolo);
        return true;
    }

    /// <summary>
    /// True when any layer's current clip uses the item; an outgoing clip does not count.
    /// </summary>
    public bool IsOnAir(Guid itemId) => _order.Exists(p => p.Current?.Item.Model.Id == itemId);

    public bool TryGetLiveTime(Guid layerId, out Guid? columnId, out double elapsedMs, out double lengthMs)
    {
        columnId = null;
        elapsedMs = lengthMs = 0;
        if (!_players.TryGetValue(layerId, out var p) || p.Current is null) return false;
        // The column is the layer's on-air column; elapsed time and length come from its clock,
        // not from the runtime.
        columnId = p.NextColumnId;
        elapsedMs = p.Clock.ElapsedMs;
        lengthMs = p.Clock.DurationMs;
        return true;
    }

    /// <summary>What the SOLO bus hears for a cell: its on-air runtime, or its preview.</summary>
    public IReadOnlyList<(IClipAudio, float)> SoloFeeds(Guid layerId, Guid columnId)
        => RuntimeOf(layerId, columnId, out var item) is { } rt ? rt.SoloFeeds((float)item!.Volume) : Array.Empty<(IClipAudio, float)>();

    /// <summary>
    /// A cell with no runtime to show reads a peak of zero.
    /// </summary>
    public float CellPeak(Guid layerId, Guid columnId) => RuntimeOf(layerId, columnId, out _)?.AudioPeak ?? 0f;

    private CompositeRenderer? RuntimeOf(Guid layerId, Guid columnId, out MediaItemViewModel? item)
    {
        item = null;
        // Null when the layer is unknown or the column holds no cell in that layer.
        if (!_players.TryGetValue(layerId, out var p) || CompositionRules.Cell(p.Model, columnId) is not { } cell) return null;
        item = Item(cell.ItemId);
        // The layer's own runtime when the cell is on air, else a preview, warm or shared one.
        return CueRuntime(p, columnId, item);
    }

    public List<CompositionOnAirLayer>? CaptureOnAir()
    {
        if (!_enabled) return null;
        // Only layers with a current clip and column are captured, at their runtime's live
        // position; an empty result becomes null.
        var list = _order.Where(p => p.Current is not null && p.NextColumnId is not null)
            .Select(p => new CompositionOnAirLayer { LayerId = p.LayerId, ColumnId = p.NextColumnId!.Value, PositionMs = p.Current!.Runtime.LivePositionMs })
            .ToList();
        return list.Count > 0 ? list : null;
    }

    public void RestoreOnAir(List<CompositionOnAirLayer> onAir)
    {
        if (Off) return;
        // One batch, so every restored layer goes on air together once its clips are ready. Each
        // start keeps its clock and uses no transition, and layers whose item is gone or missing
        // are skipped.
        var b = NewBatch(SyncEventCause.Operator, "RestoreOnAir", null);
        foreach (var l in onAir)
            if (_players.TryGetValue(l.LayerId, out var p) && CompositionRules.Cell(p.Model, l.ColumnId) is { } cell
                && Item(cell.ItemId) is { IsMissing: false } item)
                AddStart(b, p, l.ColumnId, item, l.PositionMs, 0, keep: true);
        Submit(b);
    }

    /// <summary>The composition as the API protocols read it, in the shown tab.</summary>
    public CompositionApiSnapshot ApiSnapshot(IReadOnlyList<MediaItemViewModel> items, double now)
    {
        var snap = new CompositionApiSnapshot { Enabled = _enabled, Master = CompositionApiState.Percent(_master) };
        if (_model is not { } s) return snap;
        var columns = View.Columns;
        // A 1-based column number in the shown tab; 0 for no column, and FindIndex's -1 plus one
        // also gives 0 for a column outside the tab.
        int Col(Guid? id) => id is { } c ? columns.FindIndex(x => x.Id == c) + 1 : 0;
        int Input(Guid? id)
        {
            // A 1-based position in the given item list, so the third item is input 3; 0 when the
            // item is absent.
            for (var i = 0; i < items.Count; i++) if (items[i].Model.Id == id) return i + 1;
            return 0;
        }
        snap.Column = Col(CurrentColumnId);
        snap.SelectedColumn = Col(SelectedColumnId);
        snap.SelectedLayer = SelectedLayerId is { } sl ? CompositionRules.LayerIndex(s, sl) + 1 : 0;
        // An unknown tab reads as index -1, clamped to 0, and so reports as tab 1.
        snap.Tab = Math.Max(0, CompositionTabs.Index(s, _tabId)) + 1;
        // The tab list is only filled when the model has more than one tab.
        if (CompositionTabs.Count(s) > 1)
            snap.Tabs = s.Tabs!.Select((t, i) => new CompositionApiTab
            {
                Key = CompositionApiState.Key(t.Id), Number = i + 1, Name = CompositionTabs.Title(s, t.Id),
                OnAir = _order.Exists(p => p.Current is not null && p.NextColumnId is { } c && CompositionTabs.OfColumn(s, c) == t.Id),
            }).ToList();
        snap.Columns = columns.Select((c, i) => new CompositionApiColumn
            { Key = CompositionApiState.Key(c.Id), Number = i + 1, Name = CompositionText.ColumnTitle(c.Name, i + 1) }).ToList();
        var anySolo = AnySolo;
        for (var i = 0; i < s.Layers.Count; i++)
        {
            var layer = s.Layers[i];
            // The indexer relies on ModelChanged having made a player for every model layer.
            var p = _players[layer.Id];
            var st = Status(p, now, anySolo);
            var api = new CompositionApiLayer
            {
                Key = CompositionApiState.Key(layer.Id), Number = i + 1, Name = CompositionText.LayerTitle(layer.Name, i + 1),
                Opacity = CompositionApiState.Percent(p.Live.Opacity), Volume = CompositionApiState.Percent(p.Live.Volume),
                Bypass = p.Live.Bypass, Solo = p.Live.Solo, Locked = layer.Locked, IgnoreColumnTrigger = layer.IgnoreColumnTrigger,
                Blend = CompositionOptions.ParseBlend(p.Live.Blend), Transition = CompositionOptions.ParseTransition(p.Live.Transition),
                TransitionMs = p.Live.TransitionMs, Autopilot = CompositionOptions.ParseAutopilot(layer.Autopilot), Visible = st.Visible,
                State = p.Current is null ? CompositionApiState.Empty : st.Ended ? CompositionApiState.Completed
                    : st.Playing ? CompositionApiState.Running : CompositionApiState.Paused,
                Clip = p.Current is null ? 0 : Col(p.NextColumnId), Input = Input(st.ItemId),
                OutgoingInput = p.Fading(now) ? Input(p.Outgoing?.Item.Model.Id) : 0,
                PositionMs = CompositionApiState.Ms(st.PositionMs), DurationMs = CompositionApiState.Ms(st.DurationMs),
                RemainingMs = CompositionApiState.Ms(st.RemainingMs), Warning = st.Warning,
            };
            // Cells are listed only for columns of the shown tab, numbered by their position
            // there.
            for (var n = 0; n < columns.Count; n++)
                if (CompositionRules.Cell(layer, columns[n].Id) is { } cell)
                    api.Cells.Add(new CompositionApiCell
                    {
                        Key = CompositionApiState.Key(cell.ColumnId), Column = n + 1, Input = Input(cell.ItemId),
                        Name = CompositionText.CellTitle(cell.Name, Item(cell.ItemId)?.Name ?? ""), Color = cell.Color,
                        PlayMode = CompositionOptions.ParsePlayMode(cell.PlayMode), Trigger = CompositionOptions.ParseTrigger(cell.Trigger),
                        Connected = p.Current is not null && p.NextColumnId == cell.ColumnId,
                        Selected = SelectedLayerId == layer.Id && SelectedColumnId == cell.ColumnId,
                    });
            snap.Layers.Add(api);
        }
        return snap;
    }

    // ── Sync ─────────────────────────────────────────────────────────────

    /// <summary>The master's sample of the grid; <paramref name="now"/> is the sync clock.</summary>
    public LiveComposition? CaptureLive(double now)
    {
        // Nothing is sampled while the grid is off or has no model.
        if (Off) return null;
        // Two clocks are in play: t is the engine clock and now is the sync clock. Ages measured
        // on t are subtracted from now; a clock started at t = 1000, sampled at t = 4000 with sync
        // now = 9000, reports StartedAt 6000.
        var t = Now;
        var live = new LiveComposition
        {
            Seq = _seq, ColumnId = CurrentColumnId, SelectedLayerId = SelectedLayerId, SelectedColumnId = SelectedColumnId,
            TabId = _tabId, Master = _master,
        };
        foreach (var p in _order)
        {
            var c = p.Current;
            var fading = p.Fading(t);
            // Transition fields are set only while the layer is fading; NextColumnId is the column
            // of the waiting member, if any.
            live.Layers.Add(new LiveLayer
            {
                LayerId = p.LayerId, ColumnId = c is null ? null : p.NextColumnId, ItemId = c?.Item.Model.Id,
                Playing = c?.Runtime.IsPlaying == true, Ended = c is not null && p.Clock.Ended,
                PositionMs = c?.Runtime.LivePositionMs ?? 0, SampledAt = now, StartedAt = now - (t - p.Clock.StartedAtMs),
                Loops = p.Clock.Loops, Bypass = p.Live.Bypass, Solo = p.Live.Solo,
                FromItemId = fading ? p.Outgoing?.Item.Model.Id : null, TransitionAt = fading ? now - (t - p.FadeStartMs) : null,
                TransitionMs = fading ? p.FadeMs : null, NextColumnId = p.Pending?.ColumnId,
                Opacity = p.Live.Opacity, Volume = p.Live.Volume,
            });
        }
        return live;
    }

    /// <summary>A composition event from the master: the starts this viewport does not show yet, caught up by the lateness.</summary>
    public string? ApplyRemote(CompositionEventBody ev, double lateMs)
    {
        if (Off) return CompositionText.ModeOff;
        // Keeping the larger sequence means local events raised later continue after the master's
        // numbering.
        _seq = Math.Max(_seq, ev.Seq);
        // A catch-up batch that raises no event, so applying the master's event never republishes
        // it.
        var b = NewBatch(ev.Cause, ev.Action, ev.ColumnId, lateMs, catchUp: true, raise: false);
        string? error = null;
        // The follower decides which of the event's starts apply, given the local layer states and
        // the lateness.
        foreach (var st in _follower.StartsToApply(ev, LocalLayers(), lateMs))
        {
            if (!_players.TryGetValue(st.LayerId, out var p)) { error ??= CompositionText.NoLayer; continue; }
            // A start with no column is an eject with the master's transition.
            if (st.ColumnId is not { } col) { Add(b, p, MemberKind.Eject, null, st.TransitionMs); continue; }
            // The item comes from the start itself, or else from the local cell in that column.
            var item = Item(st.ItemId ?? CompositionRules.Cell(p.Model, col)?.ItemId ?? Guid.Empty);
            if (item is null || item.IsMissing) { error ??= item is null ? CompositionText.EmptyCell : CompositionText.FileNotFound(item.Path); continue; }
            // The same item already on air in the same column restarts in place instead of leasing
            // a second runtime.
            if (p.Current?.Item == item && p.NextColumnId == col) Add(b, p, MemberKind.Restart, col, st.TransitionMs, st.StartPositionMs);
            else error ??= AddStart(b, p, col, item, st.StartPositionMs, st.TransitionMs, keep: true);
        }
        // The current column follows the event's column; EjectAll clears it; other column-less
        // events leave it.
        if (ev.ColumnId is { } c) CurrentColumnId = c;
        else if (ev.Action == "EjectAll") CurrentColumnId = null;
        Submit(b);
        return error;
    }

    /// <summary>The master's live values: faders, master, selection and the shown tab.</summary>
    public void ApplyLiveValues(LiveComposition c)
    {
        if (_model is not { } s) return;
        var changed = false;
        // Assigns only on a real difference and records it, so repeated identical samples neither
        // bump the state version nor republish.
        void Set<T>(T value, T current, Action<T> set) { if (!EqualityComparer<T>.Default.Equals(value, current)) { set(value); changed = true; } }
        Set(Unit(c.Master), _master, v => _master = v);
        foreach (var l in c.Layers)
            if (_players.TryGetValue(l.LayerId, out var p))
            {
                var live = p.Live;
                Set(Unit(l.Opacity), live.Opacity, v => live.Opacity = v);
                Set(Unit(l.Volume), live.Volume, v => live.Volume = v);
                Set(l.Bypass, live.Bypass, v => live.Bypass = v);
                Set(l.Solo, live.Solo, v => live.Solo = v);
            }
        Set(c.ColumnId, CurrentColumnId, v => CurrentColumnId = v);
        // A selected layer or column is taken only when it is null or also exists in the local
        // model.
        if (c.SelectedLayerId is not { } sl || CompositionRules.LayerIndex(s, sl) >= 0) Set(c.SelectedLayerId, SelectedLayerId, v => SelectedLayerId = v);
        if (c.SelectedColumnId is not { } sc || CompositionRules.ColumnIndex(s, sc) >= 0) Set(c.SelectedColumnId, SelectedColumnId, v => SelectedColumnId = v);
        // The tab is taken only when the master names one that exists locally.
        if (c.TabId is { } tab && CompositionTabs.Index(s, tab) >= 0) Set(tab, _tabId, v => _tabId = v);
        if (changed) Applied();
    }

    public IReadOnlyList<LocalLayerState> LocalLayers()
    {
        var now = Now;
        // Loop length is reported only for looping clips, else 0. Timing needs both the runtime's
        // timing and the clock's timeline, and the last value is true when nothing is waiting.
        return _order.Select(p => p.Current is { } c
            ? new LocalLayerState(p.LayerId, p.NextColumnId, c.Item.Model.Id, c.Runtime.IsPlaying, p.Clock.Ended,
                c.Runtime.HasTiming && p.Clock.HasTimeline, c.Runtime.LivePositionMs,
                p.Clock.PlayMode == CompositionOptions.PlayLoop ? p.Clock.DurationMs : 0, p.Fading(now), p.Pending is null)
            : new LocalLayerState(p.LayerId, null, null, false, false, false, 0, 0, p.Fading(now), p.Pending is null)).ToList();
    }

    /// <summary>Takes the master's run state for a layer showing the same clip (its on-air time and passes).</summary>
    public void AdoptAnchors(Guid layerId, double startedAgoMs, int loops, double sampledAgoMs)
    {
        if (!_players.TryGetValue(layerId, out var p)) return;
        var now = Now;
        // The sample's age turns into a local time (now minus sampledAgoMs) that the clock anchors
        // the master's start age and loop count to.
        p.Clock.AdoptSample(now, now - sampledAgoMs, startedAgoMs, loops);
    }

    /// <summary>The follower puts a layer on the master's cell at the master's position.</summary>
    public string? StartRemote(Guid layerId, Guid? columnId, double positionMs, bool play)
    {
        if (Off) return CompositionText.ModeOff;
        if (!_players.TryGetValue(layerId, out var p)) return CompositionText.NoLayer;
        // A null column means the master's layer is empty, so this one ejects with no fade.
        if (columnId is not { } col) { EjectRemote(layerId); return null; }
        if (CompositionRules.Cell(p.Model, col) is not { } cell || Item(cell.ItemId) is not { } item) return CompositionText.EmptyCell;
        if (item.IsMissing) return CompositionText.FileNotFound(item.Path);
        // A catch-up batch with zero lateness: only the time spent arming is added to the master's
        // position.
        var b = NewBatch(SyncEventCause.Operator, "Follow", null, catchUp: true, raise: false);
        var error = AddStart(b, p, col, item, positionMs, 0, keep: true, paused: !play);
        Submit(b);
        return error;
    }

    public void EjectRemote(Guid layerId)
    {
        if (!_players.TryGetValue(layerId, out var p)) return;
        var now = Now;
        // The waiting member goes first so its lease returns, then the layer empties with no fade.
        if (p.Pending is { } m) Drop(m, now);
        EjectNow(p, 0, now);
        Applied();
    }

    public void SeekRemote(Guid layerId, double positionMs)
    {
        if (!_players.TryGetValue(layerId, out var p) || p.Current is not { Shared: false } c) return;
        // Only leased runtimes are seeked, at a position clamped to zero and truncated to whole
        // milliseconds.
        c.Runtime.Seek((long)Math.Max(0, positionMs));
        p.Clock.Seeked(positionMs);
    }

    public void SetPlayingRemote(Guid layerId, bool playing)
    {
        if (!_players.TryGetValue(layerId, out var p) || p.Current is not { Shared: false } c) return;
        if (playing) c.Runtime.Resume(); else c.Runtime.Pause();
        Changed();
    }

    /// <summary>Fades and waiting starts finish now (before a role swap publishes the state).</summary>
    public void FinishTransitionsNow()
    {
        var now = Now;
        // Every waiting batch goes on air now, ready or not; the copy is needed because Release
        // removes each batch from the list.
        foreach (var b in _batches.ToList()) Release(b, now);
        // Setting the fade start back by the fade length puts each fade at its end, so the Tick
        // below releases outgoing clips; with FadeMs 500 and now 2000, the start becomes 1500.
        foreach (var p in _order) p.FadeStartMs = now - p.FadeMs;
        Tick();
    }

    /// <summary>Leaves follower mode; autopilot changes that fell due while following run now.</summary>
    public void ResumeAutomation()
    {
        FollowerMode = false;
        var now = Now;
        foreach (var p in _order.ToList())
            if (p.Clock.TakeMissed(now).FireAutopilot) Autopilot(p);
        Changed();
    }

    // ── Start batches ─────────────────────────────────────────────────────

    private string? Fire(Guid layerId, Guid columnId, SyncEventCause cause, bool single, string action)
    {
        if (Off) return CompositionText.ModeOff;
        if (!_players.TryGetValue(layerId, out var p)) return CompositionText.NoLayer;
        if (CompositionRules.ColumnIndex(_model!, columnId) < 0) return CompositionText.NoColumn;
        var b = NewBatch(cause, action, null);
        // The auto flag tells the rules this fire came from autopilot, not from a press.
        var error = Decide(b, p, columnId, single, cause == SyncEventCause.Auto);
        Submit(b);
        return error;
    }

    /// <summary>One layer's part of a fire, decided by the cell's state.</summary>
    private string? Decide(StartBatch b, LayerPlayer p, Guid columnId, bool single, bool auto)
    {
        // The same cell already waiting for its picture: a second press adds nothing.
        if (p.Pending is { Kind: MemberKind.Start } waiting && waiting.ColumnId == columnId) return null;
        // The cell may be null; DecideFire treats that as an empty cell.
        var cell = CompositionRules.Cell(p.Model, columnId);
        // A clip whose clock ended counts as not playing, so pressing its cell can start it again
        // instead of acting on a live clip.
        switch (CompositionRules.DecideFire(p.Model, cell, p.NextColumnId, p.Current is not null && !p.Clock.Ended, single, auto, Usable))
        {
            case CellFire.Locked: return CompositionText.LayerLocked;
            // An empty cell is an error only for a single press; in a column fire it is skipped
            // silently.
            case CellFire.Empty: return single ? CompositionText.EmptyCell : null;
            case CellFire.Missing: return CompositionText.FileNotFound(Item(cell!.ItemId)?.Path ?? "");
            case CellFire.Eject: Add(b, p, MemberKind.Eject, null, Transition(p)); return null;
            case CellFire.Restart:
                // The current clip jumps back to its in point with no transition, keeping its
                // lease and clock.
                Add(b, p, MemberKind.Restart, columnId, 0, RuntimePool.InOf(p.Current!.Item.Model));
                return null;
            default: return AddStart(b, p, columnId, Item(cell!.ItemId)!);
        }
    }

    private static StartBatch NewBatch(SyncEventCause cause, string action, Guid? columnId, double lateMs = 0,
                                       bool catchUp = false, bool raise = true)
        => new() { CreatedMs = Now, Cause = cause, Action = action, ColumnId = columnId, LateMs = lateMs, CatchUp = catchUp, RaiseEvent = raise };

    private string? AddStart(StartBatch b, LayerPlayer p, Guid columnId, MediaItemViewModel item, double? positionMs = null,
                             int? transitionMs = null, bool keep = false, bool paused = false)
    {
        // If the pool cannot lease a runtime for the item, the start is reported as file not found
        // and no member is added.
        if (_pool.Take(item) is not { } clip) return CompositionText.FileNotFound(item.Path);
        clip.ColumnId = columnId;
        b.Members.Add(new BatchMember
        {
            Player = p, ColumnId = columnId, ItemId = item.Model.Id, Kind = MemberKind.Start, Batch = b, Clip = clip,
            StartPositionMs = positionMs ?? RuntimePool.InOf(item.Model), TransitionMs = transitionMs ?? Transition(p),
            KeepClock = keep, StartPaused = paused,
        });
        return null;
    }

    /// <summary>
    /// Non-start members carry no clip. A restart names the layer's current item and keeps its
    /// clock; an eject names no item.
    /// </summary>
    private static void Add(StartBatch b, LayerPlayer p, MemberKind kind, Guid? columnId, int transitionMs, double positionMs = 0)
        => b.Members.Add(new BatchMember
        {
            Player = p, ColumnId = columnId, ItemId = kind == MemberKind.Eject ? null : p.Current?.Item.Model.Id, Kind = kind,
            Batch = b, StartPositionMs = positionMs, TransitionMs = transitionMs, KeepClock = kind == MemberKind.Restart,
        });

    /// <summary>The batch's members supersede what their layers were waiting for; it goes on air as soon as it can.</summary>
    private void Submit(StartBatch b)
    {
        var now = Now;
        // The loop runs over a copy: when a batch names one layer twice, dropping the earlier
        // member removes it from this same batch.
        foreach (var m in b.Members.ToList())
        {
            if (m.Player.Pending is { } old) Drop(old, now);
            m.Player.Pending = m;
        }
        // A batch left empty is neither tracked nor published.
        if (b.Members.Count == 0) return;
        _batches.Add(b);
        // Only locally raised batches go out as events; remote, rebind and follow batches stay
        // local.
        if (b.RaiseEvent)
            EventRaised?.Invoke(new CompositionEventBody
            {
                Seq = ++_seq, Cause = b.Cause, ColumnId = b.ColumnId, Action = b.Action,
                Starts = b.Members.Select(m => new CompositionStart
                {
                    LayerId = m.Player.LayerId, ColumnId = m.Kind == MemberKind.Eject ? null : m.ColumnId,
                    ItemId = m.Kind == MemberKind.Eject ? null : m.ItemId, StartPositionMs = m.StartPositionMs, TransitionMs = m.TransitionMs,
                }).ToList(),
            });
        // A batch that is ready at once goes on air now; otherwise the view learns that layers are
        // arming, and Tick releases it later.
        if (Ready(b, now)) Release(b, now);
        else Changed();
    }

    private static bool Ready(StartBatch b, double now)
        => now - b.CreatedMs >= ArmTimeoutMs || b.Members.TrueForAll(m => m.Clip is not { } c || c.Warm || c.IsReady);

    private void Release(StartBatch b, double now)
    {
        // The flag marks the batch as released even after it leaves the list.
        b.Released = true;
        _batches.Remove(b);
        foreach (var m in b.Members)
        {
            var p = m.Player;
            // A member replaced by a later submit no longer owns the layer's waiting slot and does
            // nothing here.
            if (!ReferenceEquals(p.Pending, m)) continue;
            p.Pending = null;
            if (m.Kind == MemberKind.Start) Begin(m, now);
            else if (m.Kind == MemberKind.Eject) EjectNow(p, m.TransitionMs, now);
            else if (p.Current is { } c) Play(p, c, m, now);
        }
        Applied();
    }

    /// <summary>A member stops waiting: its lease goes back.</summary>
    private void Drop(BatchMember m, double now)
    {
        // The layer's waiting slot is cleared only if this member still holds it.
        if (ReferenceEquals(m.Player.Pending, m)) m.Player.Pending = null;
        if (m.Clip is { } c) _pool.Release(c, now);
        m.Batch.Members.Remove(m);
        // A batch whose last member is dropped leaves the pending list, so Tick never releases an
        // empty batch.
        if (m.Batch.Members.Count == 0) _batches.Remove(m.Batch);
    }

    /// <summary>The new clip takes the layer; the one it replaces fades out underneath.</summary>
    private void Begin(BatchMember m, double now)
    {
        var p = m.Player;
        var clip = m.Clip!;
        // A clip still fading out from an earlier change goes back at once, so a layer never fades
        // more than one clip out.
        if (p.Outgoing is { } o) _pool.Release(o, now);
        var old = p.Current;
        var fade = m.TransitionMs;
        // The same shared runtime again: no crossfade with itself.
        if (old is not null && ReferenceEquals(old.Runtime, clip.Runtime)) { _pool.Release(old, now); old = null; fade = 0; }
        p.Outgoing = old;
        p.Current = clip;
        p.NextColumnId = m.ColumnId;
        p.FadeStartMs = now;
        p.FadeMs = fade;
        // A cut: no fade will end to let the replaced clip go, so it goes back now.
        if (p.FadeMs == 0 && p.Outgoing is { } gone) { _pool.Release(gone, now); p.Outgoing = null; }
        // The on-air set changed, so the load warning is recomputed on the next read.
        _loadDirty = true;
        Play(p, clip, m, now);
    }

    /// <summary>Runs a clip from the member's position: play mode, seek, transport and the layer's clock.</summary>
    private void Play(LayerPlayer p, Clip clip, BatchMember m, double now)
    {
        // A member with no column has no cell, which gives the default play mode and no autopilot
        // cell.
        var cell = m.ColumnId is { } col ? CompositionRules.Cell(p.Model, col) : null;
        // Remembered so ModelChanged can follow the cell if it is dragged to another column.
        if (cell is not null) _onAirCells[p.LayerId] = cell;
        var mode = CompositionOptions.ParsePlayMode(cell?.PlayMode);
        double inMs = RuntimePool.InOf(clip.Item.Model), endMs = EndOf(clip), pos = m.StartPositionMs;
        // A late start lands where the other side already is: the lateness plus the time spent arming.
        if (m.Batch.CatchUp) pos += m.Batch.LateMs + (now - m.Batch.CreatedMs);
        // A looping clip wraps a position past its end back into the loop: with in 1000, end 5000
        // and pos 6500, it lands at 1000 + 2500 % 4000 = 3500.
        if (mode == CompositionOptions.PlayLoop && endMs > inMs && pos >= endMs) pos = inMs + (pos - inMs) % (endMs - inMs);
        // A shared runtime's loop, seek and transport belong to the runtime's other user and are
        // left alone.
        if (!clip.Shared)
        {
            clip.Runtime.SetLoop(mode == CompositionOptions.PlayLoop);
            // A restart always seeks; otherwise the runtime seeks only when the target is at least
            // 1 ms from where the pool parked it.
            if (m.Kind == MemberKind.Restart || Math.Abs(pos - clip.ParkedAtMs) >= 1) clip.Runtime.Seek((long)pos);
            if (m.StartPaused) clip.Runtime.Pause(); else clip.Runtime.Resume();
        }
        var k = p.Clock;
        // The clock restarts with the clip's in and end points, play mode, autopilot of the layer
        // and cell, and the layer's transition.
        k.Start(now, inMs, endMs, mode, CompositionRules.EffectiveAutopilot(p.Model, cell), Transition(p));
        // A kept or caught-up start moves the clock to the actual position instead of counting
        // from the in point.
        if (m.KeepClock || m.Batch.CatchUp) k.Seeked(pos);
        k.Follower = _followerMode;
        // True when autopilot from this cell would fire this same cell again.
        k.SelfTarget = m.ColumnId is { } c && TargetOf(p, c, k.Plan.Mode) == c;
    }

    /// <summary>The layer empties: what plays fades out over <paramref name="fadeMs"/>.</summary>
    private void EjectNow(LayerPlayer p, int fadeMs, double now)
    {
        // A clip already fading out goes back first, so at most one clip fades out of a layer.
        if (p.Outgoing is { } o) _pool.Release(o, now);
        p.Outgoing = p.Current;
        p.Current = null;
        p.NextColumnId = null;
        p.Clock.Stop();
        p.FadeStartMs = now;
        // An empty layer has nothing to fade, so the fade length becomes zero.
        p.FadeMs = p.Outgoing is null ? 0 : fadeMs;
        if (p.FadeMs == 0 && p.Outgoing is { } gone) { _pool.Release(gone, now); p.Outgoing = null; }
        _loadDirty = true;
    }

    /// <summary>Everything of a layer goes back at once, no fade.</summary>
    private void Stop(LayerPlayer p, double now)
    {
        // The waiting member goes back first, then whatever is on air leaves with no fade.
        if (p.Pending is { } m) Drop(m, now);
        EjectNow(p, 0, now);
    }

    private void StopAll(double now)
    {
        foreach (var p in _order) Stop(p, now);
        // Every pending batch is forgotten; Stop has already dropped the layers' waiting members
        // and returned their leases.
        _batches.Clear();
        CurrentColumnId = null;
        RefreshAudio();
        Publish(now);
    }

    private void Autopilot(LayerPlayer p)
    {
        // Nothing happens for a layer with no column or when the rules give no target.
        if (p.NextColumnId is not { } col || TargetOf(p, col, p.Clock.Plan.Mode) is not { } target) return;
        // A looping clip that is its own target just goes on looping.
        if (target == col && p.Clock.RestartsInPlace) return;
        // Autopilot fires as a non-single automatic press of the target cell.
        Fire(p.LayerId, target, SyncEventCause.Auto, false, "Autopilot");
    }

    private Guid? TargetOf(LayerPlayer p, Guid columnId, string mode)
    {
        if (_model is not { } s) return null;
        // The target is chosen within the tab of the playing column, which may differ from the
        // shown tab.
        var view = CompositionTabs.View(s, CompositionTabs.OfColumn(s, columnId));
        return CompositionRules.AutopilotTarget(view, p.Model, columnId, mode, _rnd, Usable);
    }

    // ── The tick ──────────────────────────────────────────────────────────

    private void Tick()
    {
        var now = Now;
        if (Off)
        {
            // Off, the timer only lets the pool retire what it still holds.
            _pool.Tick(now);
            // The timer stops once the pool has nothing left to retire; ApplyEnabled starts it
            // again when the grid turns on.
            if (!_pool.HasWork) _timer.Stop();
            return;
        }
        var changed = false;
        // A copy is iterated because Release removes each batch from the list.
        foreach (var b in _batches.ToList())
            if (Ready(b, now)) Release(b, now);
        foreach (var p in _order.ToList())
        {
            // A fade that has run its course sets FadeMs to zero and returns its outgoing clip to
            // the pool.
            if (p.FadeMs > 0 && !p.Fading(now))
            {
                p.FadeMs = 0;
                if (p.Outgoing is { } o) { _pool.Release(o, now); p.Outgoing = null; RefreshAudio(); changed = true; }
            }
            if (p.Current is not { } c) continue;
            // A clock without a timeline takes the end once EndOf reports a positive value, for
            // example when the runtime learns its duration after starting.
            if (!p.Clock.HasTimeline && EndOf(c) is > 0d and var end) p.Clock.SetEnd(end);
            // The clock compares the runtime's live position and end flag with its own plan and
            // says what falls due now.
            var t = p.Clock.Observe(now, c.Runtime.LivePositionMs, c.Runtime.IsEnded);
            // While following, autopilot does not fire here; ResumeAutomation later runs what fell
            // due.
            if (t.FireAutopilot) { if (!_followerMode) Autopilot(p); }
            else if ((t.BeginEndFade || t.Ended) && p.Clock.PlayMode == CompositionOptions.PlayOnceClear)
            {
                // A play-once-clear clip leaves with the layer's transition when its end fade
                // begins, or at once when it has already ended.
                EjectNow(p, t.BeginEndFade ? p.Clock.TransitionMs : 0, now);
                RefreshAudio();
                if (_followerMode) FollowerEndRan?.Invoke(p.LayerId);
            }
            // Changed is raised once after the loop if any clock reported something that acts.
            changed |= t.Acts;
        }
        ApplyGains(now);
        // Prepare runs at most every 200 ms, or on the first tick after a state change.
        if (now >= _prepareDue) { _prepareDue = now + PrepareEveryMs; Prepare(now); }
        _pool.Tick(now);
        Publish(now);
        if (changed) Changed();
        if (PlayingCount > 0 && now - _clocksAt >= ClocksEveryMs) { _clocksAt = now; ClocksChanged(); }
    }

    /// <summary>Audio: the layer's level, the cell's own gain and the fade, under the audio master.</summary>
    private void ApplyGains(double now)
    {
        var anySolo = AnySolo;
        foreach (var p in _order)
        {
            // The layer's audio level from its fader, bypass and solo, under the grid's audio
            // master.
            var level = CompositionRules.AudioGain(p.Live, anySolo) * _audioMaster;
            // The crossfade mix: the current clip gets mix and the outgoing clip 1 - mix; at mix
            // 0.25 and level 0.8 with unity cells, they get 0.2 and 0.6.
            var mix = p.Mix(now);
            if (p.Current is { } c) Gain(c, level * CellGain(p, c) * mix);
            if (p.Outgoing is { } o) Gain(o, level * CellGain(p, o) * (1 - mix));
        }
    }

    private void Gain(Clip c, double gain)
    {
        // A shared runtime that is also an overlay hears the louder of the two.
        if (c.Shared && Switcher?.Overlays is { } overlays && Array.Find(overlays, o => ReferenceEquals(o.Renderer, c.Runtime)) is { } ov)
        {
            // The pool learns the overlay's opacity as the shared runtime's gain, and the rules
            // combine it with the grid's gain.
            _pool.SetSharedGain(c.Runtime, (float)ov.Opacity);
            gain = CompositionRules.SharedAudioGain((float)gain, ov.Opacity);
        }
        // The gain is kept on the clip and given to the runtime as its fade gain.
        c.Gain = (float)gain;
        c.Runtime.SetFadeGain((float)gain);
    }

    private double CellGain(LayerPlayer p, Clip c)
    {
        // A clip with no column has unity cell gain.
        if (c.ColumnId is not { } col) return 1;
        if (_cellAudio.TryGetValue((p.LayerId, col), out var a))
            return a.Mute ? 0 : Math.Clamp(double.IsNaN(a.Volume) ? 1 : a.Volume, 0, CompositionRules.MaxCellVolume);
        // Otherwise the cell's stored audio settings give the gain.
        return CompositionRules.CellAudioGain(CompositionRules.Cell(p.Model, col));
    }

    /// <summary>The program column goes to the switcher: layers bottom to top, crossfades resolved there.</summary>
    private void Publish(double now)
    {
        // Nothing is published while disabled or without a switcher.
        if (!_enabled || Switcher is not { } sw) return;
        var anySolo = AnySolo;
        var layers = new List<CompositionFrameLayer>(_order.Count);
        foreach (var p in _order)
        {
            var blend = CompositionOptions.BlendModeOf(p.Live.Blend);
            var gain = CompositionRules.VideoGain(p.Live, anySolo);
            var fading = p.Fading(now);
            // A playing layer carries its outgoing runtime, fade start and length while fading, so
            // the switcher resolves the crossfade.
            if (p.Current is { } c)
                layers.Add(new(p.LayerId, blend, gain, c.Runtime, fading ? p.Outgoing?.Runtime : null, p.FadeStartMs,
                    fading ? p.FadeMs : 0, GeometryOf(p, c), fading ? GeometryOf(p, p.Outgoing) : null));
            else if (fading && p.Outgoing is { } o)
                layers.Add(new(p.LayerId, blend, gain * (1 - p.Mix(now)), o.Runtime, null, 0, 0, GeometryOf(p, o)));
        }
        // Each frame gets a new generation number.
        sw.SetComposition(new CompositionFrame(++_generation, _master, layers.ToArray()));
    }

    private static InputGeometry? GeometryOf(LayerPlayer p, Clip? c)
        => c?.ColumnId is { } col ? CompositionRules.Cell(p.Model, col)?.Geometry : null;

    /// <summary>The pool's wanted runtimes, the selected cell's preview and the preview monitor's cue.</summary>
    private void Prepare(double now)
    {
        // Tick calls this only when the grid is on, so the model is set.
        var s = _model!;
        var wanted = new List<MediaItemViewModel>();
        var keep = new HashSet<Guid>();
        MediaItemViewModel? selected = null;
        // Adds the items of every layer's cell in the column to the wanted list; protect also puts
        // them in the keep set.
        void Want(Guid columnId, bool protect)
        {
            foreach (var l in s.Layers)
                if (CompositionRules.Cell(l, columnId) is { } cell && Item(cell.ItemId) is { } it)
                {
                    wanted.Add(it);
                    if (protect) keep.Add(it.Model.Id);
                }
        }
        if (SelectedColumnId is { } sc)
        {
            // A selected whole column wants and keeps all its items.
            if (SelectedLayerId is not { } sl) Want(sc, true);
            else if (CompositionRules.Layer(s, sl) is { } l && CompositionRules.Cell(l, sc) is { } cell && Item(cell.ItemId) is { } it)
            {
                selected = it;
                wanted.Add(it);
                keep.Add(it.Model.Id);
            }
        }
        // The next column of the shown tab is wanted but not protected.
        if (CompositionRules.NextColumn(View, CurrentColumnId) is { } next) Want(next, false);
        // Without lazy runtimes, every column of the shown tab is wanted.
        if (!_host.AppSettings.CompositionLazyRuntimes)
            foreach (var c in View.Columns) Want(c.Id, false);
        _pool.SetWanted(wanted, keep);
        // A preview is made only for a selected single cell whose item is not already on air.
        _pool.SetPreview(selected is not null && !IsOnAir(selected.Model.Id) ? selected : null, now);
        Cue();
    }

    /// <summary>The preview monitor shows the selected cell, or the whole selected column.</summary>
    private void Cue()
    {
        if (Switcher is not { } sw || _model is not { } s) return;
        // No selected column clears the cue.
        if (SelectedColumnId is not { } col) { sw.SetCompositionCue((CompositeRenderer)null!); return; }
        if (SelectedLayerId is { } lid)
        {
            var cell = _players.TryGetValue(lid, out var p) ? CompositionRules.Cell(p.Model, col) : null;
            // A selected layer cues just that cell's runtime with its geometry, or clears the cue
            // when the cell is empty.
            sw.SetCompositionCue(cell is null ? null! : CueRuntime(p!, col, Item(cell.ItemId))!, cell?.Geometry);
            return;
        }
        var anySolo = AnySolo;
        var layers = new List<CompositionFrameLayer>();
        foreach (var p in _order)
            if (CompositionRules.Cell(p.Model, col) is { } cell && CueRuntime(p, col, Item(cell.ItemId)) is { } rt)
                layers.Add(new(p.LayerId, CompositionOptions.BlendModeOf(p.Live.Blend), CompositionRules.VideoGain(p.Live, anySolo),
                    rt, null, 0, 0, cell.Geometry));
        // A cue frame always carries generation 0 and master 1.
        sw.SetCompositionCue(new CompositionFrame(0, 1, layers.ToArray()));
    }

    /// <summary>The runtime that shows a cell: the layer's own when the cell is on air, else a ready preview or warm one.</summary>
    private CompositeRenderer? CueRuntime(LayerPlayer p, Guid columnId, MediaItemViewModel? item)
    {
        if (item is null) return null;
        // On air, the cell shows the layer's own runtime.
        if (p.Current is { } c && p.NextColumnId == columnId) return c.Runtime;
        var id = item.Model.Id;
        // Otherwise a preview, then a warm runtime; the item's own runtime is used only for media
        // without a timeline.
        return _pool.PreviewOf(id) ?? _pool.WarmOf(id) ?? (CompositionRules.IsTimelineMedia(item.Model) ? null : item.Runtime);
    }

    // ── Small helpers ─────────────────────────────────────────────────────

    private LayerStatus Status(LayerPlayer p, double now, bool anySolo)
    {
        var visible = CompositionRules.Visible(p.Live, anySolo);
        var pendingColumn = p.Pending is { Kind: not MemberKind.Eject } m ? m.ColumnId : null;
        // An empty layer is Arming while something waits for it, else Empty.
        if (p.Current is not { } c)
            return LayerStatus.EmptyOf(p.LayerId, visible) with
            {
                Phase = p.Pending is null ? LayerPhase.Empty : LayerPhase.Arming, Pending = p.Pending is not null,
                Transitioning = p.Fading(now), PendingColumnId = pendingColumn,
            };
        var k = p.Clock;
        // With no model the warning threshold is 0.
        var warn = k.Warn(_model?.WarnSeconds ?? 0);
        // Phase order: a runtime layer error, then arming, transition, finished, bypassed,
        // warning, playing.
        var phase = c.Runtime.LayerSnapshot.Any(l => !string.IsNullOrEmpty(l.Error)) ? LayerPhase.Error
            : p.Pending is not null ? LayerPhase.Arming : p.Fading(now) ? LayerPhase.Transition : k.Ended ? LayerPhase.Finished
            : !visible ? LayerPhase.Bypassed : warn ? LayerPhase.Warning : LayerPhase.Playing;
        return new LayerStatus(p.LayerId, p.NextColumnId, c.Item.Model.Id, phase, c.Runtime.IsPlaying, k.Ended, p.Fading(now),
            p.Pending is not null, visible, k.ElapsedMs, k.DurationMs, k.RemainingMs, warn, k.EndChanges, k.AutopilotDueMs, k.Loops)
            { PendingColumnId = pendingColumn };
    }

    private string? EstimateLoad()
    {
        if (_model is not { } s) return null;
        var items = new Dictionary<Guid, MediaItem>();
        // TryAdd keeps the first item for a repeated id.
        foreach (var i in _host.Items) items.TryAdd(i.Model.Id, i.Model);
        // Only on-air items are estimated, each with zero extra values, at the host's canvas size,
        // together with the grid's heavy cells.
        var estimate = CompositionLoad.Estimate(
            _order.Where(p => p.Current is not null).Select(p => (p.Current!.Item.Model, 0, 0, 0d)),
            (int)_host.CanvasWidth, (int)_host.CanvasHeight, false, CompositionLoad.HeavyCells(s, id => items.GetValueOrDefault(id)));
        // Warnings are joined on one line; no warnings gives null.
        return estimate.Warnings.Count > 0 ? string.Join(" · ", estimate.Warnings) : null;
    }

    private IEnumerable<IClipAudio> AudioFeeds()
    {
        // Enumerated anew on each read, so the switcher always gets the current and outgoing
        // clips' decoders.
        foreach (var p in _order)
            foreach (var c in Clips(p))
                foreach (var d in c.Runtime.AudioDecoders) yield return d;
    }

    private void RefreshAudio() => Switcher?.RefreshDeckAudio();

    /// <summary>A change reached the output: gains, frame and view follow at once.</summary>
    private void Applied()
    {
        // Audio, frame, deck audio and the view all follow immediately, without waiting for the
        // next tick.
        var now = Now;
        ApplyGains(now);
        Publish(now);
        RefreshAudio();
        Changed();
    }

    private void Changed()
    {
        // The version lets readers tell a new state; zeroing the due time makes the next tick run
        // Prepare.
        StateVersion++;
        _prepareDue = 0;
        StateChanged();
    }

    private static IEnumerable<Clip> Clips(LayerPlayer p)
    {
        // The current clip first, then the one fading out.
        if (p.Current is { } c) yield return c;
        if (p.Outgoing is { } o) yield return o;
    }

    private MediaItemViewModel? Item(Guid id)
    {
        // A linear search over the host's items; the first match wins.
        foreach (var i in _host.Items) if (i.Model.Id == id) return i;
        return null;
    }

    /// <summary>
    /// An item counts as usable only when it exists and its file is not missing.
    /// </summary>
    private bool Usable(Guid itemId) => Item(itemId) is { IsMissing: false };

    private static int Transition(LayerPlayer p) => CompositionRules.EffectiveTransitionMs(p.Live);

    private static double EndOf(Clip c)
    {
        var m = c.Item.Model;
        // Media without a timeline has no end, given as 0, which also keeps Tick from setting a
        // clock end.
        if (!CompositionRules.IsTimelineMedia(m)) return 0;
        if (m.HasOutPoint) return m.OutPoint.TotalMilliseconds;
        // The out point wins, then the item's duration, then the runtime's own duration.
        return m.Duration > TimeSpan.Zero ? m.Duration.TotalMilliseconds : c.Runtime.DurationMs;
    }

    /// <summary>
    /// NaN becomes 1; other values are clamped to 0..1.
    /// </summary>
    private static double Unit(double v) => double.IsNaN(v) ? 1 : Math.Clamp(v, 0, 1);
}
