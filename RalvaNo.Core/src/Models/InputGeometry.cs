/*
 * Placement and crop of an input on the composite canvas. Fit centers the input at its own aspect
 * ratio. FromLayer and ApplyTo copy the values from and to a layer, and ApplyTo clamps the layer
 * afterwards. IsAutoFit tells whether the current values still match the automatic fit.
 */
namespace RalvaNo.Core.Models;

public sealed class InputGeometry
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; } = CompositeCanvas.Width;
    public double Height { get; set; } = CompositeCanvas.Height;
    public double CropLeft { get; set; }
    public double CropTop { get; set; }
    public double CropRight { get; set; }
    public double CropBottom { get; set; }

    public bool HasCrop => CropLeft > 0 || CropTop > 0 || CropRight > 0 || CropBottom > 0;

    public static InputGeometry Fit(double srcW, double srcH)
    {
        // For an unknown source size, the default covers the whole canvas with no crop.
        if (srcW <= 0 || srcH <= 0)
            return new InputGeometry();
        var ratio = srcW / srcH;
        // Tries full canvas width first; if that makes the input too tall, it fills the height and
        // narrows the width instead.
        var height = CompositeCanvas.Width / ratio;
        var width = CompositeCanvas.Width;
        if (height > CompositeCanvas.Height)
        {
            height = CompositeCanvas.Height;
            width = height * ratio;
        }
        return new InputGeometry
        {
            X = Math.Round((CompositeCanvas.Width - width) / 2),
            Y = Math.Round((CompositeCanvas.Height - height) / 2),
            Width = Math.Round(width),
            Height = Math.Round(height)
        };
    }

    public static InputGeometry FromLayer(CompositeLayer l) => new()
    {
        X = l.X, Y = l.Y, Width = l.Width, Height = l.Height,
        CropLeft = l.CropLeft, CropTop = l.CropTop, CropRight = l.CropRight, CropBottom = l.CropBottom
    };

    public void ApplyTo(CompositeLayer l)
    {
        l.X = X; l.Y = Y; l.Width = Width; l.Height = Height;
        l.CropLeft = CropLeft; l.CropTop = CropTop; l.CropRight = CropRight; l.CropBottom = CropBottom;
        // Clamp runs after all eight values are set, so it works on the complete new geometry.
        l.Clamp();
    }

    public bool IsAutoFit(double srcW, double srcH)
    {
        // A cropped input never counts as auto-fitted.
        if (HasCrop) return false;
        var fit = Fit(srcW, srcH);
        // A difference of less than 1 unit is allowed, to absorb the rounding in Fit.
        return Math.Abs(fit.X - X) < 1 && Math.Abs(fit.Y - Y) < 1
            && Math.Abs(fit.Width - Width) < 1 && Math.Abs(fit.Height - Height) < 1;
    }
}
