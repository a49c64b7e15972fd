/*
 * Exposes a stage's zoom level and commands to scale, fit, or show actual pixels.
 */
namespace RalvaNo.App.Views;

public interface IZoomStage
{
    int ZoomPercent { get; }

    bool IsZoomed { get; }

    bool SpaceHeld { get; set; }

    void ZoomBy(double factor);

    void ZoomToFit();

    void ZoomActualPixels();
}
