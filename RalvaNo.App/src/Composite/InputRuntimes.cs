/*
 * Builds paused CompositeRenderer instances for media items, wrapping a non-composite item in a
 * one-layer composite first. It also applies an item's geometry to a renderer's layers. Create
 * starts the renderer, then pauses it and seeks it to the item's in-point, or to 0 for a
 * composite.
 */
using System.Windows.Threading;
using RalvaNo.Core.Models;
using RalvaNo.Media.Video;

namespace RalvaNo.App.Composite;

public static class InputRuntimes
{
    public static CompositeRenderer Create(MediaItem m, Dispatcher dispatcher)
    {
        var comp = m.Kind == MediaKind.Composite ? m : Wrap(m);
        var renderer = new CompositeRenderer(comp, dispatcher);
        // Layers of a wrapped item fit themselves to the canvas only when the item carries no
        // geometry.
        if (m.Kind != MediaKind.Composite)
            foreach (var l in renderer.Layers) l.AutoFit = m.Geometry is null;
        renderer.SetLoop(m.Loop);
        if (m.Kind != MediaKind.Composite)
            renderer.SetTrim((long)m.InPoint.TotalMilliseconds,
                m.HasOutPoint ? (long)m.OutPoint.TotalMilliseconds : 0);
        renderer.Start();
        var start = m.Kind == MediaKind.Composite ? 0L : (long)m.InPoint.TotalMilliseconds;
        renderer.Pause();
        renderer.Seek(start);
        return renderer;
    }

    public static void ApplyGeometry(CompositeRenderer renderer, MediaItem item)
    {
        // Without geometry, each layer is reset to cover the whole canvas from the origin with no
        // crop.
        foreach (var l in renderer.Layers)
        {
            if (item.Geometry is { } g) g.ApplyTo(l.Definition);
            else { var d = l.Definition; d.X = d.Y = d.CropLeft = d.CropTop = d.CropRight = d.CropBottom = 0;
                d.Width = CompositeCanvas.Width; d.Height = CompositeCanvas.Height; }
            l.AutoFit = item.Geometry is null;
        }
    }

    /// <summary>Wraps a plain item in a one-layer composite on the item's source, so the
    /// compositor renders it; the item's geometry, if any, goes to the layer.</summary>
    public static MediaItem Wrap(MediaItem m)
    {
        // Kinds outside these four are treated as files.
        var kind = m.Kind switch
        {
            MediaKind.Image    => LayerSourceKind.Image,
            MediaKind.Ndi      => LayerSourceKind.Ndi,
            MediaKind.File     => LayerSourceKind.File,
            MediaKind.Capture  => LayerSourceKind.Capture,
            _ => LayerSourceKind.File
        };

        var wrap = MediaItem.FromComposite(m.Name);
        var layer = new CompositeLayer
        {
            Kind = kind,
            Source = m.Path,
            Name = m.Name,
            Loop = false,
            IsAudioSource = kind is LayerSourceKind.File or LayerSourceKind.Ndi or LayerSourceKind.Capture
        };
        m.Geometry?.ApplyTo(layer);
        wrap.Layers.Add(layer);
        return wrap;
    }
}
