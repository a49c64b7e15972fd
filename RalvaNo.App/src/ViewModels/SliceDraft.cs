/*
 * Wraps an OutputSlice as a bindable draft. The constructor copies its fields into observable
 * backing fields, and the generated setters notify the derived DisplayName, HasOut, Turned and
 * Summary. ToSlice builds a new OutputSlice from the current values.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RalvaNo.Core.Models;

namespace RalvaNo.App.ViewModels;

/// <summary>
/// Editable view of one output slice.
/// Positions are kept as given; Rotation is snapped on load.
/// </summary>
public sealed partial class SliceDraft : ObservableObject
{
    public Guid Id { get; }
    /// <summary>
    /// A null or whitespace name falls back to "Fatia {Number}", so Number 3 gives "Fatia 3".
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? $"Fatia {Number}" : Name.Trim();
    public bool HasOut => OutX.HasValue && OutY.HasValue && OutW.HasValue && OutH.HasValue;
    /// <summary>
    /// True only for 90 or 270; 180 is false.
    /// </summary>
    public bool Turned => Rotation is 90 or 270;

    public string Summary
    {
        get
        {
            // Without a full output rect the text ends in "encaixada"; e.g. 0,0 10×20 rotated 90
            // gives "E 0,0 10×20 → encaixada · 90°".
            var s = $"E {InX},{InY} {InW}×{InH} → " +
                    (HasOut ? $"S {OutX},{OutY} {OutW}×{OutH}" : "encaixada");
            if (Rotation != 0) s += $" · {Rotation}°";
            if (FlipH || FlipV) s += " · espelhada";
            return s;
        }
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(DisplayName))]
    private string? _name;

    [ObservableProperty] private bool _enabled;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Summary))]
    private int _inX, _inY, _inW, _inH;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Summary)), NotifyPropertyChangedFor(nameof(HasOut))]
    private int? _outX, _outY, _outW, _outH;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Summary), nameof(Turned))]
    private int _rotation;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Summary))]
    private bool _flipH, _flipV;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(DisplayName))]
    private int _number = 1;

    public SliceDraft(OutputSlice s)
    {
        Id = s.Id;
        // Assigning backing fields directly raises no change notifications during construction.
        _name = s.Name; _enabled = s.Enabled;
        _inX = s.InX; _inY = s.InY; _inW = s.InW; _inH = s.InH;
        _outX = s.OutX; _outY = s.OutY; _outW = s.OutW; _outH = s.OutH;
        _rotation = SliceMath.SnapRotation(s.Rotation);
        _flipH = s.FlipH; _flipV = s.FlipV;
    }

    public PixelRect In => new(InX, InY, InW, InH);
    public PixelRect? Out => HasOut ? new PixelRect(OutX!.Value, OutY!.Value, OutW!.Value, OutH!.Value) : null;

    public void SetIn(PixelRect r)
    {
        // Width and height are clamped to at least 2, so a 0×5 rect is stored as 2×5.
        InX = r.X; InY = r.Y; InW = Math.Max(2, r.W); InH = Math.Max(2, r.H);
    }

    public void SetOut(PixelRect? r)
    {
        // A null rect clears all four values, making HasOut false and Out null.
        OutX = r?.X; OutY = r?.Y;
        OutW = r.HasValue ? Math.Max(1, r.Value.W) : null;
        OutH = r.HasValue ? Math.Max(1, r.Value.H) : null;
    }

    /// <summary>
    /// A blank name is saved as null; others are trimmed.
    /// </summary>
    public OutputSlice ToSlice() => new()
    {
        Id = Id,
        Name = string.IsNullOrWhiteSpace(Name) ? null : Name.Trim(),
        Enabled = Enabled,
        InX = InX, InY = InY, InW = InW, InH = InH,
        OutX = OutX, OutY = OutY, OutW = OutW, OutH = OutH,
        Rotation = Rotation, FlipH = FlipH, FlipV = FlipV
    };
}
