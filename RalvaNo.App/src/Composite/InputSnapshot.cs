/*
 * Renders a one-off still of a composite's current layer frames into a newly allocated BGRA
 * buffer, and saves such a buffer as a PNG.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RalvaNo.Media.Compose;

namespace RalvaNo.App.Composite;

public static class InputSnapshot
{
    /// <summary>One BGRA frame of a content-source cell, composited from the current frames of
    /// its layers. False when there is nothing to show yet.</summary>
    public static bool TryRender(CompositeRenderer runtime,
        out byte[] bgra, out int width, out int height, out int stride)
    {
        bgra = [];
        width = height = stride = 0;

        var inputs = new List<LayerInput>();
        foreach (var l in runtime.LayerSnapshot)
            inputs.Add(new LayerInput(l.Definition, l.Frame, l.AutoFit));
        if (!inputs.Any(l => l.Frame is { HasFrame: true })) return false;

        // A temporary host sized to the canvas composes the layer snapshot once and is disposed on
        // return, so the pixels are copied out before then.
        using var host = CompositorHost.ForCanvas((w, h) => (w, h));
        host.Compose(CollectionsMarshal.AsSpan(inputs), 0);
        var c = host.Current;
        width = c.Width;
        height = c.Height;
        stride = c.Stride;
        // An empty result, or a canvas shorter than stride times height, is rejected.
        if (width <= 0 || height <= 0 || c.Canvas.Length < stride * height) return false;

        bgra = new byte[stride * height];
        Buffer.BlockCopy(c.Canvas, 0, bgra, 0, bgra.Length);
        return true;
    }

    public static void SavePng(byte[] bgra, int width, int height, int stride, string path)
    {
        // The data is read as Bgr32, so the fourth byte of each pixel is ignored. File.Create
        // overwrites any existing file at path.
        var source = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgr32, null, bgra, stride);
        source.Freeze();
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var file = File.Create(path);
        encoder.Save(file);
    }
}
