using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using RalvaNo.Core.Models;

namespace RalvaNo.App.ViewModels;

/// <summary>
/// A screen's recipe under edit — a destination output (a monitor or NDI)
/// and, optionally, the slice layout of a luma-key program. The model
/// keeps identity (Id, Number) and what the poll reports.
/// </summary>
public sealed partial class ScreenDraft : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Header), nameof(Detail))]
    private int? _screenWidth;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Header), nameof(Detail))]
    private int? _screenHeight;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Header), nameof(Detail), nameof(IsMonitorDestination), nameof(IsNdiDestination))]
    private bool _ndi;

    [ObservableProperty]
    private string? _ndiName;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Header), nameof(SlicesApply), nameof(NotProgramText))]
    private bool _program;

    [ObservableProperty]
    private bool _testCardOn;

    [ObservableProperty]
    private bool _isCurrent;

    public ObservableCollection<SliceDraft> Slices { get; } = new();

    public ScreenDraft(OutputScreenModel model)
    {
        Model  = model;
        Id     = model.Id;
        Number = model.Number;
        Title  = model.Title;
        foreach (var s in model.Keys.Slices ?? new List<OutputSlice>())
            Slices.Add(new SliceDraft(s));
        Renumber();
        ScreenWidth  = model.Keys.DesignSize?.Width;
        ScreenHeight = model.Keys.DesignSize?.Height;
        Ndi          = model.Keys.IsNdi;
        NdiName      = model.Keys.NdiName;
        // The LED output is always treated as a program, whatever the stored flag says; ToModel
        // writes it back the same way.
        Program      = model.Program || model.Id.IsLed;
        // Subscribed after the initial fill, so Renumber has to run once by hand above; any add,
        // remove or move from here on renumbers and refreshes the slice count in Header.
        Slices.CollectionChanged += (_, _) => { Renumber(); OnPropertyChanged(nameof(Header)); };
    }

    public OutputScreenModel Model { get; private set; }

    /// <summary>A poll refresh delivered a new model: the model and the title
    /// line follow it so nothing tracks at a frozen snapshot — but every value
    /// the screen is built on (slices, size, NDI, flags) stays exactly as the
    /// user left it until Save or Discard.</summary>
    internal void TakeModel(OutputScreenModel fresh)
    {
        // The model is swapped before any notification so Detail and Header read the fresh monitor
        // size and label, while the edited fields stay untouched.
        Model = fresh;
        if (Number != fresh.Number || Title != fresh.Title)
        {
            Number = fresh.Number;
            Title  = fresh.Title;
            OnPropertyChanged(nameof(Number));
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(DefaultNdiName));
            OnPropertyChanged(nameof(MonitorFitLabel));
        }
        // Header and Detail are raised even when number and title are unchanged, because the
        // monitor data they show comes from the model.
        OnPropertyChanged(nameof(Header));
        OnPropertyChanged(nameof(Detail));
    }

    public OutputScreenId Id     { get; }
    public int            Number { get; private set; }
    public string         Title  { get; private set; }

    /// <summary>The LED output.</summary>
    public bool IsLed     => Id.IsLed;

    /// <summary>
    /// A screen's destination, exactly one: a monitor or NDI.
    /// </summary>
    public bool IsMonitorDestination
    {
        get => !Ndi;
        // Setting false does nothing: a destination is left only by choosing the other one, so Ndi
        // never ends up in a state neither side claims.
        set { if (value) Ndi = false; }
    }
    public bool IsNdiDestination
    {
        get => Ndi;
        set { if (value) Ndi = true; }
    }

    public bool SlicesApply => IsLed || Program;
    public string NotProgramText => SlicesApply
        ? null!
        : (Model.ModeLabel ?? "Multiview") + ": fatias não se aplicam";

    public string DefaultNdiName => OutputScreenKeys.DefaultNdiName(IsLed ? null : Number);

    /// <summary>
    /// The label of the monitor this screen goes on. LED has nothing to pick:
    /// its window is the LED monitor itself.
    /// </summary>
    public string MonitorFitLabel => IsLed
        ? "Monitor do LED"
        : OutputScreenKeys.MonitorLabel(Title == $"Saída {Number}" ? null : Title, Number);

    /// <summary>
    /// Its own pixel grid — nothing is ever scaled in. A window resolution wins
    /// over the monitor's.
    /// </summary>
    public string Detail
    {
        get
        {
            if (Ndi) return "NDI";
            // A size shows only when both sides are positive; a single set side falls back to the
            // monitor size, and with neither the text is just the monitor label.
            var size = ScreenWidth is > 0 && ScreenHeight is > 0
                ? $"{ScreenWidth}×{ScreenHeight}"
                : Model.MonitorWidth > 0 ? $"{Model.MonitorWidth}×{Model.MonitorHeight}" : null;
            return (size == null ? "" : size + " · ") + (Model.MonitorLabel ?? "sem monitor");
        }
    }

    /// <summary>The heading under edit: name, what it displays, slice count.</summary>
    public string Header
    {
        get
        {
            // NDI headers never show a slice count, even when slices exist.
            if (Ndi) return Title + " · NDI";
            var h = Title + " · " + Detail;
            if (Slices.Count > 0)
                h += Slices.Count == 1 ? " · 1 fatia" : $" · {Slices.Count} fatias";
            return h;
        }
    }

    /// <summary>
    /// The size the stage renders at: the NDI source resolution for NDI
    /// (NdiSize), otherwise the monitor, its own size, or the canvas.
    /// </summary>
    public (int W, int H) OutputSize(int canvasWidth, int canvasHeight)
    {
        if (Ndi)
            return OutputScreenKeys.NdiSize(ScreenWidth, ScreenHeight,
                canvasWidth, canvasHeight, SlicesApply);
        if (Model.MonitorWidth > 0 && Model.MonitorHeight > 0)
            return (Model.MonitorWidth, Model.MonitorHeight);
        return ScreenWidth is > 0 and { } w && ScreenHeight is > 0 and { } h
            ? (w, h) : (canvasWidth, canvasHeight);
    }

    /// <summary>The grid the slice fractions are expressed in.</summary>
    public (int W, int H) DesignSize(int canvasWidth, int canvasHeight) =>
        ScreenWidth is > 0 and { } w && ScreenHeight is > 0 and { } h
            ? (w, h) : OutputSize(canvasWidth, canvasHeight);

    /// <summary>The draft as the storage keys it writes.</summary>
    public OutputScreenKeys ToKeys() => new()
    {
        ScreenWidth  = ScreenWidth is > 0 && ScreenHeight is > 0 ? ScreenWidth : null,
        ScreenHeight = ScreenWidth is > 0 && ScreenHeight is > 0 ? ScreenHeight : null,
        Ndi          = Ndi ? true : null,
        NdiName      = string.IsNullOrWhiteSpace(NdiName) ? null : NdiName.Trim(),
        Slices       = Slices.Count > 0
            ? Slices.Select(s => s.ToSlice()).ToList()
            : null,
    };

    /// <summary>
    /// The model as it should be saved: the edited keys, and the program flag
    /// that the LED output always carries.
    /// </summary>
    public OutputScreenModel ToModel() =>
        Model with { Keys = ToKeys(), Program = IsLed || Program };

    /// <summary>The draft's slices as a layout, for the preview.</summary>
    public ScreenLayout? Layout(int designW, int designH) => SlicesApply
        ? ScreenLayout.From(Slices.Select(s => s.ToSlice()).ToList(), designW, designH)
        : null;

    /// <summary>
    /// Numbers follow the order, always starting at 1 with no gaps: reordering
    /// renumbers, and so does deleting.
    /// </summary>
    private void Renumber()
    {
        for (var i = 0; i < Slices.Count; i++)
            Slices[i].Number = i + 1;
    }
}
