using System.Collections.ObjectModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalvaNo.Core.Formatting;
using RalvaNo.Core.Models;
using RalvaNo.Core.Timers;

namespace RalvaNo.App.ViewModels;

/// <summary>
/// The timers, app-wide and identity based: dragging a timer between playlists keeps
/// its <c>Running</c>/<c>Elapsed</c>/<c>Visible</c> state, and a timer on a
/// playlist/schedule item is the same timer as in the composition that referenced it
/// (it resolves to its root) — start it there and both views run, and its visibility is
/// shared. <see cref="Sync"/> is called whenever the playback items change.
/// </summary>
public static class TimerHub
{
    /// <summary>
    /// Raised after <see cref="Sync"/> has reconciled the timers with the playback items.
    /// </summary>
    public static event Action? Synced;

    public static ObservableCollection<TimerViewModel> Timers { get; } = new();

    public static TimerLinks Links { get; private set; } = TimerLinks.Empty;

    /// <summary>
    /// The timer viewmodel for this timer — the one of its root if it's a reference to a
    /// timer defined in another composition, created on demand. <paramref name="ownerName"/>
    /// is the composition being shown (used the first time, when the timer didn't exist yet).
    /// </summary>
    public static TimerViewModel Get(CompositeLayer def, string ownerName = "")
    {
        var root = Links.Root(def);
        // The owner of the definition: the root's own composition. A reference
        // borrows the root's composition without changing it — the host view
        // passes its own name and must not be overwritten by the archetype's.
        if (!ReferenceEquals(root, def))
            ownerName = Links.Find(root.Id)?.Owner.Name ?? ownerName;
        // Looked up by the root's Id, so every reference to the same archetype returns the same
        // viewmodel. The ownerName is used only when the viewmodel is first created.
        var existing = Timers.FirstOrDefault(x => x.Id == root.Id);
        if (existing == null)
        {
            existing = new TimerViewModel(root, ownerName);
            Timers.Add(existing);
        }
        return existing;
    }

    public static TimerViewModel? Find(CompositeLayer def)
    {
        var id = Links.Root(def).Id;
        return Timers.FirstOrDefault(x => x.Id == id);
    }

    /// <summary>
    /// Syncs the timers with the playback items: every layer that has its own timer gets
    /// a timer viewmodel, bound to it and told which other compositions share it.
    /// Dropped ones are removed (and stopped).
    /// </summary>
    public static void Sync(IEnumerable<MediaItem> items)
    {
        // Links is replaced before any Get or Bind call below, so Root and Find resolve against
        // the new playback items.
        Links = new TimerLinks(items);
        var live = new HashSet<Guid>();
        foreach (var c in Links.All)
            if (Links.HasOwnTimer(c.Layer))
            {
                live.Add(c.Layer.Id);
                // Get may create the viewmodel, and its constructor already binds it. The Bind
                // call after it also refreshes a viewmodel that already existed with this item's
                // definition.
                var tile = Get(c.Layer, c.Owner.Name);
                tile.Bind(c.Layer, c.Owner.Name);
                // The other places the timer is shared in (not this one).
                tile.SharedWith = Links.SharedWith(c.Layer);
            }
        // Copied with ToList because Timers is modified inside the loop.
        foreach (var t in Timers.Where(t => !live.Contains(t.Id)).ToList())
        {
            // A timer that's no longer referenced stops refreshing.
            t.Stop();
            Timers.Remove(t);
        }
        Synced?.Invoke();
    }
}

/// <summary>
/// A timer shown in the interface. Its state (<see cref="IsRunning"/>,
/// <see cref="ElapsedMs"/>, <see cref="Visible"/>) follows the playback timer this
/// definition refers to. The definition — reading and visibility — is the same
/// instance across compositions (when several reference one archetype).
/// </summary>
public sealed partial class TimerViewModel : ObservableObject
{
    // Mode, countdown duration, visibility and "blink when it hits zero" live in the
    // definition (CompositeLayer.TimerMode / TimerSeconds / Visible / BlinkAtZero,
    // saved). The state (Running / Elapsed) comes from the timer below.
    private readonly EventTimer _timer = new();
    private readonly DispatcherTimer _ui;

