namespace RalvaNo.Core.Playback;

/// <summary>
/// What one player-timer tick does to one layer's fade — decided once
/// here instead of in the engine and in its preview separately.
/// </summary>
/// <remarks>
/// Four facts about the tick: the loop wrapped, an autopilot fire is
/// due, the end fade begins, and the layer ended.
/// </remarks>
public readonly record struct LayerTick(bool Wrapped, bool FireAutopilot, bool BeginEndFade, bool Ended)
{
    /// <summary>A tick that did nothing.</summary>
    public static readonly LayerTick None;

    /// <summary>The tick did something that needs the view refreshed.</summary>
    public bool Acts => FireAutopilot || BeginEndFade || Ended;
}
