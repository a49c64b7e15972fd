using System;
using System.Collections.Generic;
using System.Linq;
using RalvaNo.Core.Models;

namespace RalvaNo.Core.Playback;

/// <summary>The pure rules of the composition session.</summary>
public static class CompositionRules
{
    public const int MaxTransitionMs = 10000;

    /// <summary>Hard ceiling for a cell's own audio level. Above 1 is a boost.</summary>
    public const double MaxCellVolume = 1.5;

    public static CompositionLayer? Layer(CompositionSettings s, Guid layerId) => s.Layers.Find(l => l.Id == layerId);

    public static int LayerIndex(CompositionSettings s, Guid layerId) => s.Layers.FindIndex(l => l.Id == layerId);

    public static int ColumnIndex(CompositionSettings s, Guid columnId) => s.Columns.FindIndex(c => c.Id == columnId);

    public static CompositionCell? Cell(CompositionLayer layer, Guid columnId) => layer.Cells.Find(c => c.ColumnId == columnId);

    public static bool IsColumnEmpty(CompositionSettings s, Guid columnId) => !s.Layers.Exists(l => l.Cells.Exists(c => c.ColumnId == columnId));

    /// <summary>
    /// Which layers a column reaches. Locked layers and layers that ignore column triggers are skipped.
    /// A cell reaches its layer when its item is usable. Without a cell, the layer is reached, to be
    /// cleared, only when the session's empty-column setting is Clear.
    /// </summary>
    public static List<LayerTarget> ResolveColumn(CompositionSettings s, Guid columnId, Func<Guid, bool> usable)
    {
        var targets = new List<LayerTarget>();
        // An unknown column reaches no layer, even under Clear.
        if (ColumnIndex(s, columnId) < 0) return targets;
        // Empty-column layers are only targeted when the setting parses to Clear. Their target's
        // column is null, which marks a clear.
        bool clear = CompositionOptions.ParseColumnEmpty(s.ColumnEmpty) == "Clear";
        foreach (var l in s.Layers)
        {
            if (l.Locked || l.IgnoreColumnTrigger) continue;
            var cell = Cell(l, columnId);
            if (cell != null)
            {
                // A cell whose item is not usable leaves its layer untouched rather than clearing
                // it.
                if (usable(cell.ItemId)) targets.Add(new LayerTarget(l.Id, columnId));
            }
            else if (clear)
            {
                targets.Add(new LayerTarget(l.Id, null));
            }
        }
        return targets;
    }

    /// <summary>
    /// What a cell fire does to its layer. In single mode, firing an empty cell while a column plays
    /// ejects it, and firing a playing toggle cell ejects it instead of restarting it.
    /// </summary>
    public static CellFire DecideFire(CompositionLayer layer, CompositionCell? cell,
        Guid? playingColumnId, bool playing, bool single, bool auto, Func<Guid, bool> usable)
    {
        if (layer.Locked && !auto) return CellFire.Locked;
        if (cell == null)
        {
            // In single mode, firing an empty cell while something plays ejects the layer.
            // Autopilot never ejects this way, and locked layers are already turned away unless
            // the fire comes from autopilot.
            if (single && !auto && playingColumnId != null) return CellFire.Eject;
            return CellFire.Empty;
        }
        if (!usable(cell.ItemId)) return CellFire.Missing;
        // This compares against the playing column, not the playing flag. So a cell in a different
        // column always starts, even when nothing plays.
        if (playingColumnId != cell.ColumnId) return CellFire.Start;
        // A toggle cell ejects only when its own column is already playing in single mode.
        // Otherwise it restarts.
        if (single && playing && CompositionOptions.ParseTrigger(cell.Trigger) == "Toggle") return CellFire.Eject;
        return CellFire.Restart;
    }

    /// <summary>The transition a layer actually makes, cut when its style is cut.</summary>
    public static int EffectiveTransitionMs(CompositionLayer layer) => CompositionOptions.ParseTransition(layer.Transition) == "Cut" ? 0 : Math.Clamp(layer.TransitionMs, 0, MaxTransitionMs);

