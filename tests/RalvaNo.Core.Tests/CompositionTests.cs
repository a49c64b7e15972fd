/*
 * Drives the composition grid helpers (edits, tabs, firing rules, navigation and key mapping) on
 * small grids built by CompositionEdits.Create, whose first argument is the layer count and whose
 * second is the column count. Each test builds its own settings object and changes it only through
 * the static helpers. It then checks cell contents, list order or the returned error text. The ids
 * X, Y and Z are the only shared state, and predicates such as id == X decide which items count as
 * usable.
 */
using RalvaNo.Core.Models;
using RalvaNo.Core.Playback;

namespace RalvaNo.Core.Tests;

public class CompositionTests
{
    private static readonly Guid X = Guid.NewGuid(), Y = Guid.NewGuid(), Z = Guid.NewGuid();

    /// <summary>
    /// Reads the item at integer layer and column positions, or null when the cell is empty.
    /// </summary>
    private static Guid? ItemAt(CompositionSettings s, int layer, int column) =>
        CompositionEdits.CellAt(s, new CellPlace(layer, column))?.ItemId;

    [Fact]
    public void PlaceItemsFillsEmptyColumnsAndGrowsTheTab()
    {
        var s = CompositionEdits.Create(1, 5);
        var layer = s.Layers[0].Id;
        CompositionEdits.SetCell(s, layer, s.Columns[3].Id, Z);
        CompositionEdits.SetCell(s, layer, s.Columns[4].Id, Z);

        // Placement starts at column 2, where X goes; columns 3 and 4 already hold Z and are
        // passed over. The grid then grows from 5 to 7 columns so that both Ys (duplicates are
        // kept) land in the new columns 5 and 6.
        var placed = CompositionEdits.PlaceItems(s, layer, s.Columns[2].Id, [X, Y, Y]);

        Assert.Equal(7, s.Columns.Count);
        Assert.Equal([s.Columns[2].Id, s.Columns[5].Id, s.Columns[6].Id], placed);
        Assert.Equal(X, ItemAt(s, 0, 2));
        Assert.Equal(Z, ItemAt(s, 0, 3));
        // One item is reported placed, and X goes into column 0, which was still empty.
        Assert.Equal(1, CompositionEdits.SeedFromItems(s, [X]));
        Assert.Equal(X, ItemAt(s, 0, 0));
    }

    [Fact]
    public void MoveCellMovesSwapsCopiesAndRespectsLocks()
    {
        var s = CompositionEdits.Create(2, 3);
        Guid l0 = s.Layers[0].Id, l1 = s.Layers[1].Id, c0 = s.Columns[0].Id, c1 = s.Columns[1].Id, c2 = s.Columns[2].Id;
        CompositionEdits.SetCell(s, l0, c0, X);
        CompositionEdits.SetCell(s, l1, c1, Y);

        // Moving onto an empty cell gives Moved and empties the source; moving onto an occupied
        // cell gives Swapped and exchanges the two items.
        Assert.Equal(CellMoveKind.Moved, CompositionEdits.MoveCell(s, l0, c0, l0, c2, false).Kind);
        Assert.Null(ItemAt(s, 0, 0));
        Assert.Equal(CellMoveKind.Swapped, CompositionEdits.MoveCell(s, l0, c2, l1, c1, false).Kind);
        Assert.Equal(Y, ItemAt(s, 0, 2));
        Assert.Equal(X, ItemAt(s, 1, 1));

        // Once layer 1 is locked a plain move out of it is refused, but the copy flag still works:
        // onto an empty cell it gives Copied, onto Y it gives Replaced, and the source keeps X.
        s.Layers[1].Locked = true;
        Assert.Equal(new CellMove(CellMoveKind.None, "Camada bloqueada."), CompositionEdits.MoveCell(s, l1, c1, l0, c0, false));
        Assert.Equal(CellMoveKind.Copied, CompositionEdits.MoveCell(s, l1, c1, l0, c0, true).Kind);
        Assert.Equal(CellMoveKind.Replaced, CompositionEdits.MoveCell(s, l1, c1, l0, c2, true).Kind);
        Assert.Equal(X, ItemAt(s, 0, 2));
        Assert.Equal(X, ItemAt(s, 1, 1));
        Assert.Equal("Célula vazia.", CompositionEdits.MoveCell(s, l0, c1, l0, c2, false).Error);
    }

