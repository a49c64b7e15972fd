namespace RalvaNo.Core.Models;

/// <summary>
/// One slice's normalized wire data: its input rect, its optional output rect (<c>null</c> when no explicit output rect was captured)
/// and its orientation code.
/// </summary>
public readonly record struct SliceSpec(int InX, int InY, int InW, int InH,
    int? OutX, int? OutY, int? OutW, int? OutH, int Orient)
{
    public bool HasOut => OutX.HasValue && OutY.HasValue && OutW.HasValue && OutH.HasValue;
}

/// <summary>
/// The captured source canvas as wire data: the normalized slices plus the optional design size they were captured at.
/// </summary>
public sealed class ScreenLayout
{
    private ScreenLayout(SliceSpec[] slices, int? designWidth, int? designHeight) { Slices = Array.AsReadOnly(slices); DesignWidth = designWidth; DesignHeight = designHeight; }
    public IReadOnlyList<SliceSpec> Slices { get; }
    public int? DesignWidth { get; }
    public int? DesignHeight { get; }

    /// <summary>Normalizes the enabled <paramref name="slices"/> (at most 64) into wire data; the design size is kept only when both
    /// <paramref name="designWidth"/> and <paramref name="designHeight"/> are positive, each capped at 1048576. Returns <c>null</c> when no slice remains.</summary>
    public static ScreenLayout? From(IReadOnlyList<OutputSlice>? slices, int? designWidth, int? designHeight)
    {
        if (slices == null || slices.Count == 0) return null;
        // The capacity never exceeds the 64-slice cap, even for a long input list.
        var specs = new List<SliceSpec>(Math.Min(slices.Count, 64));
        foreach (OutputSlice slice in slices)
        {
            // Null and disabled slices are skipped and do not count toward the 64-slice cap.
            if (slice is null || !slice.Enabled) continue;
            // The output rect is all-or-nothing. If any of the four values is missing, all four
            // become null, so HasOut is true only for a fully captured rect.
            bool out0 = slice.OutX.HasValue && slice.OutY.HasValue && slice.OutW.HasValue && slice.OutH.HasValue;
            specs.Add(new SliceSpec(Coord(slice.InX), Coord(slice.InY), Side(slice.InW), Side(slice.InH),
                out0 ? Coord(slice.OutX!.Value) : null, out0 ? Coord(slice.OutY!.Value) : null, out0 ? Coord(slice.OutW!.Value) : null, out0 ? Coord(slice.OutH!.Value) : null,
                SliceMath.OrientOf(slice.Rotation, slice.FlipH, slice.FlipV)));
            if (specs.Count == 64) break; // the wire's 64-slice cap
        }
        if (specs.Count == 0) return null;
        // A comparison with a null int? is false, so a missing or non-positive side drops both
        // sides. For example, (2000000, 1080) keeps 1048576 and 1080, while (1920, 0) keeps
        // neither.
        bool hasDesign = designWidth > 0 && designHeight > 0;
        return new ScreenLayout(specs.ToArray(), hasDesign ? Math.Min(designWidth!.Value, 1048576) : null, hasDesign ? Math.Min(designHeight!.Value, 1048576) : null);
    }
    private static int Coord(int v) => Math.Clamp(v, -1048576, 1048576);
    /// <summary>
    /// Input sides have a floor of 2, so 0 or -5 becomes 2.
    /// </summary>
    private static int Side(int v) => Math.Clamp(v, 2, 1048576);
}