    public static Guid? NextColumn(CompositionSettings s, Guid? fromColumnId) => StepColumn(s, fromColumnId, +1);

    public static Guid? PrevColumn(CompositionSettings s, Guid? fromColumnId) => StepColumn(s, fromColumnId, -1);

    /// <summary>Stepping moves over columns that have at least one cell.</summary>
    private static Guid? StepColumn(CompositionSettings s, Guid? fromColumnId, int direction)
    {
        // Only columns that hold some cell, in any layer, are stepping stops. Columns with no
        // cells are passed over.
        var used = new HashSet<Guid>();
        foreach (var l in s.Layers)
            foreach (var c in l.Cells) used.Add(c.ColumnId);
        var indices = new List<int>();
        for (int i = 0; i < s.Columns.Count; i++)
            if (used.Contains(s.Columns[i].Id)) indices.Add(i);
        // A column id that is not found gives -1, so stepping starts from an end as if there were
        // no current column.
        int from = fromColumnId is Guid f ? ColumnIndex(s, f) : -1;
        int next = Step(indices, from, direction);
        return next >= 0 ? s.Columns[next].Id : null;
    }

    private static int Step(List<int> indices, int from, int direction)
    {
        // This returns -1 only when there are no indices. Callers map that to null.
        if (indices.Count == 0) return -1;
        if (direction >= 0)
        {
            // Forward wraps to the first index when nothing lies past from, or when from is -1.
            // For example, indices [1,4] from 4 give 1.
            if (from >= 0)
                foreach (var i in indices)
                    if (i > from) return i;
            return indices[0];
        }
        // Backward wraps to the last index. For example, indices [1,4] from 1 give 4, and from -1
        // also give 4.
        if (from >= 0)
            for (int i = indices.Count - 1; i >= 0; i--)
                if (indices[i] < from) return indices[i];
        return indices[^1];
    }

    /// <summary>A layer's next or previous column along its own cells. A step of 0 gives its current column when that still has a cell.</summary>
    public static Guid? LayerNeighbour(CompositionSettings s, CompositionLayer layer, Guid? columnId, int step, Func<Guid, bool>? usable = null)
    {
        var ordered = OrderedCells(s, layer, usable);
        // A step of 0 checks only that the current column still holds a cell, one that is usable
        // when a usable test is given.
        if (step == 0) return columnId is Guid same && ordered.Exists(x => x.ColumnId == same) ? same : null;
        int from = columnId is Guid f ? ColumnIndex(s, f) : -1;
        int next = Step(ordered.ConvertAll(x => x.Index), from, step);
        return next >= 0 ? s.Columns[next].Id : null;
    }

    /// <summary>The layer's own cells in column order, restricted to usable items when asked.</summary>
    private static List<(int Index, Guid ColumnId)> OrderedCells(CompositionSettings s, CompositionLayer layer, Func<Guid, bool>? usable)
    {
        var ordered = new List<(int Index, Guid ColumnId)>();
        for (int i = 0; i < s.Columns.Count; i++)
        {
            var cell = Cell(layer, s.Columns[i].Id);
            if (cell != null && (usable == null || usable(cell.ItemId))) ordered.Add((i, s.Columns[i].Id));
        }
        return ordered;
    }

    /// <summary>The column an autopilot timer moves a layer to, null when the mode is Off or there is nothing to move to.</summary>
    public static Guid? AutopilotTarget(CompositionSettings s, CompositionLayer layer, Guid? currentColumnId, string? mode, Random rnd, Func<Guid, bool> usable)
    {
        string m = CompositionOptions.ParseAutopilot(mode);
        if (m == "Off") return null;
        var ordered = OrderedCells(s, layer, usable);
        if (ordered.Count == 0) return null;
        switch (m)
        {
            case "First":
                return ordered[0].ColumnId;
            case "Random":
                // Leaves out the current column so that Random always moves somewhere else. If
                // only the current column is left, it stays on the first cell.
                var others = ordered.FindAll(c => currentColumnId == null || c.ColumnId != currentColumnId);
                return others.Count > 0 ? others[rnd.Next(others.Count)].ColumnId : ordered[0].ColumnId;
            default:
                int from = currentColumnId is Guid f ? ColumnIndex(s, f) : -1;
                int next = Step(ordered.ConvertAll(x => x.Index), from, +1);
                // Step never returns -1 here, because the list is not empty. With no current
                // column the move goes to the first cell.
                return s.Columns[next].Id;
        }
    }

