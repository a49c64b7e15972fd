using RalvaNo.App.ViewModels;

namespace RalvaNo.App.Composite;

/// <summary>
/// One media overlay: the item, the renderer drawing it, the opacity it is headed for
/// (<see cref="Target"/>) and the opacity it currently has (<see cref="Opacity"/>).
/// </summary>
public sealed class OverlayState
{
    /// <summary>
    /// New overlays head for full opacity unless told otherwise.
    /// </summary>
    public double Target { get; set; } = 1;

    public OverlayState(MediaItemViewModel item, CompositeRenderer renderer)
    {
        Item = item;
        Renderer = renderer;
    }

    public MediaItemViewModel Item { get; }
    public CompositeRenderer Renderer { get; }

    /// <summary>
    /// Starts at zero, so an overlay fades in toward Target rather than appearing at once.
    /// </summary>
    public double Opacity { get; set; }
}