    [Fact]
    public void MoveCellsWalksDisplacedCellsBackAndRefusesLeavingTheGrid()
    {
        var s = CompositionEdits.Create(1, 5);
        var layer = s.Layers[0].Id;
        CompositionEdits.SetCell(s, layer, s.Columns[2].Id, X);
        CompositionEdits.SetCell(s, layer, s.Columns[3].Id, Y);
        CompositionEdits.SetCell(s, layer, s.Columns[4].Id, Z);

        // 0, 1 shifts the selection by one column; column 4 would become column 5 of a five-column
        // grid, so nothing moves.
        Assert.Equal("A seleção não cabe ali: parte dela sairia da grade.",
            CompositionEdits.MoveCells(s, [new(0, 3), new(0, 4)], 0, 1, copy: false).Error);
        // X and Y shift from columns 2–3 to 3–4, and Z, displaced from column 4, goes into the
        // freed column 2.
        var move = CompositionEdits.MoveCells(s, [new(0, 2), new(0, 3)], 0, 1, copy: false);

        Assert.True(move.Done);
        Assert.Equal(new Guid?[] { Z, null, X, Y }, new[] { 2, 1, 3, 4 }.Select(c => ItemAt(s, 0, c)));
    }

    [Fact]
    public void ColumnsStayInsideTheirTab()
    {
        var s = CompositionEdits.Create(1, 1);
        var a = s.Columns[0];
        // Adding a tab creates the tab list: a stays in the first tab and the new column x goes to
        // t2.
        var t2 = CompositionTabs.Add(s, 1)!;
        var x = s.Columns[1];
        var t1 = s.Tabs![0].Id;
        // New t1 columns go after a and before x, so each tab's columns stay contiguous in
        // s.Columns.
        var b = CompositionEdits.AddColumn(s, t1)!;
        var c = CompositionEdits.AddColumn(s, t1)!;
        Assert.Equal([a, b, c, x], s.Columns);

        // x is t2's only column, so moving it out is refused.
        Assert.Equal(CompositionText.MinColumns, CompositionTabs.MoveColumn(s, x.Id, t1));
        Assert.Null(CompositionTabs.MoveColumn(s, b.Id, t2.Id));
        Assert.Equal([a, c, x, b], s.Columns);
        // The index counts within b's tab, so index 0 puts b ahead of x rather than at the front
        // of the list.
        Assert.True(CompositionEdits.MoveColumn(s, b.Id, 0));
        Assert.Equal([a, c, b, x], s.Columns);
        // a can go because t1 still has c; c, its last column, cannot.
        Assert.Null(CompositionEdits.RemoveColumn(s, a.Id));
        Assert.Equal(CompositionText.MinColumns, CompositionEdits.RemoveColumn(s, c.Id));
    }

    [Fact]
    public void RemovingAColumnOrATabTakesItsCells()
    {
        var s = CompositionEdits.Create(2, 2);
        var col = s.Columns[1].Id;
        CompositionEdits.SetCell(s, s.Layers[0].Id, col, X);
        Assert.Null(CompositionEdits.RemoveColumn(s, col));
        Assert.Empty(s.Layers[0].Cells);

        // After the removal one column is left, so s.Columns[1] is the first of t2's two columns.
        var t2 = CompositionTabs.Add(s, 2)!;
        CompositionEdits.SetCell(s, s.Layers[1].Id, s.Columns[1].Id, Y);
        // Duplicating copies t2's columns and Y's cell, which gives layer 1 two cells.
        var copy = CompositionTabs.Duplicate(s, t2.Id)!;
        Assert.Equal(2, CompositionTabs.Columns(s, copy.Id).Count);
        Assert.Equal(2, s.Layers[1].Cells.Count);

        // Removing a tab takes its cells; removing the last tab is refused and its column stays.
        Assert.Null(CompositionTabs.Remove(s, t2.Id));
        Assert.Null(CompositionTabs.Remove(s, copy.Id));
        Assert.Empty(s.Layers[1].Cells);
        Assert.Equal(CompositionText.MinTabs, CompositionTabs.Remove(s, s.Tabs![0].Id));
        Assert.Single(s.Columns);
    }