    /// <summary>A cell's autopilot where it reads one, the layer's where it does not.</summary>
    public static AutopilotPlan EffectiveAutopilot(CompositionLayer layer, CompositionCell? cell) => AutopilotPlan.Create(
        cell?.Autopilot ?? layer.Autopilot,
        cell?.AutopilotWhen ?? layer.AutopilotWhen,
        cell?.AutopilotAfter ?? layer.AutopilotAfter);

    public static bool AnySolo(CompositionSettings s) => s.Layers.Exists(l => l.Solo);

    /// <summary>
    /// While any layer is solo, only solo layers are visible. Bypass hides a layer even when it is
    /// solo.
    /// </summary>
    public static bool Visible(CompositionLayer layer, bool anySolo) => !layer.Bypass && (!anySolo || layer.Solo);

    public static double VideoGain(CompositionLayer layer, bool anySolo) => Visible(layer, anySolo) ? Math.Clamp(layer.Opacity, 0, 1) : 0;

    /// <summary>
    /// Layer volume is capped at 1 here, while a cell's own gain may boost up to MaxCellVolume.
    /// </summary>
    public static double AudioGain(CompositionLayer layer, bool anySolo) => Visible(layer, anySolo) ? Math.Clamp(layer.Volume, 0, 1) : 0;

    /// <summary>The cell's own audio gain: silent when muted, otherwise its volume, whose default of 1 leaves the layer alone.</summary>
    public static double CellAudioGain(CompositionCell? cell)
    {
        // With no cell the gain is 1, so the layer's level passes unchanged.
        if (cell == null) return 1;
        if (cell.Mute == true) return 0;
        // A NaN volume is read as the default of 1, so it neither mutes the cell nor reaches the
        // clamp.
        double v = cell.Volume is double d && !double.IsNaN(d) ? d : 1;
        return Math.Clamp(v, 0, MaxCellVolume);
    }

    /// <summary>Sets a cell's audio. A volume of 1 and a mute that is off are stored as null, so the file only records a cell that differs from its layer.</summary>
    public static void SetCellAudio(CompositionCell cell, double volume, bool mute)
    {
        double v = double.IsNaN(volume) ? 1 : Math.Clamp(volume, 0, MaxCellVolume);
        // Values within 0.0005 of 1 count as the default. For example, 0.9996 is stored as null
        // and 0.999 is kept.
        cell.Volume = Math.Abs(v - 1) < 0.0005 ? null : v;
        cell.Mute = mute ? true : null;
    }

    /// <summary>What reaches a layer's shared input: its gain or the overlay fade, whichever is higher.</summary>
    public static float SharedAudioGain(float layerGain, double overlayFade) => Math.Max(
        float.IsNaN(layerGain) ? 0f : layerGain,
        double.IsNaN(overlayFade) ? 0f : (float)Math.Clamp(overlayFade, 0, 1));

    /// <summary>A file, image or audio item gets its own input when copied rather than sharing another item's.</summary>
    public static bool CopiedWithOwnInput(MediaItem item)
        => item.Kind is MediaKind.File or MediaKind.Image or MediaKind.Audio;

    /// <summary>Media with a timeline: a file, audio, or a composite with a video or audio layer.</summary>
    public static bool IsTimelineMedia(MediaItem item) => item.Kind is MediaKind.File or MediaKind.Audio
        || item.Kind == MediaKind.Composite && item.Layers.Exists(l => l.Kind is LayerSourceKind.File or LayerSourceKind.Audio);

