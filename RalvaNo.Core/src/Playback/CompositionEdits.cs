namespace RalvaNo.Core.Playback;

using RalvaNo.Core.Models;
using RalvaNo.Core.Sync;

// A grade do painel: o que acontece com o que está nas camadas.
// Todas as operações trabalham no CompositionSettings recebido,
// sem guardar nada.
public static class CompositionEdits
{
    public const int DefaultLayers = 3;
    public const int DefaultColumns = 8;
    public const int MinLayers = 1;
    public const int MinColumns = 1;
    private const int MaxLayers = 16;
    private const int MaxColumns = 100;

    /// <summary>
    /// Layer and column counts are clamped to 1–16 and 1–100, the same ranges as MaxLayers and
    /// MaxColumns. Asking for 0 layers gives 1, and asking for 40 layers gives 16.
    /// </summary>
    public static CompositionSettings Create(int layers = DefaultLayers, int columns = DefaultColumns)
    {
        var settings = new CompositionSettings();
        for (int count = Math.Clamp(layers, MinLayers, MaxLayers); count > 0; count--)
            settings.Layers.Add(new CompositionLayer());
        for (int count = Math.Clamp(columns, MinColumns, MaxColumns); count > 0; count--)
            settings.Columns.Add(new CompositionColumn());
        return settings;
    }

    public static CompositionLayer? AddLayer(CompositionSettings s) => InsertLayer(s, s.Layers.Count);

    /// <summary>
    /// Returns null, with nothing added, once the grid holds MaxLayers. The index is clamped, so a
    /// negative index inserts at the top and one past the end appends.
    /// </summary>
    public static CompositionLayer? InsertLayer(CompositionSettings s, int index)
    {
        if (s.Layers.Count >= MaxLayers) return null;
        var layer = new CompositionLayer();
        s.Layers.Insert(Math.Clamp(index, 0, s.Layers.Count), layer);
        return layer;
    }

    /// <summary>
    /// Returns null on success, otherwise the message to show. The last remaining layer can never
    /// be removed.
    /// </summary>
    public static string? RemoveLayer(CompositionSettings s, Guid layerId)
    {
        int i = CompositionRules.LayerIndex(s, layerId);
        if (i < 0) return "Essa camada não existe mais.";
        if (s.Layers.Count <= MinLayers) return "A grade precisa de pelo menos uma camada.";
        s.Layers.RemoveAt(i);
        return null;
    }

    /// <summary>
    /// The target is clamped to the last valid position. Removing and then inserting at "to" leaves
    /// the layer exactly at "to", whether it moves up or down.
    /// </summary>
    public static bool MoveLayer(CompositionSettings s, Guid layerId, int index)
    {
        int i = CompositionRules.LayerIndex(s, layerId);
        if (i < 0) return false;
        int to = Math.Clamp(index, 0, s.Layers.Count - 1);
        if (to == i) return false;
        var layer = s.Layers[i];
        s.Layers.RemoveAt(i);
        s.Layers.Insert(to, layer);
        return true;
    }

    // Colar na grade: mesma mídia, outra identidade.
    public static MediaItem CopyOfInput(MediaItem item)
    {
        // The new Id keeps the pasted copy apart from the source, so edits and lookups by Id never
        // touch the original.
        var clone = SyncJson.Clone(item)!;
        clone.Id = Guid.NewGuid();
        return clone;
    }

    // Uma camada inteira: mesmo nome, mesmas células, mesmo bloqueio,
    // posta logo abaixo da original.
    public static CompositionLayer? DuplicateLayer(CompositionSettings s, Guid layerId)
    {
        int i = CompositionRules.LayerIndex(s, layerId);
        // Returns null for an unknown layer or a full grid. The clone keeps its cells' ColumnIds,
        // so it fills the same columns as the original.
        if (i < 0 || s.Layers.Count >= MaxLayers) return null;
        var copy = SyncJson.Clone(s.Layers[i])!;
        copy.Id = Guid.NewGuid();
        s.Layers.Insert(i + 1, copy);
        return copy;
    }

