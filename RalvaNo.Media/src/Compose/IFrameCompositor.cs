namespace RalvaNo.Media.Compose;

/// <summary>
/// What both compositors (CPU <see cref="FrameCompositor"/> and GPU <see cref="D3DFrameCompositor"/>)
/// offer: the BGRA canvas, its size in pixels and in project units, and the three compose paths.
/// </summary>
public interface IFrameCompositor : IDisposable
{
    int Width { get; }
    int Height { get; }
    int Stride { get; }
    byte[] Canvas { get; }
    double UnitsWidth { get; }
    double UnitsHeight { get; }

    /// <summary>True when the canvas was resized (caches keyed off the old size are stale).</summary>
    bool EnsureSize();
    void Compose(ReadOnlySpan<LayerInput> layers, double blackOpacity);
    void ComposeMix(ReadOnlySpan<LayerInput> outgoing, ReadOnlySpan<LayerInput> incoming, double mix, double blackOpacity);
    void ComposeGroups(ReadOnlySpan<LayerInput> layers, ReadOnlySpan<LayerGroup> groups, double blackOpacity);
}