    [Fact]
    public void ResolveColumnSkipsLockedIgnoredAndUnusableLayers()
    {
        var s = CompositionEdits.Create(5, 1);
        var col = s.Columns[0].Id;
        // Layer 3's X is overwritten by Y, which the predicate rejects; layer 1 is locked, layer 2
        // ignores column triggers and layer 4 stays empty, so under Keep only layer 0 is targeted.
        foreach (var l in s.Layers.Take(4)) CompositionEdits.SetCell(s, l.Id, col, X);
        CompositionEdits.SetCell(s, s.Layers[3].Id, col, Y);
        s.Layers[1].Locked = true;
        s.Layers[2].IgnoreColumnTrigger = true;
        s.ColumnEmpty = "Keep";

        var keep = CompositionRules.ResolveColumn(s, col, id => id == X);
        Assert.Equal([new LayerTarget(s.Layers[0].Id, col)], keep);

        // Under Clear the empty layer 4 also gets an eject target, placed last.
        s.ColumnEmpty = "Clear";
        var clear = CompositionRules.ResolveColumn(s, col, id => id == X);
        Assert.True(clear[^1].IsEject);
        Assert.Equal(s.Layers[4].Id, clear[^1].LayerId);
        Assert.Empty(CompositionRules.ResolveColumn(s, Guid.NewGuid(), _ => true));
    }

    [Theory]
    [InlineData("locked", CellFire.Locked)]
    [InlineData("lockedauto", CellFire.Start)]
    [InlineData("emptysingle", CellFire.Eject)]
    [InlineData("emptyauto", CellFire.Empty)]
    [InlineData("missing", CellFire.Missing)]
    [InlineData("toggle", CellFire.Eject)]
    [InlineData("togglemulti", CellFire.Restart)]
    public void DecideFire(string scenario, CellFire expected)
    {
        // The name sets the inputs: the "locked" prefix locks the layer, "empty" gives no cell,
        // "missing" uses the rejected Y, "toggle" sets the Toggle trigger, "togglemulti" clears
        // single and an "auto" suffix sets auto.
        var col = Guid.NewGuid();
        var layer = new CompositionLayer { Locked = scenario.StartsWith("locked") };
        var cell = scenario.StartsWith("empty") ? null : new CompositionCell
        {
            ColumnId = col, ItemId = scenario == "missing" ? Y : X,
            Trigger = scenario.StartsWith("toggle") ? "Toggle" : null,
        };
        // In the locked cases another column is playing; in the rest this column is already
        // playing, and there a single toggle gives Eject and a multi toggle gives Restart.
        Guid? playing = scenario is "other" or "locked" or "lockedauto" ? Guid.NewGuid() : col;
        Assert.Equal(expected, CompositionRules.DecideFire(layer, cell, playing, true,
            single: scenario != "togglemulti", auto: scenario.EndsWith("auto"), id => id == X));
    }

