using RalvaNo.Core.Models;
using RalvaNo.Media.Video;

namespace RalvaNo.Media.Compose;

/// <summary>
/// Layer-step grouping of the snapshot the compositor renders for one output.
/// Consecutive layers that share one composite position form a group that is
/// rendered as ONE unit: either directly onto the canvas or through an offscreen
/// intermediate. A group whose factor or opacity leaves nothing drawable executes
/// no pass at all. A Dim group carries the blackout level in its opacity.
/// </summary>
public readonly record struct LayerGroup(
    LayerGroupKind Kind, int Start, int Count, int InStart, int InCount,
    double Mix, double Opacity, BlendMode Blend)
{
    /// <summary>
    /// A plain group has no incoming side: InCount 0 makes its B span empty, and Mix 0 keeps the
    /// whole A side.
    /// </summary>
    public static LayerGroup Plain(int start, int count, BlendMode blend, double opacity)
        => new(LayerGroupKind.Layers, start, count, 0, 0, 0, opacity, blend);

    public static LayerGroup Crossfade(
        int start, int count, int inStart, int inCount,
        double mix, BlendMode blend, double opacity)
        => new(LayerGroupKind.Layers, start, count, inStart, inCount, mix, opacity, blend);

    /// <summary>
    /// The blackout level rides in Opacity; Start and Count stay 0, so Route returns None for it.
    /// </summary>
    public static LayerGroup Dim(double black) => new(LayerGroupKind.Dim, 0, 0, 0, 0, 0, black,
        default);

    /// <summary>
    /// Mix factors round to 256-step quantized blend factors, so identical mixes
    /// always pick identical routes.
    /// </summary>
    public static double Quantize(double mix)
        => double.IsNaN(mix) ? 0 : Math.Round(Math.Clamp(mix, 0, 1)
                                              * 256) / 256;

    /// <summary>
    /// The group's contribution to the compositor identity signature: structure
    /// plus the quantized factors, so only renders that would draw differently
    /// change it.
    /// </summary>
    public static long Sig(long sig, in LayerGroup g) => (((((((sig * 1000003L
        + (byte)g.Kind + 1) * 31 + g.Start) * 31 + g.Count) * 31 + g.InStart) * 31
        + g.InCount) * 31 + (long)(Quantize(g.Mix) * 256)) * 31
        + (long)Math.Round(double.IsNaN(g.Opacity) ? 0
                               : Math.Clamp(g.Opacity, 0, 1) * 1000)) * 31 + (int)g.Blend;

    internal static GroupPath Route(in LayerGroup g, ReadOnlySpan<LayerInput> layers,
                                    out ReadOnlySpan<LayerInput> a,
                                    out ReadOnlySpan<LayerInput> b, out double q,
                                    out double opacity)
    {
        // Spans are cleared before any early return, so callers never see stale slices on the None
        // path.
        a = default;
        b = default;
        q = Quantize(g.Mix);
        opacity = Math.Clamp(g.Opacity, 0, 1);
        // The negated comparison also sends a NaN opacity to None, since NaN > 0 is false.
        if (g.Kind != LayerGroupKind.Layers || !(opacity > 0))
        {
            return GroupPath.None;
        }
        a = Clip(layers, g.Start, g.Count);
        b = Clip(layers, g.InStart, g.InCount);
        // A factor at either end drops the side it weights by zero, so that side draws nothing.
        if (q <= 0) b = default;
        if (q >= 1) a = default;
        int na = Drawable(a);
        int nb = Drawable(b);
        if (na == 0 && nb == 0)
        {
            return GroupPath.None;
        }
        // With only one side drawable, a single drawable member, or a Normal,
        // full-opacity group whose factor selects that side entirely, renders
        // directly onto the canvas.
        bool plain = g.Blend == BlendMode.Alpha && opacity >= 0.999;
        // Only one side is left here, so no crossfade is needed.
        if (nb == 0)
        {
            // With one drawable member, or a Normal full-opacity group at q 0, the result equals
            // that side alone and needs no intermediate.
            return na == 1 || (plain && q <= 0) ? GroupPath.DirectA : GroupPath.Offscreen;
        }
        if (na == 0)
        {
            return nb == 1 || (plain && q >= 1) ? GroupPath.DirectB : GroupPath.Offscreen;
        }
        return GroupPath.Offscreen;
    }

    private static ReadOnlySpan<LayerInput> Clip(ReadOnlySpan<LayerInput> layers,
                                                 int start, int count)
    {
        if (count <= 0)
        {
            return default;
        }
        int b = Math.Max(0, start);
        // The sum is done in long so a large start plus count cannot overflow int before clamping
        // to the span length.
        int e = (int)Math.Min(layers.Length, (long)start + count);
        return e > b ? layers.Slice(b, e - b) : default;
    }

    private static int Drawable(ReadOnlySpan<LayerInput> side)
    {
        int n = 0;
        foreach (var li in side)
        {
            if (li.Definition.Visible && li.Definition.Opacity > 0
                && li.Gain > 0 && li.Frame is { HasFrame: true })
            {
                // A bordered layer that is not auto-fit counts as two draws, so it alone still
                // goes through an intermediate.
                n += li.Definition.HasBorder && !li.AutoFit ? 2 : 1;
            }
        }
        return n;
    }
}
