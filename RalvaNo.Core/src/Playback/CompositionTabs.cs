using RalvaNo.Core.Models;
using System.Linq;

namespace RalvaNo.Core.Playback;

/// <summary>
/// As abas da mesma grade: cada coluna vive numa aba, e as camadas são
/// as mesmas em todas as abas. Funções puras sobre os dados da grade.
/// </summary>
/// <remarks>
/// Tabs group the columns of one grid; layers and their cells are shared
/// by every tab. A column always lives in some tab: its own when that tab
/// still exists, the first one otherwise. A grid without a tab list has
/// exactly one tab.
/// </remarks>
public static class CompositionTabs
{
    /// <summary>O id da aba única: grades antigas não têm <see cref="CompositionSettings.Tabs"/>.</summary>
    public static readonly System.Guid Single = System.Guid.Empty;

    /// <summary>Quantas abas existem — a grade sem a lista tem exatamente uma.</summary>
    public static int Count(CompositionSettings s) =>
        s.Tabs is { Count: > 0 } t ? t.Count : 1;

    /// <summary>O id da primeira aba — <see cref="Single"/> quando não há lista.</summary>
    public static System.Guid FirstId(CompositionSettings s) =>
        s.Tabs is { Count: > 0 } t ? t[0].Id : Single;

    /// <summary>Em que posição da lista uma aba está (-1 quando não existe).</summary>
    public static int Index(CompositionSettings s, System.Guid tabId)
    {
        // Without a tab list only the Single id is found, at position 0; any other id gives -1.
        var tabs = s.Tabs;
        return tabs is { Count: > 0 }
            ? tabs.FindIndex(t => t.Id == tabId)
            : tabId == Single ? 0 : -1;
    }

    /// <summary>A aba citada, quando ela existe; a primeira aba senão.</summary>
    /// <remarks>
    /// The tab a path names, folded onto the first tab when it no longer
    /// exists or when no tab is named.
    /// </remarks>
    public static System.Guid Resolve(CompositionSettings s, System.Guid? tabId) =>
        tabId is { } id && Index(s, id) >= 0 ? id : FirstId(s);

    /// <summary>
    /// In what tab a column lives. Its OWN tab when the grade names
    /// one that still exists; the first one otherwise — a file from
    /// another computer, a column saved before the first tab opened,
    /// or a tab that was removed. A column never disappears from the
    /// grade because its tab went away.
    /// </summary>
    public static System.Guid Of(CompositionSettings s, CompositionColumn column) =>
        s.Tabs is { Count: > 0 } && column.TabId is { } id && Index(s, id) >= 0
            ? id
            : FirstId(s);

    /// <summary>A aba de uma coluna pelo id — null quando a coluna não existe mais.</summary>
    public static System.Guid? OfColumn(CompositionSettings s, System.Guid columnId)
    {
        var column = s.Columns.Find(c => c.Id == columnId);
        return column is null ? null : Of(s, column);
    }

    /// <summary>As colunas de uma aba, na ordem em que aparecem.</summary>
    /// <remarks>
    /// The columns one tab shows, in the order they are displayed.
    /// Without a list — and with only one tab — every column is shown:
    /// the rule of the files that predate the notion.
    /// </remarks>
    public static List<CompositionColumn> Columns(CompositionSettings s, System.Guid? tabId)
    {
        var tabs = s.Tabs;
        // One tab or none shows every column, returned as a new list so callers can change it
        // without touching the grid.
        if (tabs is null || tabs.Count <= 1) return new List<CompositionColumn>(s.Columns);
        var id = Resolve(s, tabId);
        // Of folds columns with an unknown or missing tab onto the first tab, so the first tab
        // also shows those columns.
        return s.Columns.FindAll(c => Of(s, c) == id);
    }

