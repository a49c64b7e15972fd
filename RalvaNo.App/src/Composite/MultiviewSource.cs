using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using RalvaNo.App.ViewModels;
using RalvaNo.Core.Models;
using RalvaNo.Media.Compose;
using RalvaNo.Media.Video;

namespace RalvaNo.App.Composite;

// The multiview COMPONENT — preview, program and a considered-node grid as ordinary layers
// of one composition — plus its SELF DRAW: the per-cell label bars and colour-coded rules.
//
// That draw is a single VisualRaster pass into a UI layer's kept target.

public sealed class MultiviewSource
{
    public const int LayoutWidth = 1920, LayoutHeight = 1080;

    private const double Inset = 5;

    public FrameSlot ProgramTap { get; set; } = new();   // set by the route builder
    public FrameSlot PreviewTap { get; set; } = new();

    private static readonly Guid PreviewId = new("7d1b4d6e-0000-4000-8000-000000000001");
    private static readonly Guid ProgramId = new("7d1b4d6e-0000-4000-8000-000000000002");
    private static readonly Guid OverlayId = new("7d1b4d6e-0000-4000-8000-000000000003");

    // Fixed layouts: preview (left) and program (right), side by side on a 1080 layout.
    public static Cell PreviewCell => new(0, 0, 960, 540);
    public static Cell ProgramCell => new(960, 0, 960, 540);

    /// <summary>Tile rectangles for the grid, INSIDE the area below the decks.</summary>
    public static Cell[] GridCells(int count, int columns, bool showDecks)
    {
        // Zero or negative counts give an empty array, so callers indexing cells by tile position
        // need no check.
        if (count <= 0) return [];
        int c = Math.Clamp(columns, 1, 8);
        double topY = showDecks ? 540 : 0, freeH = 1080 - topY;
        // Rows round up: 5 tiles in 4 columns need 2 rows.
        int rows = (int)Math.Ceiling(count / (double)c);
        double cellW = 1920.0 / c, cellH = cellW * 9 / 16;
        // When the 16:9 cells at full width would overflow the free height, height becomes the
        // limit and width is recomputed; 4 columns give 480x270 cells, and 3 rows of 270 exceed
        // the 540 below the decks, so cells shrink to 426.67x180.
        if (rows * cellH > freeH) { cellH = freeH / rows; cellW = cellH * 16 / 9; }
        // Whichever dimension is not limiting leaves spare space, split evenly so the grid is
        // centred.
        double x0 = (1920 - c * cellW) / 2, y0 = topY + (freeH - rows * cellH) / 2;
        var cells = new Cell[count];
        for (int i = 0; i < count; i++)
            cells[i] = new Cell(x0 + i % c * cellW, y0 + i / c * cellH, cellW, cellH);
        return cells;
    }

    /// <summary>Appends the multiview's layers: the decks, the grid tiles and, when labels
    /// are shown and rendered, the label overlay.</summary>
    public double Fill(List<LayerInput> list)
    {
        if (!Enabled) return 0;
        var canvas = CompositeCanvas.Current;

        // "just the video, no UI": one input filling the canvas underneath — the connected
        // node's live composition, or nothing when nothing is connected. Overlay, deck
        // layers and grid all skip this path.
        if (InputMode)
        {
            // The field is read once into a local because it is volatile and another thread may
            // set it to null between the check and the use.
            var single = SingleInput;
            if (single != null)
                AddInput(list, single, canvas, 0, 0, 1920, 1080);
            return 0;
        }

        if (ShowDecks)
        {
            PlaceFitted(_previewDef, PreviewCell, Inset, PreviewTap);
            PlaceFitted(_programDef, ProgramCell, Inset, ProgramTap);
            // The deck layers are sized before being appended, so their rectangles follow the
            // taps' current frame sizes.
            list.Add(new LayerInput(_previewDef, PreviewTap, false, 1, BlendMode.Alpha));
            list.Add(new LayerInput(_programDef, ProgramTap, false, 1, BlendMode.Alpha));
        }
        // Tiles is read once so the cell count and the loop use the same array even if the editor
        // swaps it meanwhile.
        var tiles = Tiles;
        var cells = GridCells(tiles.Length, Columns, ShowDecks);
        for (int i = 0; i < tiles.Length; i++)
        {
            var r = tiles[i].Runtime;
            // A tile without a runtime still keeps its cell, so later tiles stay at positions
            // matching their labels.
            if (r is null) continue;
            var cell = cells[i];
            AddInput(list, r, canvas, cell.X + Inset, cell.Y + Inset,
                     cell.W - 2 * Inset, cell.H - 2 * Inset);
        }
        // The overlay is only added once it has rendered a frame, so an unrendered overlay draws
        // nothing.
        if (ShowLabels && Overlay.HasFrame)
            list.Add(new LayerInput(_overlayDef, Overlay, false, 1, BlendMode.Alpha));
        return 0;
    }