    /// <summary>
    /// Returns how many cells were removed: 0 for a missing or locked layer, and 0 for an empty
    /// one.
    /// </summary>
    public static int ClearLayer(CompositionSettings s, Guid layerId)
    {
        var layer = CompositionRules.Layer(s, layerId);
        if (layer == null || layer.Locked) return 0;
        int n = layer.Cells.Count;
        layer.Cells.Clear();
        return n;
    }

    public static CompositionColumn? AddColumn(CompositionSettings s, Guid? tabId = null)
        => InsertColumn(s, CompositionTabs.Columns(s, tabId).Count, tabId);
    public static CompositionColumn? InsertColumn(CompositionSettings s, int index, Guid? tabId = null)
    {
        var tab = CompositionTabs.Resolve(s, tabId);
        // The column limit is counted per tab, not across the whole grid.
        if (CompositionTabs.Columns(s, tab).Count >= MaxColumns) return null;
        var column = new CompositionColumn { TabId = CompositionTabs.NewColumnTab(s, tab) };
        s.Columns.Insert(CompositionTabs.InsertPosition(s, tab, index), column);
        return column;
    }

    public static string? RemoveColumn(CompositionSettings s, Guid columnId)
    {
        int i = CompositionRules.ColumnIndex(s, columnId);
        if (i < 0) return "Essa coluna não existe mais.";
        // The minimum is checked inside the column's own tab, so each tab keeps at least one
        // column.
        if (CompositionTabs.Columns(s, CompositionTabs.Of(s, s.Columns[i])).Count <= MinColumns)
            return "A grade precisa de pelo menos uma coluna.";
        s.Columns.RemoveAt(i);
        // Cells pointing at the removed column are dropped from every layer, locked ones included,
        // so no cell is left on a column that no longer exists.
        foreach (var layer in s.Layers) layer.Cells.RemoveAll(c => c.ColumnId == columnId);
        return null;
    }

    public static bool MoveColumn(CompositionSettings s, Guid columnId, int index)
    {
        int i = CompositionRules.ColumnIndex(s, columnId);
        if (i < 0) return false;
        // Reordena só entre as colunas da sua própria aba: uma coluna
        // não atravessa para outra.
        var siblings = CompositionTabs.Columns(s, CompositionTabs.Of(s, s.Columns[i]));
        int from = siblings.IndexOf(s.Columns[i]);
        int to = Math.Clamp(index, 0, siblings.Count - 1);
        if (to == from) return false;
        // The global positions the tab's columns occupy are captured before reordering, and the
        // reordered columns are written back into those same positions. With A(t1), X(t2), B(t1),
        // C(t1) and C moved to 0, the slots are [0,2,3] and the result is C, X, A, B: X from the
        // other tab never moves.
        var slots = siblings.Select(c => s.Columns.IndexOf(c)).ToList();
        var moved = siblings[from];
        siblings.RemoveAt(from);
        siblings.Insert(to, moved);
        for (int j = 0; j < slots.Count; j++) s.Columns[slots[j]] = siblings[j];
        return true;
    }

    public static CompositionColumn? DuplicateColumn(CompositionSettings s, Guid columnId)
    {
        int i = CompositionRules.ColumnIndex(s, columnId);
        if (i < 0 || CompositionTabs.Columns(s, CompositionTabs.Of(s, s.Columns[i])).Count >= MaxColumns) return null;
        // A cópia herda o nome e a aba da original.
        var copy = new CompositionColumn { Name = s.Columns[i].Name, TabId = s.Columns[i].TabId };
        s.Columns.Insert(i + 1, copy);
        // Cells are copied into every layer, locked ones too. Each clone keeps its source and name
        // and points at the new column.
        foreach (var layer in s.Layers)
        {
            var cell = CompositionRules.Cell(layer, columnId);
            if (cell != null)
            {
                var cellCopy = SyncJson.Clone(cell)!;
                cellCopy.ColumnId = copy.Id;
                layer.Cells.Add(cellCopy);
            }
        }
        return copy;
    }

