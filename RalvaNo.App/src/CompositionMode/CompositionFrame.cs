using RalvaNo.App.Composite;
using RalvaNo.Core.Models;

namespace RalvaNo.App.CompositionMode;

/// <summary>
/// Everything a frame of the grid needs, resolved once off the audio thread by
/// <see cref="CompositionPlayback"/>. The renderer only reads it.
/// </summary>
public sealed record CompositionFrame(
    long Generation,
    double Master,
    CompositionFrameLayer[] Layers)
{
    /// <summary>Nothing playing: the grid renders plain inputs.</summary>
    public static readonly CompositionFrame Empty = new(0, 1.0, []);
}

/// <summary>
/// One layer as of a frame: either its sustained chain (<see cref="FadeMs"/> = 0) or a
/// crossfade, <see cref="Outgoing"/> underneath, with the gains already resolved through the
/// layer eases (blend mode and pulse are folded in; master is not).
/// </summary>
public sealed record CompositionFrameLayer(
    Guid LayerId,
    BlendMode Blend,
    double Gain,
    CompositeRenderer Current,
    CompositeRenderer? Outgoing,
    double FadeStartMs,
    int FadeMs,
    InputGeometry? CurrentGeometry = null,
    InputGeometry? OutgoingGeometry = null);
