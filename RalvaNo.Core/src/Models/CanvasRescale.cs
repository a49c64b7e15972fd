/*
 * Rescales everything the operator has positioned in a project when the canvas changes size. It
 * covers item layers and geometry, composition cells, output and aux slices and place presets. A
 * single `Mapping` uses one scale for both axes, the smaller of the two ratios, and centres the
 * leftover space. Rectangles that cover the whole old canvas snap to the whole new one. Other
 * rectangles in doubles are rounded to two decimals, while slice rectangles become whole pixels
 * clipped to the new canvas.
 */
namespace RalvaNo.Core.Models;

/// <summary>
/// Refazer o desenho do que o operador posicionou, quando a tela muda.
/// </summary>
/// <remarks>
/// Adaptar é ajustar, não esticar: a escala é igual nos dois eixos, então nada
/// deforma, e o que sobra fica centrado.
/// </remarks>
public static class CanvasRescale
{
    /// <summary>
    /// Muda o projeto do tamanho em que estava para outro.
    /// </summary>
    public static void Apply(Project project, double fromWidth, double fromHeight, double toWidth, double toHeight)
    {
        // A zero or negative size would make `Scale` divide by zero or flip signs, so the project
        // is left untouched.
        if (fromWidth <= 0 || fromHeight <= 0 || toWidth <= 0 || toHeight <= 0)
        {
            return;
        }

        // Exact equality only: a size that differs by a fraction still goes through the full
        // mapping.
        if (fromWidth == toWidth && fromHeight == toHeight)
        {
            return;
        }

        var map = new Mapping(fromWidth, fromHeight, toWidth, toHeight);

        foreach (var item in project.Items)
        {
            foreach (var layer in item.Layers)
            {
                (layer.X, layer.Y, layer.Width, layer.Height) = map.Rect(layer.X, layer.Y, layer.Width, layer.Height);

                if (layer.BorderWidth > 0)
                {
                    // Borders scale by the same factor but never drop below 1, so a visible border
                    // stays visible. For example, 3 at scale 0.25 gives 0.75, which becomes 1.
                    layer.BorderWidth = Math.Max(1, Math.Round(layer.BorderWidth * map.Scale, 2));
                }
            }

            if (item.Geometry is { } geometry)
            {
                (geometry.X, geometry.Y, geometry.Width, geometry.Height) = map.Rect(
                    geometry.X, geometry.Y, geometry.Width, geometry.Height);
            }
        }

        var settings = project.Settings;
        MapCells(settings.Composition, map);
        MapSlices(settings.Output.Slices, map);
        MapSlices(settings.Aux.Slices, map);

        // `ExtraAux` and `PlacePresets` may be null and may hold null entries, and both cases are
        // skipped.
        foreach (var aux in settings.ExtraAux ?? [])
        {
            if (aux != null)
            {
                MapSlices(aux.Slices, map);
            }
        }

        foreach (var preset in settings.PlacePresets ?? [])
        {
            if (preset != null)
            {
                (preset.X, preset.Y, preset.Width, preset.Height) = map.Rect(
                    preset.X, preset.Y, preset.Width, preset.Height);
            }
        }
    }

    private static void MapCells(CompositionSettings? composition, Mapping map)
    {
        var layers = composition?.Layers;
        if (layers is null)
        {
            return;
        }

        foreach (var layer in layers)
        {
            var cells = layer?.Cells;
            if (cells is null)
            {
                continue;
            }

            foreach (var cell in cells)
            {
                if (cell?.Geometry is { } geometry)
                {
                    (geometry.X, geometry.Y, geometry.Width, geometry.Height) = map.Rect(
                        geometry.X, geometry.Y, geometry.Width, geometry.Height);
                }
            }
        }
    }