    public static int ClearColumn(CompositionSettings s, Guid columnId)
    {
        int n = 0;
        foreach (var layer in s.Layers)
            if (!layer.Locked) n += layer.Cells.RemoveAll(c => c.ColumnId == columnId);
        return n;
    }

    // Uma fonte numa célula. Camada bloqueada não se altera.
    public static string? SetCell(CompositionSettings s, Guid layerId, Guid columnId, Guid itemId)
    {
        var layer = CompositionRules.Layer(s, layerId);
        if (layer == null) return "Essa camada não existe mais.";
        if (CompositionRules.ColumnIndex(s, columnId) < 0) return "Essa coluna não existe mais.";
        if (layer.Locked) return "Camada bloqueada.";
        Put(layer, columnId, itemId);
        return null;
    }

    // Célula vazia ganha uma nova; trocar a fonte de uma célula cheia
    // apaga o nome dado a ela.
    private static void Put(CompositionLayer layer, Guid columnId, Guid itemId)
    {
        var existing = CompositionRules.Cell(layer, columnId);
        if (existing == null)
        {
            layer.Cells.Add(new CompositionCell { ColumnId = columnId, ItemId = itemId });
            return;
        }
        // Setting the same source again keeps the cell's name.
        if (existing.ItemId != itemId)
        {
            existing.ItemId = itemId;
            existing.Name = null;
        }
    }

    public static string? ClearCell(CompositionSettings s, Guid layerId, Guid columnId)
    {
        var layer = CompositionRules.Layer(s, layerId);
        if (layer == null) return "Essa camada não existe mais.";
        if (layer.Locked) return "Camada bloqueada.";
        layer.Cells.RemoveAll(c => c.ColumnId == columnId);
        return null;
    }

    // Arrasto entre camadas e colunas: copiar deixa a célula dos dois
    // lados, mover leva para o vazio e, sobre outra célula, as duas
    // trocam de lugar.
    public static CellMove MoveCell(CompositionSettings s, Guid fromLayerId, Guid fromColumnId, Guid toLayerId, Guid toColumnId, bool copy)
    {
        var from = CompositionRules.Layer(s, fromLayerId);
        var to = CompositionRules.Layer(s, toLayerId);
        if (from == null || to == null) return new CellMove(CellMoveKind.None, "Essa camada não existe mais.");
        if (CompositionRules.ColumnIndex(s, fromColumnId) < 0 || CompositionRules.ColumnIndex(s, toColumnId) < 0)
            return new CellMove(CellMoveKind.None, "Essa coluna não existe mais.");
        if (fromLayerId == toLayerId && fromColumnId == toColumnId) return new CellMove(CellMoveKind.None, null);

        var cell = CompositionRules.Cell(from, fromColumnId);
        if (cell == null) return new CellMove(CellMoveKind.None, "Célula vazia.");
        // A copy may come out of a locked layer because the source is left untouched. A move may
        // not, since it takes the cell away.
        if (to.Locked || (from.Locked && !copy)) return new CellMove(CellMoveKind.None, "Camada bloqueada.");

        var existing = CompositionRules.Cell(to, toColumnId);
        if (copy)
        {
            var duplicate = SyncJson.Clone(cell)!;
            duplicate.ColumnId = toColumnId;
            if (existing == null) to.Cells.Add(duplicate);
            else to.Cells[to.Cells.IndexOf(existing)] = duplicate;
            return new CellMove(existing == null ? CellMoveKind.Copied : CellMoveKind.Replaced, null);
        }
        if (existing == null)
        {
            // Within one layer only the ColumnId changes. Across layers the same instance changes
            // lists.
            if (from != to) { from.Cells.Remove(cell); to.Cells.Add(cell); }
            cell.ColumnId = toColumnId;
            return new CellMove(CellMoveKind.Moved, null);
        }
        // Célula sobre célula só troca de lugar, da mesma camada ou não.
        if (from != to)
        {
            from.Cells[from.Cells.IndexOf(cell)] = existing;
            to.Cells[to.Cells.IndexOf(existing)] = cell;
        }
        cell.ColumnId = toColumnId;
        existing.ColumnId = fromColumnId;
        return new CellMove(CellMoveKind.Swapped, null);
    }