    public volatile bool Enabled;
    public volatile bool InputMode;
    /// <summary>The connected node's live composition (a read-only PARTIAL PREVIEW of it)
    /// or null when nothing is wired.</summary>
    public volatile CompositeRenderer? SingleInput;
    public volatile MultiviewSource.Tile[] Tiles = Array.Empty<Tile>();
    public volatile int Columns = 4;
    public volatile bool ShowDecks = true;
    public volatile bool ShowLabels = true;

    private readonly CompositeLayer _previewDef = new()
    { Id = PreviewId, Kind = LayerSourceKind.File };
    private readonly CompositeLayer _programDef = new()
    { Id = ProgramId, Kind = LayerSourceKind.File };
    private readonly CompositeLayer _overlayDef = new()
    { Id = OverlayId, Kind = LayerSourceKind.Image, X = 0, Y = 0, Width = 1920, Height = 1080 };

    /// <summary>Composite one node's layers into its cell rectangle, honouring EACH
    /// layer's own Fit (a camera previews in full even in a 16:9 grid cell).</summary>
    private static void AddInput(List<LayerInput> list, CompositeRenderer r,
        CompositeCanvas.Size canvas, double cx, double cy, double cw, double ch)
    {
        // One uniform scale letterboxes the whole canvas into the cell; non-fitted layers keep
        // their relative placement through ox, oy and scale.
        var scale = Math.Min(cw / canvas.Width, ch / canvas.Height);
        var ox = cx + (cw - canvas.Width * scale) / 2;
        var oy = cy + (ch - canvas.Height * scale) / 2;
        foreach (var l in r.LayerSnapshot)
        {
            if (!l.HasVideo || l.Frame is null) continue;
            // The definition is cloned so resizing for the cell leaves the node's own layer
            // untouched.
            var d = l.Definition.Clone();
            if (l.AutoFit)
            {
                // Media ALWAYS fits fully INSIDE its box (width OR height limiting):
                // the box ratio comes from the source image and drops in unchanged,
                // so a tall picture shrinks instead of being cut off at the top and
                // bottom.
                double srcW = l.Frame.Width > 0 ? l.Frame.Width : 16.0,
                       srcH = l.Frame.Height > 0 ? l.Frame.Height : 9.0,
                       r2 = srcW / srcH, w = cw, hh = w / r2;
                // Width limits first; if the resulting height overflows, height limits instead,
                // e.g. a 1080x1920 frame in a 470x254 box becomes about 142.9x254.
                if (hh > ch) { hh = ch; w = hh * r2; }
                d.X = cx + (cw - w) / 2; d.Y = cy + (ch - hh) / 2;
                d.Width = w; d.Height = hh;
            }
            else
            {
                d.X = ox + d.X * scale; d.Y = oy + d.Y * scale;
                d.Width *= scale; d.Height *= scale;
                // Border width scales with the layer so borders stay proportional in small cells.
                d.BorderWidth *= scale;
            }
            list.Add(new LayerInput(d, l.Frame, false, 1, BlendMode.Alpha));
        }
    }

    /// <summary>A fixed layout's source, fitted INSIDE its rect (aspect preserved, inset by
    /// the frame rule) and centred — no stretch.</summary>
    private static void PlaceFitted(CompositeLayer d, Cell c, double inset, FrameSlot tap)
    {
        double x = c.X + inset, y = c.Y + inset, w = c.W - 2 * inset, h = c.H - 2 * inset;
        // Before a tap has a frame, the canvas size stands in so the deck still gets a rectangle.
        double srcW = tap.Width > 0 ? tap.Width : CompositeCanvas.Width,
               srcH = tap.Height > 0 ? tap.Height : CompositeCanvas.Height;
        var scale = Math.Min(w / srcW, h / srcH);
        d.Width = srcW * scale; d.Height = srcH * scale;
        d.X = x + (w - d.Width) / 2; d.Y = y + (h - d.Height) / 2;
    }

