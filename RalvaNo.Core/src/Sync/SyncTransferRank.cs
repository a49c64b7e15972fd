/*
 * Ranks items of the mirrored document for transfer, where a lower number means sooner, and ByPath
 * turns that ranking into per-path ranks. Build sends every candidate through the local Offer, so
 * each item ends with the lowest rank it was given. On-air items get 0, preview and the items
 * around the selection and the next column get 1, overlays get 2, grid cells get 3 and up, and
 * every mirror item gets a fallback rank. ByPath gives an item's path and its layer sources that
 * item's rank, again keeping the lowest per path.
 */
using RalvaNo.Core.Models;

namespace RalvaNo.Core.Sync
{
    /// <summary>
    /// Prioridade do transferidor: no ar > preview, célula selecionada,
    /// coluna selecionada e próxima coluna > overlays > grade, coluna a
    /// coluna > demais itens.
    /// </summary>
    public static class SyncTransferRank
    {
        /// <summary>Item Id → menor rank</summary>
        public static Dictionary<Guid, int> Build(SyncDocument mirror, LiveState? live)
        {
            var ranks = new Dictionary<Guid, int>();
            void Offer(Guid? id, int rank)
            {
                if (id is not Guid g) return;
                // Only a lower rank replaces a stored one, so the order of Offer calls does not
                // matter.
                if (!ranks.TryGetValue(g, out var old) || rank < old) ranks[g] = rank;
            }

            var grid = mirror.Settings.Composition;
            if (live != null)
            {
                Offer(live.Program.ItemId, 0);
                if (live.Composition is { } cv)
                {
                    foreach (var l in cv.Layers) { Offer(l.ItemId, 0); Offer(l.FromItemId, 0); }
                }
                Offer(live.Preview.ItemId, 1);
                if (live.Composition is { } c2 && grid != null)
                {
                    Offer(CellItem(grid, c2.SelectedLayerId, c2.SelectedColumnId), 1);
                    if (c2.SelectedColumnId is Guid c2col) OfferColumn(grid, c2col, 1, Offer);
                    if (NextColumn(grid, c2.ColumnId) is Guid c3) OfferColumn(grid, c3, 1, Offer);
                    foreach (var l in c2.Layers)
                        if (l.NextColumnId is Guid cn)
                            Offer(CellItem(grid, l.LayerId, cn), 1);
                }
                foreach (var i in live.Inputs)
                    if (i.Overlay) Offer(i.ItemId, 2);
            }
            // Grid cells are numbered column by column from 3; with two columns and two layers all
            // filled, the first column's cells get 3 and 4 and the second column's get 5 and 6.
            var seed = 3;
            if (grid != null)
                foreach (var column in grid.Columns)
                    foreach (var layer in grid.Layers)
                    {
                        var cell = layer.Cells.FirstOrDefault(x => x.ColumnId == column.Id);
                        if (cell != null) Offer(cell.ItemId, seed++);
                    }
            // Continues from the grid numbering, so items not on the grid still get a rank while
            // grid items keep their lower one; after four grid cells seed is 7, and item 0 is
            // offered 7.
            for (var i = 0; i < mirror.Items.Count; i++) Offer(mirror.Items[i].Id, seed + i);
            return ranks;
        }

        /// <summary>Visão por caminho para o TransferQueue (que não conhece itens)</summary>
        public static Dictionary<string, int> ByPath(SyncDocument mirror, LiveState? live)
        {
            var byId = Build(mirror, live);
            var byPath = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var item in mirror.Items)
            {
                // An item with no rank is skipped, so its files get no entry.
                if (!byId.TryGetValue(item.Id, out var rank)) continue;
                Note(item.Path, rank);
                if (item.Layers != null)
                    foreach (var l in item.Layers) Note(l.Source, rank);
            }
            return byPath;

            void Note(string path, int rank)
            {
                if (string.IsNullOrEmpty(path)) return;
                if (!byPath.TryGetValue(path, out var old) || rank < old) byPath[path] = rank;
            }
        }

        static Guid? CellItem(CompositionSettings grid, Guid? layerId, Guid? columnId)
        {
            // Without both a layer and a column there is no cell; the null returned here is
            // ignored by Offer.
            if (layerId is not Guid li || columnId is not Guid co) return null;
            var layer = grid.Layers.FirstOrDefault(l => l.Id == li);
            return (layer?.Cells.FirstOrDefault(x => x.ColumnId == co))?.ItemId;
        }

        /// <summary>Toda célula da coluna, em todas as layers, na ordem delas</summary>
        static void OfferColumn(CompositionSettings grid, Guid columnId, int rank,
            Action<Guid?, int> offer)
        {
            foreach (var l in grid.Layers)
                foreach (var x in l.Cells)
                    if (x.ColumnId == columnId) offer(x.ItemId, rank);
        }

        /// <summary>Próxima coluna (circular) que tem célula em alguma layer</summary>
        static Guid? NextColumn(CompositionSettings grid, Guid? columnId)
        {
            var count = grid.Columns.Count;
            var i = columnId is Guid c ? grid.Columns.FindIndex(k => k.Id == c) : -1;
            for (var step = 1; step <= count; step++)
            {
                // The double modulo keeps j non-negative when i is -1 because the column is null
                // or not found; with three columns, step 1 gives j = 0, so the search starts at
                // the first column.
                var j = ((i + step) % count + count) % count;
                // Stops on wrapping back to the current column, so a column is never its own next.
                if (j == i) break;
                var id = grid.Columns[j].Id;
                if (grid.Layers.Any(l => l.Cells.Any(x => x.ColumnId == id))) return id;
            }
            return null;
        }
    }
}