    /// <summary>A grade que a tela de uma aba mostra: as colunas dela, o resto é o mesmo.</summary>
    /// <remarks>
    /// What the screen of one tab is handed: the same composition with
    /// the columns of the tab, so every loop over its columns only sees
    /// the columns of that tab.
    /// </remarks>
    public static CompositionSettings View(CompositionSettings s, System.Guid? tabId)
    {
        var tabs = s.Tabs;
        // One tab or none returns the grid itself, not a copy.
        if (tabs is null || tabs.Count <= 1) return s;
        // Only the column list is new; Layers and Tabs are the same lists as the grid's, so
        // changes to them through the view reach the grid.
        return new CompositionSettings
        {
            Enabled = s.Enabled,
            Master = s.Master,
            WarnSeconds = s.WarnSeconds,
            ColumnEmpty = s.ColumnEmpty,
            Columns = Columns(s, tabId),
            Layers = s.Layers,
            Tabs = s.Tabs,
        };
    }

    /// <summary>O título de uma aba: o nome dela, ou o nome automático.</summary>
    public static string Title(CompositionSettings s, System.Guid tabId)
    {
        var i = Index(s, tabId);
        // A missing tab gets an empty title; without a list the single tab is titled by position,
        // for example "Aba 1".
        return i < 0 ? "" : CompositionText.TabTitle(s.Tabs is { Count: > 0 } t ? t[i].Name : null, i + 1);
    }

    /// <summary>O id da aba de uma posição da lista — ou Empty para a aba única.</summary>
    public static System.Guid IdAt(CompositionSettings s, int index) =>
        s.Tabs is { Count: > 0 } t ? t[index].Id : Single;

    /// <summary>A aba da próxima rolagem da roda do mouse — os limites circulam.</summary>
    /// <remarks>
    /// The wheel's next tab: spinning past the last tab shows the first
    /// one again, and past the first one the last.
    /// </remarks>
    public static System.Guid Step(CompositionSettings s, System.Guid? tabId, int step)
    {
        var count = Count(s);
        // A missing or unknown tab starts from the first one, so the wheel never stops on -1.
        var from = System.Math.Max(0, Index(s, Resolve(s, tabId)));
        // Sign moves one tab whatever the wheel delta is. The added count keeps the remainder
        // positive: with 3 tabs, going back from 0 gives ((0 - 1) % 3 + 3) % 3 = 2, the last tab.
        return IdAt(s, (((from + System.Math.Sign(step)) % count) + count) % count);
    }

    /// <summary>
    /// Abre uma aba com <paramref name="columns"/> colunas vazias. A
    /// primeira aba ganha as colunas que já existiam; as abas abertas
    /// depois começam vazias. Null no limite.
    /// </summary>
    /// <remarks>
    /// Opens a tab with <paramref name="columns"/> empty columns: the
    /// first tab keeps the columns that already existed, the tabs
    /// opened afterwards begin empty. Null at the ceiling.
    /// </remarks>
    public static CompositionTab? Add(CompositionSettings s, int columns = 8)
    {
        // Materialize runs before the ceiling check, so even a refused add leaves a grid without a
        // list with its single tab written out.
        var tabs = Materialize(s);
        // The ceiling of 20 matches the text of MaxTabs.
        if (tabs.Count >= 20) return null;
        var tab = new CompositionTab();
        tabs.Add(tab);
        // The count is clamped to 1..100, so asking for 0 columns still gives one, and asking for
        // 500 gives the per-tab ceiling of 100.
        for (var i = Math.Clamp(columns, 1, 100); i > 0; i--) s.Columns.Add(new CompositionColumn { TabId = tab.Id });
        return tab;
    }

