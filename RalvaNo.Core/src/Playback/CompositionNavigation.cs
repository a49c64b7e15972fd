using RalvaNo.Core.Models;
namespace RalvaNo.Core.Playback;

// Grid-selection and autopilot rules, ported from GridModel.ts and autopilot.ts:
// both surfaces drive the same stored grid, so the rules must never diverge.

/// One item of the bridge's GridPosition type: layer as a model index, column as an order index.
public readonly record struct GridPosition(int Layer, int Column);

/// One item of the bridge's CellRef type: identifiers, not indices, so a stored selection survives reordering and sparse columns.
public readonly record struct CellRef(Guid LayerId, Guid ColumnId);

public static class CompositionNavigation {
	/// Display row for a model layer index: the last layer is shown in the top row.
	public static int DisplayRow(int layerIndex, int layerCount) => layerCount - 1 - layerIndex;

	/// <summary>
	/// This is the inverse of DisplayRow; the same formula maps both ways because the flip is its
	/// own inverse.
	/// </summary>
	public static int LayerIndexOfRow(int row, int layerCount) => layerCount - 1 - row;

	/// Pure, so it is tested in isolation and the keyboard handler stays free of model rules.
	public static GridPosition Move(GridPosition selection, int dRow, int dCol, int layerCount, int columnCount) {
		if (layerCount <= 0 || columnCount <= 0) return selection;   // an empty grid keeps its selection for when clips return
		// A stale layer index is clamped first so that the row arithmetic stays within the grid.
		int layer = Math.Clamp(selection.Layer, 0, layerCount - 1);
		// The row is moved in display space, so a positive dRow moves down the screen toward lower
		// layer indices.
		int row = Math.Clamp(DisplayRow(layer, layerCount) + dRow, 0, layerCount - 1);
		return new GridPosition(LayerIndexOfRow(row, layerCount), Math.Clamp(selection.Column + dCol, 0, columnCount - 1));
	}

	/// Moves a selection given by identifiers. Without a valid selection, arrow keys start on the top-left cell; an empty grid gives null.
	public static CellRef? Move(CompositionSettings s, Guid? layerId, Guid? columnId, int dRow, int dCol) {
		int layers = s.Layers.Count, columns = s.Columns.Count;
		if (layers == 0 || columns == 0) return null;
		// An identifier that is no longer in the settings yields -1 and is treated the same as
		// having no selection.
		int row = layerId is { } l ? CompositionRules.LayerIndex(s, l) : -1;
		int col = columnId is { } c ? CompositionRules.ColumnIndex(s, c) : -1;
		// With no valid layer, the selection starts on the top display row and the vertical move
		// is dropped, so the first key press only places the selection.
		if (row < 0) { row = LayerIndexOfRow(0, layers); dRow = 0; }
		// With no valid column, the selection starts on column zero and the horizontal move is
		// likewise dropped.
		if (col < 0) { col = 0; dCol = 0; }
		var pos = Move(new GridPosition(row, col), dRow, dCol, layers, columns);
		return new CellRef(s.Layers[pos.Layer].Id, s.Columns[pos.Column].Id);
	}
}

/// What the autopilot does after the head settles onto a clip. The raw storage strings stay separate and only ParseAutopilot/ParseAutopilotWhen canonicalize them.
public readonly record struct AutopilotPlan(string Mode, string When, int After) {
	/// The plan used when the autopilot is off.
	public static readonly AutopilotPlan Off = new("Off", "End", 1);

	/// Parses the raw mode and when strings and clamps the count to at least one.
	public static AutopilotPlan Create(string? mode, string? when, int after) {
		string m = CompositionOptions.ParseAutopilot(mode);
		// Any mode that parses to Off returns the shared Off plan, so its when and after values
		// are ignored.
		return m == "Off" ? Off : new AutopilotPlan(m, CompositionOptions.ParseAutopilotWhen(when), Math.Max(1, after));
	}

	public bool IsOff => Mode == "Off";
}

/// What a layer gesture targets: a column of the layer, or no column to eject it.
public readonly record struct LayerTarget(Guid LayerId, Guid? ColumnId) {
	public bool IsEject => ColumnId is null;
}