    public TimerViewModel(CompositeLayer definition, string ownerName)
    {
        Definition = definition;
        OwnerName = ownerName;
        _timer.ReachedZero += () => { if (BlinkAtZero) IsBlinking = true; };
        // The 100 ms refresh drives both the displayed time and the blink phase. It runs from
        // construction until Stop is called.
        _ui = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(100) };
        _ui.Tick += (_, _) => Refresh();
        _ui.Start();
        Bind(definition, ownerName);
    }

    /// <summary>Presets in minutes.</summary>
    public static TimeSpan[] Presets { get; } =
    [
        TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(20),
        TimeSpan.FromMinutes(30), TimeSpan.FromHours(1)
    ];

    public static TimerMode[] Modes { get; } = Enum.GetValues<TimerMode>();

    [ObservableProperty] private string _displayText = "05:00";
    [ObservableProperty] private bool _isRunning;
    [ObservableProperty] private bool _isOver;
    [ObservableProperty] private bool _isBlinking;
    [ObservableProperty] private bool _blinkPhase;
    [ObservableProperty] private bool _visible = true;
    [ObservableProperty] private TimerMode _mode;
    [ObservableProperty] private int _minutes = 5;
    [ObservableProperty] private int _seconds;
    [ObservableProperty] private bool _blinkAtZero = true;
    /// <summary>
    /// Display override: when true the hours segment is always shown (rather
    /// than only for ≥ 1 h values).
    /// </summary>
    [ObservableProperty] private bool _showHours;

    /// <summary>The identity of the timer: the one of its definition.</summary>
    public Guid Id => Definition.Id;

    /// <summary>
    /// Offset added to the system's local clock for displaying a <b>Clock</b> timer.
    /// Zero otherwise (local clock).
    /// </summary>
    public static TimeSpan WallOffset { get; set; }

    /// <summary>Elapsed time of the timer, in milliseconds.</summary>
    public double ElapsedMs => _timer.Elapsed.TotalMilliseconds;

    /// <summary>
    /// Follows the playback timer this definition refers to: the running state and the
    /// elapsed time are restored when they differ (by more than 50 ms), and the
    /// visibility is taken over.
    /// </summary>
    public void Follow(bool running, double elapsedMs, bool visible)
    {
        // The 50 ms tolerance keeps small drift between the playback timer and this one from
        // forcing a restore on every update. A mismatch in the running state always restores,
        // whatever the elapsed time.
        if (running != _timer.IsRunning || Math.Abs(_timer.Elapsed.TotalMilliseconds - elapsedMs) > 50)
        {
            _timer.Restore(TimeSpan.FromMilliseconds(elapsedMs), running);
            // Blinking is cleared only when the restored position is no longer past zero. A timer
            // that is still over keeps blinking.
            if (!_timer.IsOver) IsBlinking = false;
            Refresh();
        }
        if (Visible != visible) Visible = visible;
    }

    public CompositeLayer Definition { get; private set; }

    /// <summary>
    /// Which composition this tile shows the timer in. When the timer is shared between
    /// compositions the tile's label says it (<see cref="Label"/>).
    /// </summary>
    public string OwnerName { get; private set; }

    private IReadOnlyList<string> _sharedWith = Array.Empty<string>();

    /// <summary>
    /// The other compositions where the same timer is placed too (besides
    /// <see cref="OwnerName"/>). Non-empty = shared.
    /// </summary>
    public IReadOnlyList<string> SharedWith
    {
        get => _sharedWith;
        // The values are compared by content, so an equal list assigned again on each Sync does
        // not raise a Label change.
        set { if (_sharedWith.SequenceEqual(value)) return; _sharedWith = value; OnPropertyChanged(nameof(Label)); }
    }

    /// <summary>
    /// Panel label: the timer and the composition it belongs to. Shared between
    /// compositions it also says where else — one timer can appear in several
    /// compositions and is the same object in all of them.
    /// </summary>
    public string Label => SharedWith.Count == 0
        ? Definition.Name + " · " + OwnerName
        : $"{Definition.Name} · {OwnerName} (também em {string.Join(", ", SharedWith)})";

    private bool _binding;

    /// <summary>
    /// Rebinds to the current playback item (the authority): the timer may have been
    /// dragged between playlists, or become a reference to another one, and takes on
    /// that instance's mode/duration and visibility.
    /// The timer only resets (while stopped) when the mode or the countdown changed.
    /// </summary>
    public void Bind(CompositeLayer definition, string ownerName)
    {
        // The guard covers only the property writes inside the try block. The handlers see
        // _binding as true there, so they don't write the same values back into the definition or
        // reset a running timer.
        _binding = true;
        try
        {
            Definition = definition;
            OwnerName = ownerName;
            // A negative stored duration is treated as zero, so both the countdown and the
            // Minutes/Seconds fields start at 0.
            var countdown = TimeSpan.FromSeconds(Math.Max(0, definition.TimerSeconds));
            // Decided before the mode and countdown are copied into the timer below, while those
            // still hold the previous binding's values. Computed after them it would always be
            // false, and a changed definition would never reset the timer.
            var threshold = _timer.Mode != definition.TimerMode || _timer.CountdownFrom != countdown;
            Visible = definition.Visible;
            Mode = definition.TimerMode;
            // Example: TimerSeconds = 125 gives Minutes = 2 and Seconds = 5.
            Minutes = Math.Max(0, definition.TimerSeconds) / 60;
            Seconds = Math.Max(0, definition.TimerSeconds) % 60;
            BlinkAtZero = definition.BlinkAtZero;
            ShowHours = definition.ShowHours;
            _timer.Mode = Mode;
            _timer.CountdownFrom = countdown;
            // A running timer keeps its elapsed time when a new binding changes its mode or
            // duration. Only a stopped one is reset.
            if (threshold && !_timer.IsRunning)
                _timer.Reset();
        }
        finally { _binding = false; }
        OnPropertyChanged(nameof(Label));
        Refresh();
    }

    private void ApplyCountdown()
    {
        if (_binding) return;
        // Setting Minutes or Seconds here raises its changed handler again, which calls this
        // method again. The nested call sees values already in range, so it applies them and
        // returns; the outer call then applies the same values a second time.
        if (Minutes < 0) Minutes = 0;
        if (Seconds < 0) Seconds = 0;
        if (Seconds > 59) Seconds = 59;
        // With Seconds held to 0–59, 7 min 30 s becomes a 00:07:30 countdown and is saved as 450
        // seconds. Minutes has no upper limit here, so 90 minutes becomes 01:30:00.
        _timer.CountdownFrom = new TimeSpan(0, Minutes, Seconds);
        Definition.TimerSeconds = Minutes * 60 + Seconds;
        IsBlinking = false;
        Refresh();
    }

    // Handler bodies run at construction (the binding in Bind), hence the guard.
    partial void OnBlinkAtZeroChanged(bool value) { if (!_binding) Definition.BlinkAtZero = value; }

    partial void OnVisibleChanged(bool value)
    {
        // Writing back only on UI changes: while rebinding (Bind) the value comes from
        // the definition.
        if (!_binding) Definition.Visible = value;
    }

    partial void OnModeChanged(TimerMode value)
    {
        _timer.Mode = value;
        if (!_binding)
        {
            Definition.TimerMode = value;
            if (!_timer.IsRunning) _timer.Reset();
        }
        IsBlinking = false;
        Refresh();
    }

    partial void OnMinutesChanged(int value) => ApplyCountdown();
    partial void OnSecondsChanged(int value) => ApplyCountdown();

    partial void OnShowHoursChanged(bool value)
    {
        if (!_binding) Definition.ShowHours = value;
        Refresh();
    }

    [RelayCommand]
    public void Toggle()
    {
        _timer.Toggle();
        IsBlinking = false;
        Refresh();
    }

    [RelayCommand]
    public void Start()
    {
        _timer.Start();
        IsBlinking = false;
        // Starting a timer makes it visible.
        Visible = true;
        Refresh();
    }

    [RelayCommand]
    public void Pause()
    {
        _timer.Pause();
        Refresh();
    }

    [RelayCommand]
    public void Reset()
    {
        _timer.Reset();
        IsBlinking = false;
        Refresh();
    }

    [RelayCommand]
    public void ToggleVisible() => Visible = !Visible;

    [RelayCommand]
    public void ApplyPreset(TimeSpan preset)
    {
        Mode = TimerMode.Countdown;
        // TotalMinutes is truncated, so the 1 h preset becomes Minutes = 60, Seconds = 0. Each
        // assignment applies the countdown on its own, and the reset afterwards starts the timer
        // from the new value even if it was running.
        Minutes = (int)preset.TotalMinutes;
        Seconds = preset.Seconds;
        _timer.Reset();
        Refresh();
    }

    /// <summary>Adds a minute to the timer.</summary>
    [RelayCommand]
    public void AddMinute() => Adjust(TimeSpan.FromMinutes(1));

    [RelayCommand]
    public void RemoveMinute() => Adjust(TimeSpan.FromMinutes(-1));

    private void Adjust(TimeSpan delta)
    {
        _timer.Adjust(delta);
        // The display fields are read back from the adjusted timer, not computed from the delta.
        // Setting them runs ApplyCountdown, which saves the same duration into the definition.
        Minutes = (int)_timer.CountdownFrom.TotalMinutes;
        Seconds = _timer.CountdownFrom.Seconds;
        IsBlinking = false;
        Refresh();
    }

    public void Stop() => _ui.Stop();

    private void Refresh()
    {
        _timer.Tick();
        IsRunning = _timer.IsRunning;
        IsOver = _timer.IsOver;
        // The clock mode always shows hours. The other modes show them when ShowHours is set, or
        // once the current value reaches one hour.
        var showHours = ShowHours || Mode == TimerMode.Clock || _timer.Current >= TimeSpan.FromHours(1);
        DisplayText = Mode == TimerMode.Clock
            ? (DateTime.Now + WallOffset).ToString("HH:mm:ss")
            : TimeFormatting.Timer(_timer.Current, showHours);
        // Alternates every half second of the wall clock. A timestamp in the first 0–499 ms of a
        // second gives phase 0 (shown), and 500–999 ms gives phase 1 (hidden). At the 100 ms
        // refresh that is about five ticks per phase.
        BlinkPhase = IsBlinking && DateTime.UtcNow.Millisecond / 500 % 2 == 0;
    }
}
