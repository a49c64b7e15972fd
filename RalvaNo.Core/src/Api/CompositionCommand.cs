namespace RalvaNo.Core.Api;

/// <summary>
/// Member names act as the shared command vocabulary for HTTP, OSC and MIDI, so renaming one
/// changes what all of them accept.
/// </summary>
public enum CompositionCommandKind {
    TriggerClip,
    TriggerColumn,
    NextColumn,
    PreviousColumn,
    SelectClip,
    SelectColumn,
    SelectLayer,
    LayerNextClip,
    LayerPreviousClip,
    EjectLayer,
    EjectAll,
    SetOpacity,
    SetVolume,
    SetMaster,
    SetAudioMaster,
    SetBypass,
    SetSolo,
    SetTransition,
    SetBlend,
    SelectTab,
    NextTab,
    PreviousTab
}

/// <summary>
/// One HTTP/OSC/MIDI composition command. The raw arguments stay optional; validation belongs to
/// <see cref="CompositionCommandRunner"/> so every protocol reports the same errors.
/// </summary>
public sealed record CompositionCommand(
    CompositionCommandKind Kind,
    string? Layer = null,
    string? Column = null,
    double? Value = null,
    bool? On = null,
    string? Text = null,
    char? Relative = null,
    string? Tab = null
);