    /// <summary>
    /// Copia uma aba: a cópia entra logo depois dela, e as colunas
    /// DELA são copiadas logo depois das últimas colunas dela (na ordem
    /// em que a aba as mostra), com o nome e uma cópia de cada célula
    /// que as camadas têm nelas. Null quando a aba não existe ou no
    /// limite de 20 abas.
    /// </summary>
    /// <remarks>
    /// Copies a tab: the copy lands right after it, and its own columns
    /// are copied right after its last column, in the order the tab
    /// shows them, each with its name and a copy of every cell the
    /// layers hold in it. Null when the tab does not exist or the
    /// ceiling was reached.
    /// </remarks>
    public static CompositionTab? Duplicate(CompositionSettings s, System.Guid tabId)
    {
        // Checked before Materialize, so a missing tab leaves a grid without a list unchanged.
        if (Index(s, tabId) < 0) return null;
        var tabs = Materialize(s);
        if (tabs.Count >= 20) return null;
        // Materialize gives the single tab a fresh id, so Single now names no tab and is mapped
        // onto the new first tab.
        var at = Index(s, tabId == Single ? tabs[0].Id : tabId);
        var source = tabs[at];
        var copy = new CompositionTab
        {
            Name = string.IsNullOrWhiteSpace(source.Name) ? "" : source.Name.Trim() + " (cópia)",
        };
        tabs.Insert(at + 1, copy);
        var sourceColumns = Columns(s, source.Id);
        // The copies go after the source tab's last column; with no columns they go at the end of
        // the grid list.
        var put = sourceColumns.Count == 0 ? s.Columns.Count : s.Columns.IndexOf(sourceColumns[^1]) + 1;
        foreach (var column in sourceColumns)
        {
            var copyColumn = new CompositionColumn { Name = column.Name, TabId = copy.Id };
            // put++ keeps the copies in the order the source tab shows its columns.
            s.Columns.Insert(put++, copyColumn);
            foreach (var layer in s.Layers)
            {
                var cell = CompositionRules.Cell(layer, column.Id);
                if (cell is null) continue;
                // The cell is cloned rather than shared, so editing the copy leaves the source
                // column's cell unchanged.
                var copyCell = RalvaNo.Core.Sync.SyncJson.Clone(cell);
                copyCell.ColumnId = copyColumn.Id;
                layer.Cells.Add(copyCell);
            }
        }
        return copy;
    }

    /// <summary>
    /// Fecha uma aba com as colunas e os clipes que ela mostra — as
    /// células dessas colunas saem junto. Null, ou a mensagem de por
    /// que não pôde. A última aba não fecha.
    /// </summary>
    /// <remarks>
    /// Closes a tab with the columns and the clips it shows; the cells
    /// of those columns leave with them. Null or the reason why not.
    /// The last tab does not close.
    /// </remarks>
    public static string? Remove(CompositionSettings s, System.Guid tabId)
    {
        if (Index(s, tabId) < 0) return CompositionText.NoTab;
        // Count is 1 without a list, so past this point s.Tabs holds at least two tabs.
        if (Count(s) <= 1) return CompositionText.MinTabs;
        var columns = Columns(s, tabId);
        var ids = new HashSet<System.Guid>(columns.Select(c => c.Id));
        // Only the columns this tab shows leave. Columns naming a removed tab were already shown
        // by the first tab, so removing the first tab takes them too.
        s.Columns.RemoveAll(c => ids.Contains(c.Id));
        // Cells are matched by column id, so no cell is left pointing at a removed column.
        foreach (var layer in s.Layers) layer.Cells.RemoveAll(c => ids.Contains(c.ColumnId));
        s.Tabs.RemoveAll(t => t.Id == tabId);
        return null;
    }

    /// <summary>
    /// Desloca uma aba para a posição <paramref name="index"/> (ela mesma
    /// conta, como a fileira). Na mesma posição não há nada a fazer.
    /// </summary>
    /// <remarks>
    /// Moves a tab to <paramref name="index"/> (the tab itself
    /// included, like the row). The same position is nothing to do.
    /// </remarks>
    public static bool Move(CompositionSettings s, System.Guid tabId, int index)
    {
        var tabs = s.Tabs;
        if (tabs is null || tabs.Count <= 1) return false;
        var from = Index(s, tabId);
        if (from < 0) return false;
        // Out-of-range positions clamp to the ends, so any index moves the tab to the first or
        // last place.
        var to = Math.Clamp(index, 0, tabs.Count - 1);
        if (to == from) return false;
        var tab = tabs[from];
        tabs.RemoveAt(from);
        tabs.Insert(to, tab);
        // The grid keeps each tab's columns together in tab order, so moving a tab also moves its
        // columns in the list.
        Order(s);
        return true;
    }