    // Um bloco de células marcadas, deslocado de dLayer camadas e
    // dColumn colunas. Se parte dele sairia da grade ou tocaria uma
    // camada bloqueada, nada acontece. Ao mover, as células de fora da
    // seleção que estavam nos destinos voltam no sentido contrário até
    // uma casa livre. Com apply falso só se descreve o movimento.
    public static CellsMove MoveCells(CompositionSettings s, IReadOnlyList<CellPlace> marked, int dLayer, int dColumn, bool copy, bool apply = true)
    {
        // Places are layer and column indexes, not Ids. Duplicates and empty places are ignored,
        // and an empty result or a zero shift changes nothing.
        var rows = marked.Distinct().Where(p => CellAt(s, p) != null).ToList();
        if (rows.Count == 0 || (dLayer == 0 && dColumn == 0)) return new CellsMove([], 0, null);

        var shifts = new List<CellShift>();
        var landed = new List<CellPlace>();
        // Every check runs before any change, so a single invalid target rejects the whole block
        // and leaves the grid as it was.
        foreach (var row in rows)
        {
            var target = new CellPlace(row.Layer + dLayer, row.Column + dColumn);
            if (target.Layer < 0 || target.Layer >= s.Layers.Count
                || target.Column < 0 || target.Column >= s.Columns.Count)
                return new CellsMove([], 0, "A seleção não cabe ali: parte dela sairia da grade.");
            if (s.Layers[target.Layer].Locked || (!copy && s.Layers[row.Layer].Locked))
                return new CellsMove([], 0, "Camada bloqueada.");
            shifts.Add(new CellShift(row, target, true));
            landed.Add(target);
        }

        int replaced = 0;
        if (copy)
        {
            // Na cópia, conta os destinos que já tinham célula e serão
            // substituídos.
            replaced = landed.Count(t => CellAt(s, t) != null);
        }
        else foreach (var target in landed)
        {
            // A displaced cell walks back against the shift until it reaches a place no block cell
            // lands on. With a shift of one column and marked columns 2 and 3, the cell at 4 tries
            // 3 (taken) and ends at 2.
            if (rows.Contains(target) || CellAt(s, target) == null) continue;
            var back = target;
            do { back = new CellPlace(back.Layer - dLayer, back.Column - dColumn); }
            while (landed.Contains(back));
            shifts.Add(new CellShift(target, back, false));
        }
        var move = new CellsMove(shifts, replaced, null);
        if (apply) ApplyMove(s, move, copy);
        return move;
    }

    public static CompositionCell? CellAt(CompositionSettings s, CellPlace p)
    {
        if (p.Layer < 0 || p.Layer >= s.Layers.Count || p.Column < 0 || p.Column >= s.Columns.Count) return null;
        return CompositionRules.Cell(s.Layers[p.Layer], s.Columns[p.Column].Id);
    }

    // Na cópia, cada clone entra no destino, substituindo o que houver.
    // Ao mover, primeiro tudo sai das camadas de origem, depois entra
    // nas de destino já com a nova coluna.
    private static void ApplyMove(CompositionSettings s, CellsMove move, bool copy)
    {
        // All source cells are read before anything changes, so an earlier shift cannot alter what
        // a later one picks up.
        var taken = move.Shifts.Select(sh => (Shift: sh, Cell: CellAt(s, sh.From))).ToList();
        if (copy)
        {
            // The ToList clones every source first, so a clone that lands on another source's
            // place cannot change what gets copied.
            foreach (var (shift, cell) in taken.Select(c => (c.Shift, Cell: SyncJson.Clone(c.Cell)!)).ToList())
            {
                var layer = s.Layers[shift.To.Layer];
                cell.ColumnId = s.Columns[shift.To.Column].Id;
                var existing = CompositionRules.Cell(layer, cell.ColumnId);
                if (existing == null) layer.Cells.Add(cell);
                else layer.Cells[layer.Cells.IndexOf(existing)] = cell;
            }
            return;
        }
        // Every cell leaves its old layer before any is added. Same-layer shifts only rewrite the
        // ColumnId, so no list change is needed for them.
        foreach (var (shift, cell) in taken)
            if (shift.From.Layer != shift.To.Layer) s.Layers[shift.From.Layer].Cells.Remove(cell);
        foreach (var (shift, cell) in taken)
        {
            cell.ColumnId = s.Columns[shift.To.Column].Id;
            if (shift.From.Layer != shift.To.Layer) s.Layers[shift.To.Layer].Cells.Add(cell);
        }
    }

