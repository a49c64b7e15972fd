using System;
using System.Linq;
using RalvaNo.Core.Models;

namespace RalvaNo.Core.Playback;

/// <summary>The composition-cell states that drive fire behavior and the cell colour.
/// Mirrors SamplePlay's disconnected / playing / looping / paused(opened).</summary>
public enum CellFire {
    /// <summary>Fire → start from top. Cell is disconnected.</summary>
    Start,
    /// <summary>Fire again → restart from top (loop).</summary>
    Restart,
    /// <summary>Fire again → eject/stop; cell returns to disconnected on next fire.</summary>
    Eject,
    /// <summary>Fire → locked block (media is open/running).</summary>
    Locked,
    /// <summary>Cell has no media.</summary>
    Empty,
    /// <summary>Media file not found on disk.</summary>
    Missing
}

/// <summary>Outcome of dropping a cell onto another cell.</summary>
public enum CellMoveKind {
    /// <summary>
    /// None means the drop changed nothing.
    /// </summary>
    None,
    Moved,
    Swapped,
    Copied,
    Replaced
}

/// <summary>Action a composition keyboard shortcut resolves to.</summary>
public enum CompositionKeyAction {
    None,
    FireCell,
    FireColumn,
    EjectAll,
    SelectUp,
    SelectDown,
    SelectLeft,
    SelectRight,
    FireColumnNumber,
    NextColumn,
    PreviousColumn,
    EjectLayer,
    ClearCell,
    RenameCell,
    EditClip,
    Adjust,
    Refused
}