    /// <summary>Renomeia uma aba — sem nome, o nome automático.</summary>
    public static bool Rename(CompositionSettings s, System.Guid tabId, string? name)
    {
        var at = Index(s, tabId);
        if (at < 0) return false;
        var n = name?.Trim() ?? "";
        // A name equal to the automatic title is stored as empty, so the title keeps following the
        // tab's position if the tab moves.
        if (n == CompositionText.TabTitle(null, at + 1)) n = "";
        // A grade de uma aba só não carrega lista: limpar o nome da aba
        // única não faz nascer abas.
        if (s.Tabs is null && n.Length == 0) return false;
        var tab = Materialize(s)[at];
        if (tab.Name == n) return false;
        tab.Name = n;
        return true;
    }

    /// <summary>
    /// Leva uma coluna para outra aba (cabeçalho › "Mover para..."):
    /// entra no fim da lista dela, como a coluna nova. As camadas e os
    /// clipes não mudam de lugar. Null se moveu (ou já estava lá).
    /// </summary>
    /// <remarks>
    /// Moves a column to another tab (header menu "Move to..."): it
    /// lands at the end of that tab's list, like a new column. Layers
    /// and clips stay. Null when it moved or was already there.
    /// </remarks>
    public static string? MoveColumn(CompositionSettings s, System.Guid columnId, System.Guid tabId)
    {
        var column = s.Columns.Find(c => c.Id == columnId);
        if (column is null) return CompositionText.NoColumn;
        if (Index(s, tabId) < 0) return CompositionText.NoTab;
        var from = Of(s, column);
        if (from == tabId) return null;
        // A tab never gives up its last column; the check comes after the same-tab case, so
        // "moving" a tab's only column to its own tab is not refused.
        if (Columns(s, from).Count <= 1) return CompositionText.MinColumns;
        // This list is read before the column's TabId changes, so the moved column is not counted
        // in it.
        var into = Columns(s, tabId);
        if (into.Count >= 100) return CompositionText.MaxColumns;
        // The column is removed before the insert point is computed, so IndexOf sees the final
        // positions.
        s.Columns.Remove(column);
        column.TabId = tabId;
        var put = into.Count == 0 ? s.Columns.Count : s.Columns.IndexOf(into[^1]) + 1;
        s.Columns.Insert(put, column);
        Order(s);
        return null;
    }

    /// <summary>
    /// A posição em <c>Columns</c> onde uma coluna entra numa aba, na posição
    /// <paramref name="index"/> dela; depois da última coluna da aba quando o
    /// índice passa do fim; numa aba vazia, logo depois das colunas das abas
    /// que vêm antes dela.
    /// </summary>
    internal static int InsertPosition(CompositionSettings s, System.Guid tabId, int index)
    {
        var inTab = Columns(s, tabId);
        // An index past the end means after the tab's last column.
        index = Math.Clamp(index, 0, inTab.Count);
        if (index < inTab.Count) return s.Columns.IndexOf(inTab[index]);
        if (inTab.Count > 0) return s.Columns.IndexOf(inTab[^1]) + 1;
        // Aba vazia: o "fim" da aba é logo depois das colunas das abas
        // que vêm antes dela.
        var at = Index(s, tabId);
        var put = 0;
        for (var i = 0; i < s.Columns.Count; i++)
            if (Index(s, Of(s, s.Columns[i])) < at) put = i + 1;
        return put;
    }

    /// <summary>
    /// De que aba é uma coluna nova: a aba em que o autor estava; numa
    /// grade sem lista de abas, nenhuma.
    /// </summary>
    internal static System.Guid? NewColumnTab(CompositionSettings s, System.Guid tabId) =>
        s.Tabs is { Count: > 0 } ? tabId : null;