    public readonly record struct Cell(double X, double Y, double W, double H);

    /// <summary>One considered node.</summary>
    public sealed record Tile(string Name, CompositeRenderer? Runtime,
                              bool IsProgram, bool IsPreview);

    // --- Self draw ---

    public FrameSlot Overlay { get; } = new();
    private readonly StaticFrames.VisualRaster _overlayRaster = new();

    /// <summary>What the overlay RENDERS, as a string: the editor edits Tiles + ShowLabels
    /// + Columns + ShowDecks, and a renderer reading that same state would couple it to the
    /// editor.</summary>
    public string OverlayKey()
    {
        var tiles = Tiles;
        var s = new StringBuilder($"{Columns}|{ShowDecks}|{ShowLabels}|");
        foreach (var t in tiles)
            s.Append(t.Name).Append(t.IsProgram ? "*P" : "")
             .Append(t.IsPreview ? "*V" : "").Append(';');
        return s.ToString();
    }

    /// <summary>Re-rasterise the multiview label/rule overlay into its kept layer target.</summary>
    public void RenderOverlay()
    {
        var canvas = new Canvas { Width = LayoutWidth, Height = LayoutHeight, Background = Brushes.Transparent };
        var tiles = Tiles;

        if (ShowDecks)
        {
            DrawFrame(canvas, PreviewCell, Brushes.LimeGreen, "PREVIEW", 34, deck: true);
            DrawFrame(canvas, ProgramCell, Brushes.Red, "PROGRAM", 34, deck: true);
        }
        var cells = GridCells(tiles.Length, Columns, ShowDecks);
        for (int i = 0; i < tiles.Length; i++)
        {
            var tile = tiles[i];
            var brush = tile.IsProgram ? Brushes.Red
                      : tile.IsPreview ? Brushes.LimeGreen
                      : new SolidColorBrush(Color.FromRgb(0x55, 0x5A, 0x66));
            DrawFrame(canvas, cells[i], brush, $"{i + 1} · {tile.Name}",
                      Math.Clamp(cells[i].H / 12, 14, 26), deck: false);
        }

        _overlayRaster.Render(canvas, LayoutWidth, LayoutHeight, Overlay);
    }

    /// <summary>A 6 px (deck) or 4 px (tile) rule, drawn INSIDE the frame rect, with a
    /// caption chip in the bottom-left corner.</summary>
    /// <param name="cell">The frame rectangle.</param>
    /// <param name="color">Rule colour.</param>
    /// <param name="label">Caption (node name).</param>
    /// <param name="fontSize">Caption size.</param>
    /// <param name="deck">Deck vs. tile distinction (rule weight).</param>
    private static void DrawFrame(Canvas canvas, Cell cell, Brush color, string label,
                                  double fontSize, bool deck)
    {
        int thickness = deck ? 6 : 4;
        // The rectangle is shrunk by 2 and offset by 1 so the stroke sits inside the cell and
        // adjacent tiles do not overlap their rules.
        var rule = new Rectangle
        {
            Width = cell.W - 2, Height = cell.H - 2,
            Stroke = color, StrokeThickness = thickness, Fill = Brushes.Transparent,
        };
        Canvas.SetLeft(rule, cell.X + 1);
        Canvas.SetTop(rule, cell.Y + 1);
        canvas.Children.Add(rule);

        var text = new TextBlock
        {
            Text = label, FontSize = fontSize, FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White, FontFamily = new FontFamily("Segoe UI"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = cell.W - 2 * Inset - 16, Margin = new Thickness(8, 2, 8, 2),
        };
        // Dark backing for legibility over any input.
        var chip = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(180, 0, 0, 0)),
            Child = text, CornerRadius = new CornerRadius(3),
        };
        // The chip is measured first because its height is needed to pin it to the bottom edge.
        chip.Measure(new Size(cell.W, cell.H));
        // Pinned clear of the rule's inner edge (5 px plus a 2 px margin).
        Canvas.SetLeft(chip, cell.X + 5 + 2);
        Canvas.SetTop(chip, cell.Y + cell.H - 5 - 2 - chip.DesiredSize.Height);
        canvas.Children.Add(chip);
    }
}
