namespace RalvaNo.Media.Compose;

/// <summary>What a <see cref="LayerGroup"/> is: layers to draw, or a darkening of what is below.</summary>
public enum LayerGroupKind : byte { Layers, Dim }

/// <summary>How a group is drawn (<see cref="LayerGroup.Route"/>): not at all, one side straight
/// onto the canvas, or both sides through intermediates.</summary>
public enum GroupPath { None, DirectA, DirectB, Offscreen }