    // Fontes soltas numa camada a partir de uma coluna: a primeira vai
    // na coluna alvo (ou na primeira vazia a partir dela, se replaceTarget
    // for falso), as seguintes nas vazias à direita, criando colunas no
    // fim da aba quando faltar. Camada bloqueada ou inexistente não aceita
    // nada. Devolve as colunas em que cada fonte de fato entrou.
    public static List<Guid> PlaceItems(CompositionSettings s, Guid layerId, Guid columnId, IReadOnlyList<Guid> itemIds, bool replaceTarget = true)
    {
        var placed = new List<Guid>();
        var layer = CompositionRules.Layer(s, layerId);
        if (layer == null || layer.Locked
            || CompositionTabs.OfColumn(s, columnId) is not { } tab) return placed;
        var columns = CompositionTabs.Columns(s, tab);
        int target = columns.FindIndex(c => c.Id == columnId);
        for (int n = 0; n < itemIds.Count; n++)
        {
            // With replaceTarget, only the first source may overwrite an occupied target. Every
            // later source, or all of them otherwise, looks for an empty column from the current
            // position on. With target 2 and columns 3 and 4 full, three sources land in 2, 5 and
            // 6.
            if (n > 0 || !replaceTarget) target = EmptyFrom(s, tab, columns, layer, target);
            // -1 means the tab is full and no column could be added. The sources placed so far
            // stay, and the rest are skipped.
            if (target < 0) break;
            Put(layer, columns[target].Id, itemIds[n]);
            placed.Add(columns[target].Id);
            target++;
        }
        return placed;
    }

    // Primeira coluna vazia a partir de "index", criando a que faltar.
    private static int EmptyFrom(CompositionSettings s, Guid tab, List<CompositionColumn> columns, CompositionLayer layer, int index)
    {
        for (int i = Math.Max(0, index); i < columns.Count; i++)
            if (CompositionRules.Cell(layer, columns[i].Id) == null) return i;
        // New columns go at the end of the tab. They are added to the caller's list so its indexes
        // keep matching the grid.
        var added = AddColumn(s, tab);
        if (added == null) return -1;
        columns.Add(added);
        return columns.Count - 1;
    }

    // Preenche a primeira camada a partir da primeira coluna, sem
    // sobrescrever. Devolve quantas fontes entraram; 0 se a grade não
    // tem camada nem coluna.
    public static int SeedFromItems(CompositionSettings s, IReadOnlyList<Guid> itemIds)
    {
        if (s.Layers.Count == 0) return 0;
        // A null tab selects the default tab's columns.
        var columns = CompositionTabs.Columns(s, null);
        if (columns == null || columns.Count == 0) return 0;
        // replaceTarget is false, so seeding never overwrites an existing cell.
        return PlaceItems(s, s.Layers[0].Id, columns[0].Id, itemIds, replaceTarget: false).Count;
    }

    // Onde cada fonte aparece na grade.
    public static List<(CompositionLayer Layer, CompositionCell Cell)> CellsUsing(CompositionSettings s, Guid itemId)
    {
        var hits = new List<(CompositionLayer, CompositionCell)>();
        foreach (var layer in s.Layers)
            foreach (var cell in layer.Cells)
                if (cell.ItemId == itemId) hits.Add((layer, cell));
        return hits;
    }
}
