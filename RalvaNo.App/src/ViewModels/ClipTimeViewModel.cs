/*
 * Drives the clip clock panel. Each timer tick calls Refresh, which reads either the composition
 * grid (ReadGrid) or the switcher decks (ReadDecks), depending on whether composition is enabled.
 * Clips that are on air go through ReadOnAir or ReadSlot, and the resulting Reading becomes the
 * heading, clock text, progress, badge and clock level. Visibility, count direction and source are
 * saved to the app settings whenever they change. Hiding the panel stops the timer, and showing it
 * again restarts the timer through Refresh.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalvaNo.App.Composite;
using RalvaNo.App.Services;
using RalvaNo.Core.Models;
using RalvaNo.Core.Playback;

namespace RalvaNo.App.ViewModels;

public sealed partial class ClipTimeViewModel : ObservableObject
{
    /// <summary>
    /// About 33.3 ms, so 30 ticks per second, used only while the last Reading had Running set.
    /// </summary>
    private static readonly TimeSpan LiveInterval = TimeSpan.FromMilliseconds(1000.0 / 30.0);
    /// <summary>
    /// Slower tick used whenever nothing is running, so the clock still picks up state changes such
    /// as a clip starting.
    /// </summary>
    private static readonly TimeSpan IdleInterval = TimeSpan.FromMilliseconds(100);

    private readonly MainViewModel _main;
    private readonly System.Windows.Threading.DispatcherTimer _timer;

    [ObservableProperty] private bool _isVisible;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ModeLabel))] private bool _countUp;
    [ObservableProperty] private string _source;
    [ObservableProperty] private string _heading = string.Empty;
    [ObservableProperty] private string _clockText = "--:--:--.--";
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string? _badge;
    [ObservableProperty] private bool _badgeIsOnAir;
    /// <summary>
    /// Set in Refresh: 2 when the reading warns, else 1 when on air, else 0.
    /// </summary>
    [ObservableProperty] private int _clockLevel;
    /// <summary>
    /// The source actually read after ClipTime.Effective resolves Source for the current mode,
    /// which can differ from the choice the user stored.
    /// </summary>
    [ObservableProperty] private string _effectiveSource = "Selected";

    public ClipTimeViewModel(MainViewModel main, System.Windows.Threading.Dispatcher dispatcher)
    {
        _main = main;
        var settings = main.AppSettings;
        // Backing fields are assigned directly so the On...Changed handlers do not run, and
        // settings are not saved again during construction.
        _isVisible = settings.ShowClipTime;
        _countUp = settings.ClipTimeElapsed;
        // A null setting stands for "Selected", mirroring OnSourceChanged, which stores null for
        // that choice.
        _source = settings.ClipTimeSource ?? "Selected";
        // The timer is created stopped at the idle interval; Restart below starts it through
        // Refresh only if the panel is visible.
        _timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal, dispatcher)
        {
            Interval = IdleInterval,
        };
        _timer.Tick += (_, _) => Refresh();
        Restart();
    }

    public string ModeLabel => ClipTime.ModeLabel(CountUp);
    public static string Title => "TEMPO DO CLIPE";
    public static string ClickTip => "Clique para alternar regressivo / progressivo";
    public static string HideText => "Esconder o tempo do clipe";
    public static string ToggleTip => "Mostrar / esconder o TEMPO DO CLIPE junto deste painel";

    /// Selected and Program while the grid is off; otherwise Selected, then one entry per grid layer.
    public IReadOnlyList<string> SourceChoices
    {
        get
        {
            if (!_main.CompositionEnabled)
            {
                return ["Selected", "Program"];
            }
            List<string> choices = ["Selected"];
            // One choice per layer, each in the string form produced by ClipTime.Layer, which
            // LabelOf and ReadGrid later parse back with ClipTime.LayerOf.
            choices.AddRange(_main.CompositionUi.Layers.Select(l => ClipTime.Layer(l.Number)));
            return choices;
        }
    }

    /// <summary>
    /// A layer choice shows that layer's title when a layer with that number still exists;
    /// otherwise, and for non-layer choices, ClipTime.SourceLabel names it.
    /// </summary>
    public string LabelOf(string choice)
    {
        int? number = ClipTime.LayerOf(choice);
        if (number is int n)
        {
            CompositionLayerViewModel? layer = _main.CompositionUi.Layers.FirstOrDefault(l => l.Number == n);
            if (layer is not null)
            {
                return layer.Title;
            }
        }
        return ClipTime.SourceLabel(choice);
    }

    [RelayCommand]
    private void ToggleCountUp() => CountUp = !CountUp;

    [RelayCommand]
    private void ToggleVisible() => IsVisible = !IsVisible;

    partial void OnIsVisibleChanged(bool value)
    {
        _main.AppSettings.ShowClipTime = value;
        SettingsService.Save(_main.AppSettings);
        // Showing the panel refreshes at once, which also starts the timer; hiding it stops the
        // timer.
        Restart();
    }

    partial void OnCountUpChanged(bool value)
    {
        _main.AppSettings.ClipTimeElapsed = value;
        SettingsService.Save(_main.AppSettings);
        Refresh();
    }

    partial void OnSourceChanged(string value)
    {
        // "Selected" is persisted as null, matching the constructor's fallback.
        _main.AppSettings.ClipTimeSource = value == "Selected" ? null : value;
        SettingsService.Save(_main.AppSettings);
        Refresh();
    }

    private void Restart()
    {
        if (IsVisible)
        {
            Refresh();
        }
        else
        {
            _timer.Stop();
        }
    }

    private void Refresh()
    {
        // Needed because OnCountUpChanged and OnSourceChanged call Refresh even while the panel is
        // hidden.
        if (!IsVisible)
        {
            return;
        }
        Reading r = _main.CompositionEnabled ? ReadGrid() : ReadDecks();
        EffectiveSource = r.Source;
        Heading = r.Heading;
        // A fixed text such as "AO VIVO" or "FIM" replaces the formatted clock, and progress then
        // drops to 0.
        ClockText = r.Text ?? ClipTime.Clock(r.ElapsedMs, r.LengthMs, CountUp);
        Progress = r.Text is null ? ClipTime.Progress(r.ElapsedMs, r.LengthMs) : 0;
        Badge = r.Badge;
        BadgeIsOnAir = r.Badge == "NO AR";
        // Warning outranks on-air, so a warning clip on air gets level 2.
        ClockLevel = r.Warning ? 2 : r.OnAir ? 1 : 0;

        // 30 Hz only while a playing clip is actually on screen: the rest of the time the clock
        // idles the UI thread, a panel is not a reason to wake the machine up.
        TimeSpan interval = r.Running ? LiveInterval : IdleInterval;
        // The interval is only reassigned when the running state actually changes between
        // readings.
        if (_timer.Interval != interval)
        {
            _timer.Interval = interval;
        }
        if (!_timer.IsEnabled)
        {
            _timer.Start();
        }
    }

    private Reading ReadGrid()
    {
        CompositionViewModel grid = _main.CompositionUi;
        var r = new Reading { Source = ClipTime.Effective(Source, true, grid.Layers.Count) };
        // A layer source shows whatever that layer is playing, regardless of selection. If no
        // layer has that number, the code falls through to the selected cell.
        if (ClipTime.LayerOf(r.Source) is int n)
        {
            CompositionLayerViewModel? layer = grid.Layers.FirstOrDefault(l => l.Number == n);
            if (layer is not null)
            {
                CompositionCellViewModel? playing = layer.PlayingCell;
                r.Heading = ClipTime.Heading([layer.Title, playing?.DisplayName ?? "nada no ar"]);
                if (playing is not null)
                {
                    ReadOnAir(r, layer, playing);
                }
                return r;
            }
        }
        if (grid.SelectedLayer is not CompositionLayerViewModel selectedLayer
            || grid.SelectedCell is not CompositionCellViewModel cell)
        {
            r.Heading = ClipTime.Heading(["Clipe selecionado", "nenhum"]);
            return r;
        }
        MediaItemViewModel? item = cell.Item;
        if (item is null)
        {
            r.Heading = ClipTime.Heading(["Clipe selecionado", selectedLayer.Title, "célula vazia"]);
            return r;
        }
        r.Heading = ClipTime.Heading(["Clipe selecionado", selectedLayer.Title, cell.DisplayName]);
        // A cell on its layer gets live time; otherwise the clock shows its static length, or a
        // text for live and image media.
        if (cell.IsOnLayer)
        {
            ReadOnAir(r, selectedLayer, cell);
        }
        else
        {
            r.Text = NoTimeline(item);
            r.LengthMs = LengthOf(item);
        }
        return r;
    }

    private void ReadOnAir(Reading r, CompositionLayerViewModel layer, CompositionCellViewModel cell)
    {
        r.OnAir = true;
        r.Badge = "NO AR";
        // The live time only counts if it belongs to this cell's column. Otherwise the reading
        // stays on air with its badge but no elapsed or length, so the clock formats 0 of 0.
        if (!_main.Composition.TryGetLiveTime(layer.Id, out Guid? columnId, out double elapsedMs, out double lengthMs)
            || columnId != cell.Column.Id)
        {
            return;
        }
        r.ElapsedMs = elapsedMs;
        r.LengthMs = lengthMs;
        // An ended layer shows "FIM" as a warning and never counts as running.
        if (layer.IsEnded)
        {
            r.Text = "FIM";
            r.Warning = true;
            return;
        }
        // With no length, the clock shows a media-type text instead of a timeline, and Running
        // stays false, so the timer idles.
        if (lengthMs <= 0 && cell.Item is MediaItemViewModel item)
        {
            r.Text = NoTimeline(item) ?? "AO VIVO";
        }
        r.Warning = layer.IsWarning;
        r.Running = lengthMs > 0;
    }

    private Reading ReadDecks()
    {
        SwitcherViewModel switcher = _main.Switcher;
        var r = new Reading { Source = ClipTime.Effective(Source, false, 0) };
        // Program mode reads the program deck only when it is not idle; otherwise the heading
        // reports nothing on air.
        if (r.Source == "Program")
        {
            MediaItemViewModel? onAir = switcher.IsProgramIdle ? null : switcher.Program.Item;
            r.Heading = ClipTime.Heading(["Programa", onAir?.Name ?? "nada no ar"]);
            if (onAir is not null)
            {
                ReadSlot(r, switcher.Program, onAir, true);
            }
            return r;
        }
        MediaItemViewModel? selected = _main.SelectedItem;
        if (selected is null)
        {
            r.Heading = ClipTime.Heading(["Clipe selecionado", "nenhum"]);
            return r;
        }
        r.Heading = ClipTime.Heading(["Clipe selecionado", selected.Name]);
        // Matching is by reference, so the selected item counts as on program or preview only if
        // it is the same object the slot holds. Program takes precedence and requires a non-idle
        // program.
        if (ReferenceEquals(switcher.Program.Item, selected) && !switcher.IsProgramIdle)
        {
            ReadSlot(r, switcher.Program, selected, true);
        }
        else if (ReferenceEquals(switcher.Preview.Item, selected))
        {
            ReadSlot(r, switcher.Preview, selected, false);
            r.Badge = "PREVIEW";
        }
        else
        {
            r.Text = NoTimeline(selected);
            r.LengthMs = LengthOf(selected);
        }
        return r;
    }

    private static void ReadSlot(Reading r, PlayerSlot slot, MediaItemViewModel item, bool onAir)
    {
        r.OnAir = onAir;
        if (onAir)
        {
            r.Badge = "NO AR";
        }
        // Slots that cannot seek or lack a CompositeRenderer give no position, so only a text is
        // shown, and no text at all for timed media.
        if (!slot.CanSeek || slot.Composite is not CompositeRenderer renderer)
        {
            r.Text = NoTimeline(item) ?? (item.IsLive ? "AO VIVO" : null);
            return;
        }
        double inMs = slot.InMs;
        // Length is measured from the in point. For example, with InMs 2000, EndMs 12000 and a
        // live position of 5000, the length is 10000 and the elapsed time is 3000. An ended slot
        // reports its full length as elapsed.
        r.LengthMs = Math.Max(0, slot.EndMs - inMs);
        r.ElapsedMs = slot.IsEnded ? r.LengthMs : renderer.LivePositionMs - inMs;
        r.Warning = ClipTime.Warns(r.ElapsedMs, r.LengthMs, onAir, item.Loop);
        r.Running = slot.IsPlaying && r.LengthMs > 0;
    }

    /// <summary>
    /// Returns null for timed media, letting callers fall back to the formatted clock.
    /// </summary>
    private static string? NoTimeline(MediaItemViewModel item)
    {
        if (item.IsLive)
        {
            return "AO VIVO";
        }
        if (item.Model.IsImage)
        {
            return "IMAGEM";
        }
        return null;
    }

    private static double LengthOf(MediaItemViewModel item)
    {
        MediaItem model = item.Model;
        // Composite items take their duration from the runtime, or 0 when it has none, instead of
        // from the model's in and out points.
        if (model.Kind == MediaKind.Composite)
        {
            return item.Runtime?.DurationMs ?? 0;
        }
        return ClipTime.LengthMs(model.Duration.TotalSeconds, model.InPoint.TotalSeconds, model.OutPoint.TotalSeconds, model.HasOutPoint);
    }

    /// <summary>
    /// A mutable result filled by the read methods. The defaults (no text, zero times, not running)
    /// produce an idle clock.
    /// </summary>
    private sealed class Reading
    {
        public double ElapsedMs;
        public double LengthMs;
        public string? Text;
        public string? Badge;
        public bool OnAir;
        public bool Warning;
        public bool Running;
        public string Source = "Selected";
        public string Heading = string.Empty;
    }
}