    private static void MapSlices(IReadOnlyList<OutputSlice>? slices, Mapping map)
    {
        if (slices is null)
        {
            return;
        }

        foreach (var slice in slices)
        {
            if (slice != null)
            {
                (slice.InX, slice.InY, slice.InW, slice.InH) = map.Pixels(slice.InX, slice.InY, slice.InW, slice.InH);
            }
        }
    }

    private readonly record struct Mapping(double FromW, double FromH, double ToW, double ToH)
    {
        /// <summary>Tela inteira: sai exata na nova, sem arredondar.</summary>
        private bool IsWhole(double x, double y, double w, double h) =>
            Math.Abs(x) < 1 && Math.Abs(y) < 1 && Math.Abs(w - FromW) < 1 && Math.Abs(h - FromH) < 1;

        /// <summary>
        /// For 1920×1080 to 1080×1080 this is min(0.5625, 1) = 0.5625, so the width fills exactly
        /// and the height is letterboxed.
        /// </summary>
        public double Scale => Math.Min(ToW / FromW, ToH / FromH);

        public (double x, double y, double w, double h) Rect(double x, double y, double w, double h)
        {
            // The tolerance is under one pixel per value. A full-canvas rectangle fills the new
            // canvas even when the aspect ratio changes, unlike the centred result below.
            if (IsWhole(x, y, w, h))
            {
                return (0, 0, ToW, ToH);
            }

            var scale = Scale;
            // Continuing the example, offsetX = 0 and offsetY = (1080 − 607.5) / 2 = 236.25.
            var offsetX = (ToW - (FromW * scale)) / 2;
            var offsetY = (ToH - (FromH * scale)) / 2;

            return (
                Math.Round((x * scale) + offsetX, 2),
                Math.Round((y * scale) + offsetY, 2),
                Math.Round(w * scale, 2),
                Math.Round(h * scale, 2));
        }

        public (int x, int y, int w, int h) Pixels(int x, int y, int w, int h)
        {
            // Rounds the target size half up to whole pixels. These rounded values are the bounds
            // for clipping and for the whole-canvas case.
            var bw = (int)Math.Floor(ToW + 0.5);
            var bh = (int)Math.Floor(ToH + 0.5);
            if (IsWhole(x, y, w, h))
            {
                return (0, 0, bw, bh);
            }

            var scale = Scale;
            var offsetX = (ToW - (FromW * scale)) / 2;
            var offsetY = (ToH - (FromH * scale)) / 2;

            var lx = Edge((x * scale) + offsetX);
            var rx = Edge((((double)x + w) * scale) + offsetX);
            var ty = Edge((y * scale) + offsetY);
            var by = Edge((((double)y + h) * scale) + offsetY);

            // Clipping applies only when the rectangle overlaps the new canvas. A slice that lies
            // entirely outside keeps its unclipped edges.
            var cut = rx > 0 && lx < bw && by > 0 && ty < bh;
            (lx, var rw) = Axis(lx, rx, bw, cut);
            (ty, var bh2) = Axis(ty, by, bh, cut);

            return (lx, ty, rw, bh2);
        }

        /// <summary>
        /// Rounds half up, then clamps to ±2^30 so the int cast cannot overflow and x + w stays in
        /// range.
        /// </summary>
        private static int Edge(double v) => (int)Math.Clamp(Math.Floor(v + 0.5), -EdgeLimit, EdgeLimit);

        private const double EdgeLimit = 1073741824; // 2^30

        private static (int s, int size) Axis(int a, int b, int size, bool cut)
        {
            if (cut)
            {
                a = Math.Max(a, 0);
                b = Math.Min(b, size);
            }

            // Every side ends up at least 2 pixels. If growing it would pass the canvas while
            // clipped, it slides back to end at the edge. For example, a = 1079, b = 1080 with
            // size 1080 becomes a = 1078 and size 2.
            if (b - a < 2)
            {
                b = a + 2;
                if (cut && b > size)
                {
                    b = size;
                    a = Math.Max(0, size - 2);
                }
            }

            return (a, b - a);
        }
    }
}