    [Fact]
    public void ColumnStepsSkipEmptyColumnsAndWrap()
    {
        var s = CompositionEdits.Create(1, 5);
        CompositionEdits.SetCell(s, s.Layers[0].Id, s.Columns[1].Id, X);
        CompositionEdits.SetCell(s, s.Layers[0].Id, s.Columns[3].Id, X);
        // Only columns 1 and 3 hold items: next from 3 wraps to 1, previous with no current column
        // gives 3, an unknown id gives 1, and an empty grid gives null.
        Assert.Equal(s.Columns[3].Id, CompositionRules.NextColumn(s, s.Columns[1].Id));
        Assert.Equal(s.Columns[1].Id, CompositionRules.NextColumn(s, s.Columns[3].Id));
        Assert.Equal(s.Columns[3].Id, CompositionRules.PrevColumn(s, null));
        Assert.Equal(s.Columns[1].Id, CompositionRules.NextColumn(s, Guid.NewGuid()));
        Assert.Null(CompositionRules.NextColumn(CompositionEdits.Create(1, 2), null));

        var layer = s.Layers[0];
        layer.Autopilot = "First";
        // First goes back to column 1; Random with a fixed seed is repeatable; Off gives no
        // target.
        Assert.Equal(s.Columns[1].Id, CompositionRules.AutopilotTarget(s, layer, s.Columns[3].Id, layer.Autopilot, new Random(1), _ => true));
        Assert.Equal(s.Columns[1].Id, CompositionRules.AutopilotTarget(s, layer, s.Columns[3].Id, "Random", new Random(1), _ => true));
        Assert.Null(CompositionRules.AutopilotTarget(s, layer, null, "Off", new Random(1), _ => true));
    }

    [Fact]
    public void NormalizeRepairsABrokenGrid()
    {
        var s = CompositionEdits.Create(1, 2);
        // The grid is broken on purpose: a NaN master, a column listed twice, out-of-range opacity
        // and transition, 21 layers, and four cells that include a duplicate, an item outside the
        // known set and an unknown column.
        s.Master = double.NaN;
        s.Columns.Add(s.Columns[0]);
        var layer = s.Layers[0];
        layer.Opacity = 3;
        layer.TransitionMs = -5;
        layer.Cells.Add(new CompositionCell { ColumnId = s.Columns[0].Id, ItemId = X });
        layer.Cells.Add(new CompositionCell { ColumnId = s.Columns[0].Id, ItemId = X });
        layer.Cells.Add(new CompositionCell { ColumnId = s.Columns[1].Id, ItemId = Y });
        layer.Cells.Add(new CompositionCell { ColumnId = Guid.NewGuid(), ItemId = X });
        for (int i = 0; i < 20; i++) s.Layers.Add(new CompositionLayer());

        Assert.True(CompositionRules.Normalize(s, new HashSet<Guid> { X }));

        Assert.Equal(1, s.Master);
        Assert.Equal(2, s.Columns.Count);
        // Layers are trimmed to 16 and only one cell survives; a second pass finds nothing to
        // repair and returns false.
        Assert.Equal(16, s.Layers.Count);
        Assert.Equal((1.0, 0), (layer.Opacity, layer.TransitionMs));
        Assert.Single(layer.Cells);
        Assert.False(CompositionRules.Normalize(s, new HashSet<Guid> { X }));
    }

    [Fact]
    public void SoloBypassAndCellAudio()
    {
        var solo = new CompositionLayer { Solo = true, Opacity = 0.5 };
        var other = new CompositionLayer();
        // With solo active, the solo layer's video gain is its 0.5 opacity and a non-solo layer's
        // audio gain is 0; bypass hides even the solo layer.
        Assert.Equal(0.5, CompositionRules.VideoGain(solo, true));
        Assert.Equal(0, CompositionRules.AudioGain(other, true));
        solo.Bypass = true;
        Assert.False(CompositionRules.Visible(solo, true));

        var cell = new CompositionCell();
        // A value this near 1 is stored as null, 3 is clamped to MaxCellVolume and mute gives 0
        // gain.
        CompositionRules.SetCellAudio(cell, 0.9996, false);
        Assert.Null(cell.Volume);
        CompositionRules.SetCellAudio(cell, 3, false);
        Assert.Equal(CompositionRules.MaxCellVolume, CompositionRules.CellAudioGain(cell));
        CompositionRules.SetCellAudio(cell, 0.5, true);
        Assert.Equal(0, CompositionRules.CellAudioGain(cell));
    }