    /// <summary>
    /// Garante a lista de abas. Numa grade sem lista nasce a aba única, e
    /// todas as colunas passam a citar o id dela (as células acompanham
    /// pelo id da coluna).
    /// </summary>
    private static List<CompositionTab> Materialize(CompositionSettings s)
    {
        if (s.Tabs is { Count: > 0 } tabs) return tabs;
        var first = new CompositionTab();
        s.Tabs = new() { first };
        // Every existing column names the new tab, so cells keep working through column ids, and
        // the old columns stay in the first tab.
        foreach (var column in s.Columns) column.TabId = first.Id;
        return s.Tabs;
    }

    /// <summary>
    /// As colunas de uma aba ficam contíguas na lista, na ordem das abas,
    /// e mantêm a ordem entre si. True quando a ordem mudou.
    /// </summary>
    private static bool Order(CompositionSettings s)
    {
        var count = Count(s);
        var groups = new List<CompositionColumn>[count];
        for (var i = 0; i < count; i++) groups[i] = new List<CompositionColumn>();
        // Max guards against -1, so a column whose tab cannot be found is grouped with the first
        // tab.
        foreach (var column in s.Columns) groups[Math.Max(0, Index(s, Of(s, column)))].Add(column);
        var ordered = groups.SelectMany(g => g).ToList();
        // Each group keeps its columns in their old relative order, so an already ordered list is
        // left untouched and reports no change.
        if (ordered.SequenceEqual(s.Columns)) return false;
        s.Columns.Clear();
        s.Columns.AddRange(ordered);
        return true;
    }

    /// <summary>
    /// Conserta a grade: a lista de abas perde as nulas, as repetidas e as
    /// que passam de 20; nome nulo vira vazio; lista vazia some. Cada coluna
    /// passa a citar a aba em que vive (nenhuma, sem lista), as colunas
    /// ficam na ordem das abas e cada aba guarda no máximo 100 colunas.
    /// </summary>
    /// <remarks>
    /// Drops null, duplicate and surplus tabs, gives a null name an empty
    /// one and removes an empty list; every column then names the tab it
    /// lives in, the columns are grouped by tab, and the columns past the
    /// per-tab ceiling leave. True when anything changed.
    /// </remarks>
    internal static bool Normalize(CompositionSettings s)
    {
        var changed = false;
        if (s.Tabs is { } tabs)
        {
            var ids = new HashSet<System.Guid>();
            var kept = new List<CompositionTab>();
            foreach (var tab in tabs)
            {
                // The first occurrence of an id wins; later duplicates and everything past 20 tabs
                // are dropped.
                if (tab is null || kept.Count >= 20 || !ids.Add(tab.Id)) continue;
                if (tab.Name is null) { tab.Name = ""; changed = true; }
                kept.Add(tab);
            }
            if (kept.Count != tabs.Count) { s.Tabs = kept; changed = true; }
            // An empty list is removed, making the grid a single-tab grid again.
            if (s.Tabs.Count == 0) { s.Tabs = null; changed = true; }
        }
        foreach (var column in s.Columns)
        {
            // Runs after the tab list is cleaned, so Of only sees tabs that survive; without a
            // list every column names no tab.
            var tab = s.Tabs is not null ? Of(s, column) : (System.Guid?)null;
            if (column.TabId != tab) { column.TabId = tab; changed = true; }
        }
        // Grouping runs before trimming, so the 100 columns each tab keeps are the first 100 in
        // display order.
        changed |= Order(s);
        var counts = new Dictionary<System.Guid, int>();
        var kepts = new List<CompositionColumn>(s.Columns.Count);
        foreach (var column in s.Columns)
        {
            var tab = Of(s, column);
            counts.TryGetValue(tab, out var n);
            if (n >= 100) continue;
            counts[tab] = n + 1;
            kepts.Add(column);
        }
        if (kepts.Count != s.Columns.Count)
        {
            s.Columns.Clear();
            s.Columns.AddRange(kepts);
            changed = true;
        }
        return changed;
    }
}
