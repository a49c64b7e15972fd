using System.Runtime.CompilerServices;
using System.Text.Json;

namespace RalvaNo.Core.Api;

/// Composition observation consumed by API clients. `Key` carries the
/// stable Guid key; `Number` values are one-based places.
public sealed class CompositionApiSnapshot
{
    /// Master is a public 0..100 scale.
    public int Master { get; set; } = 100;

    public bool Enabled { get; set; }
    public int Column { get; set; }
    public int SelectedLayer { get; set; }
    public int SelectedColumn { get; set; }

    /// <summary>
    /// The value is one-based, and the default 1 is the first tab.
    /// </summary>
    public int Tab { get; set; } = 1;

    /// Ordered tab bar. Null unless filled in by the Tabs subsystem.
    public List<CompositionApiTab>? Tabs { get; set; }

    /// <summary>
    /// Columns are in display order, and each Number is the one-based position.
    /// </summary>
    public List<CompositionApiColumn> Columns { get; set; } = [];

    public List<CompositionApiLayer> Layers { get; set; } = [];
}

/// One tab of the bar: order number (1-based), visible name, and whether it
/// is on air.
public sealed class CompositionApiTab
{
    /// <summary>
    /// Holds the tab's GUID as text. Number is its current one-based place and changes when tabs
    /// are reordered.
    /// </summary>
    public string Key { get; set; } = "";   // Guid key
    public int Number { get; set; }
    public string Name { get; set; } = "";
    public bool OnAir { get; set; }
}

public sealed class CompositionApiColumn
{
    public string Key { get; set; } = "";
    public int Number { get; set; }
    public string Name { get; set; } = "";
}

public sealed class CompositionApiLayer
{
    public string Key { get; set; } = "";
    public int Number { get; set; }
    public string Name { get; set; } = "";

    /// <summary>
    /// Opacity and Volume use the public 0..100 scale, like Master, and not the internal 0..1
    /// fraction.
    /// </summary>
    public int Opacity { get; set; } = 100;
    public int Volume { get; set; } = 100;
    public bool Bypass { get; set; }
    public bool Solo { get; set; }
    public bool Locked { get; set; }
    public bool IgnoreColumnTrigger { get; set; }
    public string Blend { get; set; } = "Alpha";
    public string Transition { get; set; } = "Fade";
    public int TransitionMs { get; set; }
    public string Autopilot { get; set; } = "Off";
    public bool Visible { get; set; }
    public string State { get; set; } = "Empty";

    // One-based current place. Zero means unresolved/empty.
    public int Clip { get; set; }
    public int Input { get; set; }
    public int OutgoingInput { get; set; }
    public long PositionMs { get; set; }
    public long DurationMs { get; set; }
    public long RemainingMs { get; set; }
    public bool Warning { get; set; }

    // Cells of this layer, one per column.
    public List<CompositionApiCell> Cells { get; set; } = [];
}

public sealed class CompositionApiCell
{
    public string Key { get; set; } = "";
    /// <summary>
    /// The value is one-based and matches the Number of a column in Columns.
    /// </summary>
    public int Column { get; set; }
    public int Input { get; set; }
    public string Name { get; set; } = "";
    public string? Color { get; set; }
    public string PlayMode { get; set; } = "Loop";
    public string Trigger { get; set; } = "Normal";
    public bool Connected { get; set; }
    public bool Selected { get; set; }
}