    /// <summary>
    /// Repairs a file a user or an older build may have broken into something the session can run:
    /// duplicate columns, duplicate or stray cells, layers over the cap, and numbers outside their
    /// range. A cell is stray when its column or its item is gone.
    /// </summary>
    public static bool Normalize(CompositionSettings s, ISet<Guid> itemIds)
    {
        bool changed = false;
        if (s.Columns == null) { s.Columns = new List<CompositionColumn>(); changed = true; }
        if (s.Layers == null) { s.Layers = new List<CompositionLayer>(); changed = true; }
        // A NaN level is repaired to 1, full level, rather than 0. Other values are clamped to
        // 0..1.
        double master = Unit(s.Master);
        if (!master.Equals(s.Master)) { s.Master = master; changed = true; }

        var seen = new HashSet<Guid>();
        var columns = new List<CompositionColumn>();
        foreach (var c in s.Columns)
            if (c != null && seen.Add(c.Id)) columns.Add(c);
        // The list is refilled in place rather than replaced, so anything holding the same list
        // sees the repair.
        if (columns.Count != s.Columns.Count) { s.Columns.Clear(); s.Columns.AddRange(columns); changed = true; }

        if (CompositionTabs.Normalize(s)) changed = true;
        // Tab repair may have changed the columns, so the set of valid column ids is rebuilt
        // before stray cells are judged against it.
        if (seen.Count != s.Columns.Count) seen = new HashSet<Guid>(s.Columns.Select(c => c.Id));

        var layerIds = new HashSet<Guid>();
        var layers = new List<CompositionLayer>();
        foreach (var l in s.Layers)
        {
            // A null, a repeated id, or any layer after the first 16 is dropped. The first copy of
            // an id wins, in file order.
            if (l == null || layers.Count >= 16 || !layerIds.Add(l.Id)) continue;
            layers.Add(l);
        }
        if (layers.Count != s.Layers.Count) { s.Layers.Clear(); s.Layers.AddRange(layers); changed = true; }
        foreach (var l in s.Layers) changed |= NormalizeLayer(l, seen, itemIds);
        return changed;
    }

    private static bool NormalizeLayer(CompositionLayer layer, HashSet<Guid> columnIds, ISet<Guid> itemIds)
    {
        bool changed = false;
        double opacity = Unit(layer.Opacity);
        if (!opacity.Equals(layer.Opacity)) { layer.Opacity = opacity; changed = true; }
        double volume = Unit(layer.Volume);
        if (!volume.Equals(layer.Volume)) { layer.Volume = volume; changed = true; }
        int transitionMs = System.Math.Clamp(layer.TransitionMs, 0, MaxTransitionMs);
        if (transitionMs != layer.TransitionMs) { layer.TransitionMs = transitionMs; changed = true; }
        // An autopilot interval below 1 is raised to 1.
        if (layer.AutopilotAfter < 1) { layer.AutopilotAfter = 1; changed = true; }
        if (layer.Cells == null) { layer.Cells = new List<CompositionCell>(); changed = true; }
        var used = new HashSet<Guid>();
        var cells = new List<CompositionCell>();
        foreach (var c in layer.Cells)
        {
            // A cell is kept only when its column and item both exist and it is the first cell for
            // that column in this layer. Later duplicates are dropped.
            if (c == null || !columnIds.Contains(c.ColumnId) || !itemIds.Contains(c.ItemId) || !used.Add(c.ColumnId)) continue;
            if (c.AutopilotAfter is int after && after < 1) { c.AutopilotAfter = 1; changed = true; }
            cells.Add(c);
        }
        if (cells.Count != layer.Cells.Count) { layer.Cells.Clear(); layer.Cells.AddRange(cells); changed = true; }
        return changed;
    }

    private static double Unit(double v) => double.IsNaN(v) ? 1 : System.Math.Clamp(v, 0, 1);

    /// <summary>Removes the cells of a deleted item; returns how many.</summary>
    public static int Prune(CompositionSettings s, Guid itemId)
    {
        int n = 0;
        // This returns the total number of cells removed across all layers. It is 0 when the item
        // had no cells.
        foreach (var l in s.Layers) n += l.Cells.RemoveAll(c => c.ItemId == itemId);
        return n;
    }
}