    [Fact]
    public void TabsStepAroundAndViewShowsOnlyTheirColumns()
    {
        var s = CompositionEdits.Create(1, 3);
        // A grid without a tab list reports the Single sentinel as its tab.
        Assert.Equal(CompositionTabs.Single, CompositionTabs.Step(s, null, 1));
        // naming the single tab of a grid without a tab list gives it the list
        Assert.True(CompositionTabs.Rename(s, CompositionTabs.Single, "Palco"));
        Assert.Equal("Palco", Assert.Single(s.Tabs!).Name);
        var t2 = CompositionTabs.Add(s, 2)!;
        var t3 = CompositionTabs.Add(s, 1)!;
        var t1 = s.Tabs![0].Id;
        Assert.All(s.Columns.Take(3), c => Assert.Equal(t1, c.TabId));
        // Stepping back from the first of three tabs lands on the last, forward from the last
        // wraps to the first, and an unknown id gives the first.
        Assert.Equal(t3.Id, CompositionTabs.Step(s, t1, -5));
        Assert.Equal(t1, CompositionTabs.Step(s, t3.Id, 1));
        Assert.Equal(t1, CompositionTabs.Step(s, Guid.NewGuid(), 0));
        Assert.Equal(2, CompositionTabs.View(s, t2.Id).Columns.Count);
        // A view keeps only its tab's columns but shares the same Layers list instance.
        Assert.Same(s.Layers, CompositionTabs.View(s, t2.Id).Layers);
        Assert.True(CompositionTabs.Move(s, t3.Id, -1));
        Assert.Equal(t3.Id, s.Tabs[0].Id);
        // With t3 moved first, its column leads s.Columns, so column order follows tab order.
        Assert.Equal(CompositionTabs.Columns(s, t3.Id)[0], s.Columns[0]);
    }

    [Fact]
    public void NavigationMovesInDisplaySpace()
    {
        Assert.Equal(new GridPosition(1, 3), CompositionNavigation.Move(new GridPosition(2, 2), 1, 5, 3, 4));
        // The results stay inside the 3 by 4 range; the second case starts at row 7 and ends at
        // row 2.
        Assert.Equal(new GridPosition(2, 0), CompositionNavigation.Move(new GridPosition(7, 0), -1, -1, 3, 4));

        var s = CompositionEdits.Create(3, 2);
        // With no current cell the move lands on the last layer; from there a positive step
        // reaches layer 1, so display rows run opposite to layer order.
        Assert.Equal(new CellRef(s.Layers[2].Id, s.Columns[0].Id), CompositionNavigation.Move(s, null, null, 1, 1));
        Assert.Equal(new CellRef(s.Layers[1].Id, s.Columns[1].Id), CompositionNavigation.Move(s, s.Layers[2].Id, s.Columns[0].Id, 1, 1));
        Assert.Null(CompositionNavigation.Move(new CompositionSettings(), null, null, 1, 1));
    }

    [Theory]
    [InlineData("CompositionColumn3", CompositionKeyAction.FireColumnNumber, 3, true)]
    [InlineData("Take", CompositionKeyAction.FireCell, 0, true)]
    [InlineData("Pause", CompositionKeyAction.Refused, 0, false)]
    [InlineData("CompositionColumn10", CompositionKeyAction.None, 0, false)]
    public void KeysMapCommands(string command, CompositionKeyAction action, int column, bool changesAir)
    {
        // Handled is false only for None, only Refused carries refusal text, and
        // CompositionColumn10 maps to None.
        var key = CompositionKeys.Map(command);
        Assert.Equal((action, column), (key.Action, key.Column));
        Assert.Equal(action != CompositionKeyAction.None, key.Handled);
        Assert.Equal(action == CompositionKeyAction.Refused, key.Refusal is not null);
        Assert.Equal(changesAir, CompositionKeys.ChangesAir(action));
    }
}
