/*
 * Holds the screen state of one layer row in a composition and sends the user's edits back to its
 * owning CompositionViewModel. The owner pushes saved layer settings and live mix values in
 * through Update, and rebuilds the row's cells, one per column, through SyncCells. Setters and
 * change hooks forward edits to the owner only when Owner.IsRefreshing is false, so values written
 * in by Update during a refresh are not sent straight back. Each playback tick goes through
 * ApplyLive, which stores the LayerStatus, derives the ended, warning, progress and countdown
 * state, then rebuilds the time readout and the playing cell's tally in that order. Every command
 * is a one-line call into the owner.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalvaNo.App.CompositionMode;
using RalvaNo.Core.Formatting;
using RalvaNo.Core.Models;
using RalvaNo.Core.Playback;

namespace RalvaNo.App.ViewModels;

/// <summary>
/// One row of the layer stack — identified by <see cref="Id"/>, NOT by its
/// slot: dragging a row swaps the physical layers themselves
/// (<see cref="CompositionViewModel.MoveLayer"/>), so the inspector's
/// "Layer N" header and the matrix's focus border follow the media rather than staying glued to a
/// slot number. <see cref="Number"/> is just the row's 1-based position. Volume, opacity and the
/// Bypass/Solo switches are LIVE — they act on the same `CompositionLayerPlayback` the transport
/// drives right away; the rest of the options apply on the next trigger.
/// </summary>
public sealed partial class CompositionLayerViewModel : ObservableObject
{
    /// <summary>
    /// Cell views keyed by column id, so a column's view object is reused across syncs instead of
    /// being rebuilt; SyncCells drops the keys of columns that no longer exist.
    /// </summary>
    private readonly Dictionary<Guid, CompositionCellViewModel> _cells = new();

    /// <summary>
    /// Backing fields for the hand-written Opacity and Volume properties; both start at 100
    /// percent.
    /// </summary>
    private double _opacity = 100;
    private double _volume = 100;
    private CompositionCellViewModel? _pendingCell;
    /// <summary>
    /// Last status handed to ApplyLive; DurationMs, RemainingMs, EndChanges and the tally's
    /// visibility check all read from it, so they stay stale until the next ApplyLive.
    /// </summary>
    private LayerStatus _status;

    internal CompositionLayerViewModel(CompositionViewModel owner, Guid id)
    {
        Owner = owner;
        Id = id;
    }

    /// <summary>Set when this row's device is open in another composition tab — the tally
    /// shows elsewhere instead of here, but the row stays put.</summary>
    internal string? ElsewhereName { get; set; }

    /// <summary>The tab where <see cref="ElsewhereName"/> got this row's tally.</summary>
    internal Guid? ElsewhereTab { get; set; }

    [ObservableProperty]
    private string? _elsewhereBadge;

    [ObservableProperty]
    private string? _elsewhereTip;

    public CompositionViewModel Owner { get; }

    public ObservableCollection<CompositionCellViewModel> Cells { get; } = new();

    /// <summary>Stable identifier — the inspector/matrix keep following the media when its row moves.</summary>
    public Guid Id { get; }

    /// <summary>The row's 1-based stack position (row 1 on top).</summary>
    [ObservableProperty]
    private int _number;

    /// <summary>Where the row is shown, stacked: 0 = top row (the last layer), as CompositionNavigation.DisplayRow.</summary>
    [ObservableProperty]
    private int _displayRow;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDimmed))]
    private bool _bypass;

    [ObservableProperty]
    private bool _solo;

    /// <summary>🔒 — when it's on, no command, mouse or keyboard moves this row.</summary>
    [ObservableProperty]
    private bool _locked;

    /// <summary>No manual column fires this row before the timeline gives way.</summary>
    [ObservableProperty]
    private bool _ignoreColumnTrigger;

    [ObservableProperty]
    private string _name = string.Empty;

    /// <summary>The "Layer N" header label — <see cref="Name"/> if set, otherwise the default by position.</summary>
    [ObservableProperty]
    private string _title = string.Empty;

    /// <summary>Opacity 0–100 %, changed live mid-show.</summary>
    public double Opacity
    {
        get => _opacity;
        set
        {
            // NaN falls back to 100 and anything else is clamped: 130 becomes 100, -5 becomes 0.
            value = double.IsNaN(value) ? 100 : Math.Clamp(value, 0, 100);

            // SetProperty returns false when the clamped value equals the stored one, so an
            // unchanged value raises no notifications and makes no owner call.
            if (!SetProperty(ref _opacity, value))
            {
                return;
            }

            OnPropertyChanged(nameof(OpacityText));

            if (!Owner.IsRefreshing)
            {
                Owner.SetOpacity(this, value);
            }
        }
    }

    /// <summary>The "OPAC" readout (<c>label="%{value}|OPAC"</c>).</summary>
    public string OpacityText
        => Math.Round(_opacity).ToString(CultureInfo.InvariantCulture);

    /// <summary>Volume 0–100 %, changed live mid-show; 0 = silent but still playing.</summary>
    public double Volume
    {
        get => _volume;
        set
        {
            value = double.IsNaN(value) ? 100 : Math.Clamp(value, 0, 100);

            if (!SetProperty(ref _volume, value))
            {
                return;
            }

            // These readouts are computed from _volume and do not notify on their own, so each is
            // raised here by hand.
            OnPropertyChanged(nameof(VolumeText));
            OnPropertyChanged(nameof(AudioOff));
            OnPropertyChanged(nameof(AudioGlyph));
            OnPropertyChanged(nameof(AudioTip));

            if (!Owner.IsRefreshing)
            {
                Owner.SetVolume(this, value);
            }
        }
    }

    public double VolumeBeforeMute { get; set; } = 100;

    /// <summary>The "%{value}|VOL" readout (<c>label="%{value}|VOL"</c>).</summary>
    public string VolumeText
        => Math.Round(_volume).ToString(CultureInfo.InvariantCulture);

    /// <summary>The layer's own mute button — true when it's silent (independent of other layers).</summary>
    public bool AudioOff => _volume <= 0;

    /// <summary>The mute glyph.</summary>
    public string AudioGlyph =>
        AudioOff ? "🔇" : "🔊";

    /// <summary>
    /// Tooltip text for the mute button; it flips with AudioOff.
    /// </summary>
    public string AudioTip
        => AudioOff
            ? "Áudio da camada desligado: clique para voltar ao volume de antes"
            : "Desligar o áudio da camada (o vídeo continua)";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BlendLabel), nameof(BlendButtonText))]
    private string _blend = CompositionOptions.BlendAlpha;

    public string BlendLabel => CompositionOptions.BlendLabel(Blend);

    public string BlendButtonText => BlendLabel + " ▾";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TransitionLabel), nameof(TransitionButtonText))]
    private string _transition = CompositionOptions.TransitionFade;

    /// <summary>0–10 000 ms: the cross-fade to the next media in this layer.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TransitionLabel), nameof(TransitionButtonText), nameof(TransitionSecondsText))]
    private double _transitionMs = 500;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAutopilot), nameof(AutopilotBadge), nameof(AutopilotTip))]
    private string _autopilot = "Off";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AutopilotTip))]
    private string _autopilotWhen = "End";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AutopilotTip))]
    private int _autopilotAfter = 1;

    [ObservableProperty]
    private bool _isSelected;

    /// <summary>The cell whose cue currently drives this layer, if any.</summary>
    [ObservableProperty]
    private CompositionCellViewModel? _playingCell;

    [ObservableProperty]
    private bool _hasClip;

    [ObservableProperty]
    private string _timeText = string.Empty;

    [ObservableProperty]
    private int _timeLevel;

    [ObservableProperty]
    private double _progress;

    [ObservableProperty]
    private bool _isWarning;

    [ObservableProperty]
    private bool _isEnded;

    [ObservableProperty]
    private bool _isTransitioning;

    [ObservableProperty]
    private bool _isPending;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _isVisible = true;

    /// <summary>Seconds left until this layer yields to autopilot — empty when not counting.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AutopilotBadge))]
    private string _autopilotCountdown = string.Empty;

    /// <summary>Level by layer: <see cref="Bypass"/>, or <see cref="Solo"/> if something pinned.</summary>
    public bool IsDimmed => Bypass || DimmedBySolo;

    /// <inheritdoc cref="IsDimmed"/>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDimmed))]
    private bool _dimmedBySolo;

    public string TransitionLabel
    {
        get
        {
            // A Fade with 0 ms or less reads as Cut, the same rule OnTransitionMsChanged uses when
            // it saves. A Fade of 1500 ms reads as the fade label followed by "1,5 s".
            if (CompositionOptions.ParseTransition(Transition) == CompositionOptions.TransitionCut
                || TransitionMs <= 0)
            {
                return CompositionOptions.TransitionLabel(CompositionOptions.TransitionCut);
            }

            return CompositionOptions.TransitionLabel(CompositionOptions.TransitionFade)
                + " " + Seconds(TransitionMs) + " s";
        }
    }

    public string TransitionButtonText => TransitionLabel + " ▾";

    public string TransitionSecondsText => Seconds(TransitionMs) + " s";

    public bool HasAutopilot
        => CompositionOptions.ParseAutopilot(Autopilot) != "Off";

    public string AutopilotBadge
    {
        get
        {
            // Only Random and First get their own glyph; any other autopilot value shows the plain
            // arrow.
            var glyph = CompositionOptions.ParseAutopilot(Autopilot) switch
            {
                "Random" => "⤮",
                "First" => "⇤",
                _ => "→",
            };

            // While a countdown is running it is appended, for example "AP → 3 s".
            return AutopilotCountdown.Length > 0
                ? "AP " + glyph + " " + AutopilotCountdown
                : "AP " + glyph;
        }
    }

    /// <summary>
    /// The "when" label carries an " N " placeholder, which is replaced by AutopilotAfter: with 3
    /// it reads " 3 ".
    /// </summary>
    public string AutopilotTip
        => "Autopilot: " + CompositionOptions.AutopilotLabel(Autopilot) + " · " +
           CompositionOptions.AutopilotWhenLabel(AutopilotWhen).Replace(" N ", $" {AutopilotAfter} ", StringComparison.Ordinal);

    /// <summary>
    /// These pass through the last LayerStatus from ApplyLive.
    /// </summary>
    internal double DurationMs => _status.DurationMs;

    internal double RemainingMs => _status.RemainingMs;

    internal bool EndChanges => _status.EndChanges;

    /// <summary>
    /// The tally text follows the same order as RefreshTime: empty with no clip, "FIM" once ended,
    /// the media kind when there is no positive duration, and otherwise the time remaining. The
    /// form `!(DurationMs &gt; 0)` also sends NaN down the no-timeline branch. Durations of 3 600
    /// 000 ms (one hour) or more switch to the long time format.
    /// </summary>
    internal string RemainingDisplay => !HasClip
        ? string.Empty
        : IsEnded
            ? "FIM"
            : !(DurationMs > 0)
                ? NoTimelineText()
                : TimeFormatting.Remaining(TimeSpan.FromMilliseconds(RemainingMs), DurationMs >= 3_600_000);

    [RelayCommand] private void Eject() => Owner.Eject(this);

    [RelayCommand] private void ToggleAudio() => Owner.ToggleAudio(this);

    [RelayCommand] private void ToggleBypass() => Owner.ToggleBypass(this);

    [RelayCommand] private void ToggleSolo() => Owner.ToggleSolo(this);

    [RelayCommand] private void ToggleLock() => Owner.ToggleLock(this);

    [RelayCommand] private void ToggleIgnoreColumn() => Owner.ToggleIgnoreColumn(this);

    [RelayCommand] private void Rename() => Owner.RequestDialog(CompositionDialogKind.RenameLayer, this);

    [RelayCommand] private void EditTransitionMs() => Owner.RequestDialog(CompositionDialogKind.TransitionMs, this);

    [RelayCommand] private void EditAutopilotAfter() => Owner.RequestDialog(CompositionDialogKind.AutopilotAfter, this);

    [RelayCommand] private void InsertAbove() => Owner.InsertLayer(this);

    [RelayCommand] private void Duplicate() => Owner.DuplicateLayer(this);

    /// <summary>Up on screen is later in the model: the last layer is on top.</summary>
    [RelayCommand] private void MoveUp() => Owner.MoveLayer(this, Number);

    /// <summary>
    /// Number is 1-based, so as a 0-based index Number is the slot just above and Number - 2 the
    /// slot just below. Row 3 at index 2 moves to 3 going up and to 1 going down.
    /// </summary>
    [RelayCommand] private void MoveDown() => Owner.MoveLayer(this, Number - 2);

    [RelayCommand] private void Clear() => Owner.ClearLayer(this);

    [RelayCommand] private void Remove() => Owner.RemoveLayer(this);

    /// <summary>
    /// No upper bound is set here, while DecreaseAfter below never lets the count drop under 1.
    /// </summary>
    [RelayCommand] private void IncreaseAfter() => Owner.SetAutopilot(this, after: AutopilotAfter + 1);

    [RelayCommand] private void DecreaseAfter() => Owner.SetAutopilot(this, after: Math.Max(1, AutopilotAfter - 1));

    partial void OnNameChanged(string value)
    {
        if (!Owner.IsRefreshing)
        {
            Owner.RenameLayer(this, value);
        }
    }

    partial void OnBlendChanged(string value)
    {
        if (!Owner.IsRefreshing)
        {
            Owner.SetBlend(this, value);
        }
    }

    partial void OnTransitionChanged(string value)
    {
        if (!Owner.IsRefreshing)
        {
            // A change of kind is saved together with the current duration, rounded to whole
            // milliseconds.
            Owner.SetTransition(this, value, (int)Math.Round(TransitionMs));
        }
    }

    partial void OnTransitionMsChanged(double value)
    {
        if (Owner.IsRefreshing)
        {
            return;
        }

        // The duration is clamped to 0–10 000 and rounded, and the kind is chosen from it. 12 000
        // is saved as a 10 000 ms Fade, and 0.4 rounds to 0, which is saved as Cut.
        var ms = (int)Math.Round(Math.Clamp(value, 0, 10_000));
        Owner.SetTransition(this, ms <= 0 ? CompositionOptions.TransitionCut : CompositionOptions.TransitionFade, ms);
    }

    partial void OnAutopilotChanged(string value)
    {
        if (!Owner.IsRefreshing)
        {
            // Only the field that changed is passed; the other two arguments are null.
            Owner.SetAutopilot(this, value, null, null);
        }
    }

    partial void OnAutopilotWhenChanged(string value)
    {
        if (!Owner.IsRefreshing)
        {
            Owner.SetAutopilot(this, null, value, null);
        }
    }

    /// <summary>
    /// Returns null for a column that SyncCells has not seen.
    /// </summary>
    internal CompositionCellViewModel? CellAt(Guid columnId)
        => _cells.TryGetValue(columnId, out var cell) ? cell : null;

    internal void Update(
        CompositionLayer model,
        int number,
        int row,
        (double Opacity, double Volume, bool Bypass, bool Solo) live,
        bool anySolo)
    {
        // Every assignment below goes through the generated or hand-written setters. The caller is
        // expected to set Owner.IsRefreshing around this call so that the owner is not called
        // back.
        Number = number;
        DisplayRow = row;
        Name = model.Name ?? string.Empty;

        // A pending re-lock keeps `Name` empty (restart loses nothing) but the title must
        // still read "Layer N"/"Camada N" again — `CompositionText.LayerTitle` distinguishes
        // "unnamed" from "Default".
        Title = CompositionText.LayerTitle(model.Name, number);

        // Live opacity and volume come in as fractions, so 0.75 becomes 75; the setters then clamp
        // the result to 0–100.
        Opacity = live.Opacity * 100;
        Volume = live.Volume * 100;
        Bypass = live.Bypass;
        Solo = live.Solo;
        // A layer is dimmed by solo only when some layer is soloed and this one is not.
        DimmedBySolo = anySolo && !live.Solo;

        // Option strings are normalised through the Parse helpers, and the numbers are clamped as
        // the editors do, with AutopilotAfter kept at 1 or more.
        Blend = CompositionOptions.ParseBlend(model.Blend);
        Transition = CompositionOptions.ParseTransition(model.Transition);
        TransitionMs = Math.Clamp(model.TransitionMs, 0, 10_000);
        Locked = model.Locked;
        IgnoreColumnTrigger = model.IgnoreColumnTrigger;
        Autopilot = CompositionOptions.ParseAutopilot(model.Autopilot);
        AutopilotWhen = CompositionOptions.ParseAutopilotWhen(model.AutopilotWhen);
        AutopilotAfter = Math.Max(1, model.AutopilotAfter);
    }

    internal void SyncCells(
        CompositionLayer model,
        IReadOnlyList<CompositionColumnViewModel> columns,
        Dictionary<Guid, MediaItemViewModel> items,
        Dictionary<Guid, List<CompositionCellViewModel>> cellsByItem)
    {
        // If the model has two cells in the same column, TryAdd keeps the first one.
        var modelCells = new Dictionary<Guid, CompositionCell>(model.Cells.Count);
        foreach (var cell in model.Cells)
        {
            modelCells.TryAdd(cell.ColumnId, cell);
        }

        var ordered = new List<CompositionCellViewModel>(columns.Count);
        var seen = new HashSet<Guid>();

        // Walks the columns in display order, creating a view the first time a column is seen and
        // reusing it after that.
        foreach (var column in columns)
        {
            seen.Add(column.Id);

            if (!_cells.TryGetValue(column.Id, out var view))
            {
                _cells[column.Id] = view = new CompositionCellViewModel(this, column);
            }

            modelCells.TryGetValue(column.Id, out var cell);
            // The item is null when the column has no cell or the cell's ItemId is missing from
            // the item map; view.Update then gets nulls.
            MediaItemViewModel? item = cell is not null && items.TryGetValue(cell.ItemId, out var found) ? found : null;
            view.Update(cell, item);

            // cellsByItem is supplied by the caller and only appended to, so it can gather the
            // cells of every layer that show the same media item.
            if (item is not null)
            {
                if (!cellsByItem.TryGetValue(item.Model.Id, out var list))
                {
                    cellsByItem[item.Model.Id] = list = new List<CompositionCellViewModel>();
                }

                list.Add(view);
            }

            ordered.Add(view);
        }

        // The counts differ only when _cells still holds columns that have gone away; those keys
        // are copied to a list before removal so the dictionary is not changed while it is being
        // enumerated.
        if (_cells.Count != seen.Count)
        {
            foreach (var id in _cells.Keys.Where(id => !seen.Contains(id)).ToList())
            {
                _cells.Remove(id);
            }
        }

        // Cells is brought into line with the column order in a single pass.
        CompositionViewModel.SyncCollection(Cells, ordered);
    }

    internal void ApplyLive(LayerStatus status, bool showElapsed, double master)
    {
        _status = status;

        // Every derived flag is gated on HasClip, so an empty layer shows no leftover state.
        // Progress is position divided by duration: 30 000 of 120 000 ms gives 0.25.
        IsEnded = HasClip && status.Ended;
        IsWarning = HasClip && status.Warning;
        Progress = HasClip && status.DurationMs > 0
            ? Math.Clamp(status.PositionMs / status.DurationMs, 0, 1)
            : 0;
        // Rounds up to whole seconds, so 2300 ms shows "3 s"; a null or negative due time clears
        // the countdown.
        AutopilotCountdown = HasClip && status.AutopilotDueMs is { } due and >= 0
            ? Math.Ceiling(due / 1000).ToString(CultureInfo.InvariantCulture) + " s"
            : string.Empty;

        // Runs after the fields above are set, because both refreshes read IsEnded, IsWarning,
        // Progress and _status.
        RefreshTime(showElapsed);
        RefreshTally(master);
    }

    /// <summary>The fast per-frame refresh: just this layer's playing message.</summary>
    internal void RefreshTally(double master)
    {
        // With no playing cell there is no tally to update.
        var cell = PlayingCell;

        if (cell is null)
        {
            return;
        }

        // The cell counts as visible only if the status says visible and both the layer's opacity
        // and the master level are above zero.
        cell.SetOnLayer(true, _status.Visible && _opacity > 0 && master > 0);
        cell.ApplyLive(Progress, RemainingDisplay, IsWarning, IsEnded);
    }

    internal void RefreshTime(bool showElapsed)
    {
        // TimeLevel is 0 with no clip, 1 for normal or no-timeline text, and 2 once ended or while
        // warning.
        if (!HasClip)
        {
            TimeText = string.Empty;
            TimeLevel = 0;
            return;
        }

        if (IsEnded)
        {
            TimeText = "FIM";
            TimeLevel = 2;
            return;
        }

        if (!(DurationMs > 0))
        {
            TimeText = NoTimelineText();
            TimeLevel = 1;
            return;
        }

        // Media lasting an hour or more switch both readouts to the long format.
        var longAtom = DurationMs >= 3_600_000;

        // Negative positions and remainders are floored at zero before formatting.
        TimeText = showElapsed
            ? TimeFormatting.Duration(TimeSpan.FromMilliseconds(Math.Max(0, _status.PositionMs)), longAtom)
            : TimeFormatting.Remaining(TimeSpan.FromMilliseconds(Math.Max(0, RemainingMs)), longAtom);

        TimeLevel = IsWarning ? 2 : 1;
    }

    private string NoTimelineText()
    {
        // With no playing item the text is empty. Otherwise a live source wins over an image, and
        // any other kind falls back to the item's KindText.
        var item = PlayingCell?.Item;

        if (item is null)
        {
            return string.Empty;
        }

        return item.IsLive
            ? "AO VIVO"
            : item.Model.IsImage
                ? "IMAGEM"
                : item.KindText;
    }

    private static string Seconds(double ms)
    {
        // Clamps to 0–10 000 ms, converts to seconds with up to two decimals, and uses a comma as
        // the decimal mark: 1250 gives "1,25", 500 gives "0,5" and 10 000 gives "10".
        var clamped = Math.Clamp(ms, 0, 10_000) / 1000.0;

        return clamped.ToString("0.##", CultureInfo.InvariantCulture).Replace('.', ',');
    }
}
