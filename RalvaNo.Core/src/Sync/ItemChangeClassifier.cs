using RalvaNo.Core.Models;

namespace RalvaNo.Core.Sync;

/// <summary>
/// O que mudou num item entre a versão aplicada e a nova, na granularidade em que o slave aplica:
/// a fonte (tipo, caminho, camadas acrescentadas, tiradas ou com outra fonte) recria o item; o resto
/// mexe só no que mudou.
/// </summary>
public static class ItemChangeClassifier
{
    public static ItemChange Classify(MediaItem prev, MediaItem next)
    {
        var change = ItemChange.None;
        if (prev.Kind != next.Kind || prev.Path != next.Path || prev.Layers.Count != next.Layers.Count
            || prev.Layers.Zip(next.Layers).Any(p => p.First.Id != p.Second.Id || p.First.Kind != p.Second.Kind || p.First.Source != p.Second.Source))
            change |= ItemChange.Structure;
        else if (prev.Layers.Zip(next.Layers).Any(p => SyncJson.SerializeString(p.First) != SyncJson.SerializeString(p.Second)))
            change |= ItemChange.LayerProps;
        if (SyncJson.SerializeString(prev.Geometry) != SyncJson.SerializeString(next.Geometry))
            change |= ItemChange.Geometry;
        if (prev.Loop != next.Loop || prev.InPoint != next.InPoint || prev.OutPoint != next.OutPoint
            || prev.FadeInMs != next.FadeInMs || prev.FadeOutMs != next.FadeOutMs
            || prev.NextId != next.NextId || prev.NextTransition != next.NextTransition || prev.NextAfterSeconds != next.NextAfterSeconds)
            change |= ItemChange.Clip;
        if (prev.Name != next.Name || prev.Collapsed != next.Collapsed || prev.Duration != next.Duration
            || prev.SizeBytes != next.SizeBytes || prev.Width != next.Width || prev.Height != next.Height
            || prev.Fps != next.Fps || prev.Codec != next.Codec)
            change |= ItemChange.Meta;
        return change;
    }
}
