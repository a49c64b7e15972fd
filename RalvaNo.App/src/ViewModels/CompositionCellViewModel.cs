/*
 * Holds the display state of one slot in a composition grid and sends user edits back to the
 * owning composition view model. The owner pushes model data in through Update, which sets the
 * name, colour, mode, trigger, autopilot, glyph and audio. Update then calls RefreshItem, which
 * builds the title, codec tag, solid brush and tooltip from the media item. During playback,
 * SetOnLayer and ApplyLive supply progress and remaining time, and UpdateBadge turns these and
 * IsLoading into the badge text and level. Change hooks forward edits to the owner only while
 * Owner.IsRefreshing is false, so values applied during a refresh are not written back.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalvaNo.Core.Audio;
using RalvaNo.Core.Models;
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace RalvaNo.App.ViewModels;

/// <summary>Um slot da grelha (camada × coluna) com o seu clip.</summary>
public sealed partial class CompositionCellViewModel : ObservableObject
{
    /// <summary>
    /// Shared by every cell and keyed case-insensitively. It also stores null for hex strings that
    /// failed to parse, so a bad colour is converted only once.
    /// </summary>
    private static readonly Dictionary<string, Brush?> BrushCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Changed only through SetAudio and exposed read-only as Muted.
    /// </summary>
    private bool _muted;

    /// <summary>
    /// Live flags written by ApplyLive, cleared when the cell leaves its layer, and read by
    /// UpdateBadge.
    /// </summary>
    private bool _warning;

    private bool _ended;

    internal CompositionCellViewModel(CompositionLayerViewModel layer, CompositionColumnViewModel column)
    {
        Layer = layer;
        Column = column;
    }

    /// <summary>Camada a que o slot pertence.</summary>
    public CompositionLayerViewModel Layer { get; }

    /// <summary>Coluna a que o slot pertence.</summary>
    public CompositionColumnViewModel Column { get; }

    /// <summary>Composição dona do slot.</summary>
    public CompositionViewModel Owner => Layer.Owner;

    [ObservableProperty]
    private MediaItemViewModel? _item;

    [ObservableProperty]
    private bool _isEmpty = true;

    [ObservableProperty]
    private string _displayName = string.Empty;

    [ObservableProperty]
    private string? _customName;

    [ObservableProperty]
    private string? _colorHex;

    [ObservableProperty]
    private Brush? _tagBrush;

    [ObservableProperty]
    private Brush? _solidBrush;

    [ObservableProperty]
    private string _playMode = "Loop";

    [ObservableProperty]
    private string _trigger = "Normal";

    [ObservableProperty]
    private string _autopilotOverride = string.Empty;

    [ObservableProperty]
    private string _playModeGlyph = string.Empty;

    [ObservableProperty]
    private string _codecTag = string.Empty;

    [ObservableProperty]
    private int _codecLevel;

    [ObservableProperty]
    private string _kindLabel = string.Empty;

    [ObservableProperty]
    private string? _toolTip;

    /// <summary>Volume de áudio (0–150 %).</summary>
    public double Volume
    {
        get => _volume;
        // The setter does not write _volume. It passes the value to the owner, and the stored
        // value changes only through SetAudio.
        set => Owner.SetCellVolume(this, value, false);
    }

    /// <summary>
    /// 1.0 is the neutral gain, the same value Update uses for empty cells and for a missing or NaN
    /// model volume.
    /// </summary>
    private double _volume = 1.0;

    /// <summary>Legenda do gain de áudio em dB.</summary>
    public string VolumeText => AudioMixMath.ToDb(_volume);

    /// <summary>Som cortado.</summary>
    public bool Muted => _muted;

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private bool _isOnLayer;

    [ObservableProperty]
    private bool _isPlaying;

    [ObservableProperty]
    private bool _isPlayingHidden;

    [ObservableProperty]
    private bool _isDropTarget;

    [ObservableProperty]
    private bool _isMarked;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private double _progress;

    /// <summary>
    /// Not observable by itself; it reaches the view only through BadgeText.
    /// </summary>
    private string _remaining = string.Empty;

    [ObservableProperty]
    private string _badgeText = string.Empty;

    [ObservableProperty]
    private int _badgeLevel;

    /// <summary>Dispara este slot.</summary>
    [RelayCommand]
    private void Fire() => Owner.Fire(this);

    /// <summary>Clique na grade: dispara ou seleciona, conforme a preferência.</summary>
    [RelayCommand]
    private void Click() => Owner.Click(this);

    [RelayCommand]
    private void PickInput() => Owner.RequestDialog(CompositionDialogKind.PickInput, this);

    [RelayCommand]
    private void AddFiles() => Owner.RequestDialog(CompositionDialogKind.AddFiles, this);

    [RelayCommand]
    private void EditClip() => Owner.RequestDialog(CompositionDialogKind.EditClip, this);

    [RelayCommand]
    private void Adjust() => Owner.RequestDialog(CompositionDialogKind.Adjust, this);

    [RelayCommand]
    private void Convert() => Owner.RequestDialog(CompositionDialogKind.Convert, this);

    [RelayCommand]
    private void ReplaceInput() => Owner.RequestDialog(CompositionDialogKind.ReplaceInput, this);

    [RelayCommand]
    private void Remove() => Owner.ClearCell(this);

    [RelayCommand]
    private void SetColor(string? hex) => Owner.SetColor(this, hex);

    /// <summary>Botão direito → Modo (Loop, OnceClear, OnceHold).</summary>
    [RelayCommand]
    private void SetMode(string mode) => PlayMode = mode;

    [RelayCommand]
    private void ToggleMute() => Owner.ToggleCellMute(this);

    /// <summary>
    /// The owner is told about renames only outside a refresh, so Update can load a name without
    /// writing it back.
    /// </summary>
    partial void OnCustomNameChanged(string? value)
    {
        if (!Owner.IsRefreshing)
        {
            Owner.RenameCell(this, value);
        }
    }

    partial void OnPlayModeChanged(string value)
    {
        if (!Owner.IsRefreshing)
        {
            Owner.SetPlayMode(this, value);
        }
    }

    partial void OnTriggerChanged(string value)
    {
        if (!Owner.IsRefreshing)
        {
            Owner.SetTrigger(this, value);
        }
    }

    partial void OnAutopilotOverrideChanged(string value)
    {
        if (!Owner.IsRefreshing)
        {
            Owner.SetCellAutopilot(this, value);
        }
    }

    /// <summary>
    /// Loading overrides every other badge state, so the badge is recomputed whenever this flag
    /// changes.
    /// </summary>
    partial void OnIsLoadingChanged(bool value) => UpdateBadge();

    /// <summary>Actualiza o conteúdo do slot; «tick»-rate com valores iguais não notifica.</summary>
    internal void Update(CompositionCell? model, MediaItemViewModel? item)
    {
        // A cell counts as empty if either the model or the item is missing, and then Item is
        // cleared even when an item was passed.
        var empty = model is null || item is null;
        Item = empty ? null : item;
        IsEmpty = empty;

        // Each field is reset to its default. Setters that receive an unchanged value raise no
        // notification.
        if (empty)
        {
            CustomName = null;
            ColorHex = null;
            TagBrush = null;
            SolidBrush = null;
            PlayMode = "Loop";
            Trigger = "Normal";
            AutopilotOverride = string.Empty;
            PlayModeGlyph = string.Empty;
            CodecTag = string.Empty;
            CodecLevel = 0;
            KindLabel = string.Empty;
            DisplayName = string.Empty;
            ToolTip = null;
            SetAudio(1.0, false);
            return;
        }

        // Non-null here, because an empty cell has already returned.
        var cell = model!;
        // Blank names and colours become null, so whitespace is never treated as a custom value.
        CustomName = string.IsNullOrWhiteSpace(cell.Name) ? null : cell.Name;
        ColorHex = string.IsNullOrWhiteSpace(cell.Color) ? null : cell.Color;
        TagBrush = BrushOf(ColorHex);
        PlayMode = CompositionOptions.ParsePlayMode(cell.PlayMode);
        Trigger = CompositionOptions.ParseTrigger(cell.Trigger);
        AutopilotOverride = cell.Autopilot is null ? string.Empty : CompositionOptions.ParseAutopilot(cell.Autopilot);
        // For example, OnceHold with a Toggle trigger and an autopilot set gives "⏹ ⇄ AP". The AP
        // suffix depends on cell.Autopilot being non-null, not on the parsed value.
        var glyph = PlayMode switch
        {
            "OnceClear" => "⇥",
            "OnceHold" => "⏹",
            _ => "⟲",
        };
        if (Trigger == "Toggle")
        {
            glyph += " ⇄";
        }

        if (cell.Autopilot is not null)
        {
            glyph += " AP";
        }

        PlayModeGlyph = glyph;

        // A missing or NaN volume falls back to 1.0, and other values are clamped to 0–1.5, so 2.0
        // becomes 1.5. A null Mute counts as not muted.
        SetAudio(cell.Volume is { } volume && !double.IsNaN(volume) ? Math.Clamp(volume, 0.0, 1.5) : 1.0, cell.Mute == true);
        // Runs after PlayMode and Trigger are set, because the tooltip reads both.
        RefreshItem();
    }

    /// <summary>Refresca o nome/codec/breve a partir do item — sem tocar na cor, modo nem volume.</summary>
    internal void RefreshItem()
    {
        var vm = Item;
        if (vm is null)
        {
            return;
        }

        DisplayName = RalvaNo.Core.Playback.CompositionText.CellTitle(CustomName, vm.Name);
        // A null codec becomes empty. Level 0 means Ideal or an unknown rating, 1 means Ok, and 2
        // means Heavy, which also gets a warning prefix; for example, a Heavy "hevc" gives "⚠
        // HEVC" at level 2. An unknown rating also clears the tag.
        var rawCodec = (vm.Model.Codec ?? string.Empty).ToUpperInvariant();
        (CodecTag, CodecLevel) = vm.CodecRating switch
        {
            CodecRating.Ok => (rawCodec, 1),
            CodecRating.Heavy => ($"⚠ {rawCodec}", 2),
            CodecRating.Ideal => (rawCodec, 0),
            _ => (string.Empty, 0),
        };
        // Only generators whose first layer is a Color source get a solid brush, and that layer's
        // Source is read as a hex colour.
        SolidBrush = vm.Model.IsGenerator && vm.Model.Layers[0].Kind == LayerSourceKind.Color
            ? BrushOf(vm.Model.Layers[0].Source)
            : null;
        KindLabel = vm.KindText;

        // The tooltip lines are the title, an Input line when the title differs from the item
        // name, a detail line joined with " · ", and a not-found line for missing files.
        var tip = new List<string>(4) { DisplayName };
        if (!string.Equals(DisplayName, vm.Name, StringComparison.Ordinal))
        {
            tip.Add("Input: " + vm.Name);
        }

        var detail = new List<string>(3);
        if (vm.DurationText.Length > 0)
        {
            detail.Add(vm.DurationText);
        }

        // The play mode is always listed, while the trigger is listed only when it is Toggle.
        detail.Add(CompositionOptions.PlayModeLabel(PlayMode));
        if (Trigger == "Toggle")
        {
            detail.Add(CompositionOptions.TriggerLabel(Trigger));
        }

        if (vm.CodecText.Length > 0)
        {
            detail.Add(vm.CodecText);
        }

        tip.Add(string.Join(" · ", detail));
        if (vm.IsMissing)
        {
            tip.Add(RalvaNo.Core.Playback.CompositionText.FileNotFound(vm.Path));
        }

        ToolTip = string.Join(Environment.NewLine, tip);
    }

    /// <summary>
    /// SetProperty returns true only on a real change, so VolumeText is announced only when the
    /// volume actually moves.
    /// </summary>
    internal void SetAudio(double volume, bool muted)
    {
        if (SetProperty(ref _volume, volume, nameof(Volume)))
        {
            OnPropertyChanged(nameof(VolumeText));
        }

        SetProperty(ref _muted, muted, nameof(Muted));
    }

    /// <summary>
    /// The seen flag separates playing visibly from playing hidden. Leaving the layer clears
    /// progress, remaining time and the live flags, then recomputes the badge.
    /// </summary>
    internal void SetOnLayer(bool onLayer, bool seen)
    {
        IsOnLayer = onLayer;
        IsPlaying = onLayer && seen;
        IsPlayingHidden = onLayer && !seen;
        if (!onLayer)
        {
            Progress = 0;
            _remaining = string.Empty;
            _warning = false;
            _ended = false;
            UpdateBadge();
        }
    }

    /// <summary>
    /// Every live value is replaced together before the badge is rebuilt, so no stale warning or
    /// ended flag survives.
    /// </summary>
    internal void ApplyLive(double progress, string remaining, bool warning, bool ended)
    {
        Progress = progress;
        _remaining = remaining;
        _warning = warning;
        _ended = ended;
        UpdateBadge();
    }

    /// <summary>
    /// Precedence runs in this order: loading shows "…" at level 0; a cell off its layer shows
    /// nothing at level 0; an ended cell shows "‖ FIM" at level 2; otherwise the remaining time
    /// shows at level 2 with a warning, or level 1 without.
    /// </summary>
    private void UpdateBadge()
    {
        if (IsLoading)
        {
            BadgeText = "…";
            BadgeLevel = 0;
            return;
        }

        if (!IsOnLayer)
        {
            BadgeText = string.Empty;
            BadgeLevel = 0;
            return;
        }

        BadgeText = _ended ? "‖ FIM" : _remaining;
        BadgeLevel = _ended || _warning ? 2 : 1;
    }

    /// <summary>Cor hex em pincel congelado (cache); inválidas → null.</summary>
    internal static Brush? BrushOf(string? hex)
    {
        // Blank input returns null without touching the cache.
        if (string.IsNullOrWhiteSpace(hex))
        {
            return null;
        }

        if (BrushCache.TryGetValue(hex!, out var cached))
        {
            return cached;
        }

        Brush? brush = null;
        try
        {
            // ConvertFromString throws on text it cannot parse, and the empty catch leaves brush
            // null. Freezing makes the brush immutable so one instance can be shared by every
            // cell.
            var created = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex!)!);
            created.Freeze();
            brush = created;
        }
        catch
        {
        }

        // Failures are cached too, so later lookups of the same bad string return null at once.
        BrushCache[hex!] = brush;
        return brush;
    }
}
