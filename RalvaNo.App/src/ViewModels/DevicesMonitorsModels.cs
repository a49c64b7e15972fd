using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using RalvaNo.Core.Models;
using RalvaNo.Media;

namespace RalvaNo.App.ViewModels;

/// <summary>Stable identifies a program-output Screen card: the LED surface or one aux output.</summary>
public readonly record struct OutputScreenId(bool IsLed, Guid? AuxId)
{
    /// <summary>
    /// Led always has a null AuxId, so it never equals any Aux(...) identity.
    /// </summary>
    public static OutputScreenId Led { get; } = new(true, null);

    public static OutputScreenId Aux(Guid? id) => new(false, id);
}

/// <summary>The renderable presenter model for one program-output Screen card: its keys,
/// live Screen facts, and monitor routing state.</summary>
public sealed record OutputScreenModel(
    OutputScreenId Id,
    int Number,
    string Title,
    OutputScreenKeys Keys,
    bool Program,
    string ModeLabel,
    int MonitorWidth,
    int MonitorHeight,
    string MonitorLabel,
    bool Active);

/// <summary>One physical monitor the monitor picker offers: a stable identity paired with a
/// human-readable identify label.</summary>
public sealed record MonitorChoice(string Id, string Label);

/// <summary>One rectangle of the Stage preview, with an optional natural size annotation.</summary>
public sealed record StageRect(PixelRect Rect, string Label, bool Enabled, bool Fitted, int? NaturalWidth, int? NaturalHeight);

/// <summary>
/// An editable dimension/offset inline field: local text state decoupled from the Core,
/// committed explicitly through an evaluator and a setter that may reject the value.
/// A rejected commit keeps the field flagged invalid.
/// </summary>
public sealed partial class NumberField : ObservableObject
{
    private readonly Func<int?> _read;
    private readonly Func<int?, bool> _write;

    /// <summary>Creates a field over a getter and a setter that returns false on rejection.
    /// <paramref name="allowEmpty"/> permits an empty commit.</summary>
    public NumberField(Func<int?> read, Func<int?, bool> write, bool allowEmpty = false)
    {
        _read = read;
        _write = write;
        AllowEmpty = allowEmpty;
    }

    public bool AllowEmpty { get; }
    [ObservableProperty]
    private string _text = string.Empty;

    [ObservableProperty]
    private bool _isInvalid;

    /// <summary>Refreshes the visible text from the Core value and clears any invalid flag.</summary>
    public void Refresh()
    {
        // Invariant culture keeps the text parseable by the evaluator regardless of the user's
        // locale; a null Core value shows as empty.
        Text = _read()?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        IsInvalid = false;
    }

    /// <summary>Applies the typed text through the field's rules: empty permitted only when
    /// <see cref="AllowEmpty"/>; a malformed expression or a rejected write flags the field
    /// invalid. A commit that writes nothing refreshes the value. Returns true when the text
    /// was accepted.</summary>
    public bool Commit()
    {
        // Null text is treated as empty, so it follows the same AllowEmpty rule as whitespace.
        string trimmed = Text?.Trim() ?? string.Empty;
        int? value;
        if (trimmed.Length == 0)
        {
            if (!AllowEmpty)
            {
                IsInvalid = true;
                return false;
            }
            // A null value means clear; it still goes through the equality check and the setter
            // like a number.
            value = null;
        }
        else if (MathField.TryEval(trimmed, out int evaluated))
        {
            value = evaluated;
        }
        else
        {
            IsInvalid = true;
            return false;
        }

        // An unchanged value skips the setter entirely, so a no-op commit can never be rejected;
        // Refresh still normalizes the text, e.g. "  10+0 " becomes "10".
        if (value == _read())
        {
            Refresh();
            return true;
        }
        // A false return leaves the typed text in place so the user can correct it; the Core value
        // is not re-read.
        if (!_write(value))
        {
            IsInvalid = true;
            return false;
        }
        // Re-reading after a successful write shows what the Core actually stored, which may
        // differ from the value written.
        Refresh();
        return true;
    }
}
