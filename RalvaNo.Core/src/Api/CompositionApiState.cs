/*
 * Turns a CompositionApiSnapshot into what external protocols read. Xml builds an ApiNode tree of
 * the composition with its tabs, columns and layers, and nests each layer's clip cells inside it.
 * Tally builds a per-input tally string, and Activators and LayerActivators build lists of named
 * values set to 1 or 0. These outputs and the input lookups share two rules. A layer is on air
 * when it is visible, its opacity is above zero and master is above zero. A layer is selected only
 * when SelectedLayer is positive and equals the layer's Number. All methods are static and only
 * read the snapshot.
 */
using System;
using System.Collections.Generic;
using RalvaNo.Core.Models;

namespace RalvaNo.Core.Api;

public static class CompositionApiState {
    /// <summary>
    /// Layer state strings; in this class only Activators compares layer.State, and only against
    /// Running.
    /// </summary>
    public const string Running = "Running";
    public const string Paused = "Paused";
    public const string Completed = "Completed";
    public const string Empty = "Empty";

    /// <summary>
    /// A null snapshot gives null. Otherwise integers are written in invariant culture and booleans
    /// as "True"/"False". Children come in a fixed order: tabs, then columns, then layers.
    /// </summary>
    public static ApiNode? Xml(CompositionApiSnapshot? s) {
        if (s == null) {
            return null;
        }

        ApiNode node = new ApiNode("composition")
            .Attr("enabled", Bool(s.Enabled))
            .Attr("master", Int(s.Master))
            .Attr("column", Int(s.Column))
            .Attr("selectedLayer", Int(s.SelectedLayer))
            .Attr("selectedColumn", Int(s.SelectedColumn));
        // A null Tabs list leaves out both the tab attribute and the tab children. An empty list
        // still writes the tab attribute.
        if (s.Tabs != null) {
            node.Attr("tab", Int(s.Tab));
            foreach (CompositionApiTab tab in s.Tabs) {
                node.Add(new ApiNode("tab")
                    .Attr("number", Int(tab.Number))
                    .Attr("key", tab.Key)
                    .Attr("name", tab.Name)
                    .Attr("onAir", Bool(tab.OnAir)));
            }
        }

        foreach (CompositionApiColumn column in s.Columns) {
            node.Add(new ApiNode("column")
                .Attr("number", Int(column.Number))
                .Attr("key", column.Key)
                .Attr("name", column.Name));
        }

        foreach (CompositionApiLayer layer in s.Layers) {
            ApiNode child = new ApiNode("layer")
                .Attr("number", Int(layer.Number))
                .Attr("key", layer.Key)
                .Attr("name", layer.Name)
                .Attr("opacity", Int(layer.Opacity))
                .Attr("volume", Int(layer.Volume))
                .Attr("blend", layer.Blend)
                .Attr("bypass", Bool(layer.Bypass))
                .Attr("solo", Bool(layer.Solo))
                .Attr("locked", Bool(layer.Locked))
                .Attr("ignoreColumnTrigger", Bool(layer.IgnoreColumnTrigger))
                .Attr("transition", layer.Transition)
                .Attr("transitionMs", Int(layer.TransitionMs))
                .Attr("autopilot", layer.Autopilot)
                .Attr("clip", Int(layer.Clip))
                .Attr("input", Int(layer.Input))
                .Attr("state", layer.State)
                .Attr("position", Int(layer.PositionMs))
                .Attr("duration", Int(layer.DurationMs))
                .Attr("remaining", Int(layer.RemainingMs))
                .Attr("warning", Bool(layer.Warning));
            foreach (CompositionApiCell cell in layer.Cells) {
                ApiNode cellNode = new ApiNode("clip")
                    .Attr("column", Int(cell.Column))
                    .Attr("input", Int(cell.Input))
                    .Attr("key", cell.Key)
                    .Attr("name", cell.Name)
                    .Attr("playMode", cell.PlayMode)
                    .Attr("trigger", cell.Trigger);
                // The color attribute is written only when the cell has a non-empty colour, so
                // consumers must treat it as optional.
                if (!string.IsNullOrEmpty(cell.Color)) {
                    cellNode.Attr("color", cell.Color);
                }
                child.Add(cellNode.Attr("connected", Bool(cell.Connected)));
            }
            node.Add(child);
        }

        return node;
    }

    /// <summary>
    /// Returns 1 when any on-air layer has this input as its current or outgoing input, and 2 when
    /// the selected layer's cell in SelectedColumn holds it. Otherwise, and for any non-positive
    /// input, it returns 0. Program wins over preview even if preview was found on an earlier
    /// layer, because the loop keeps going. Example: a selected layer at opacity 0 whose
    /// selected-column cell holds input 3 gives 2, unless a later on-air layer plays input 3.
    /// </summary>
    public static int TallyDigit(CompositionApiSnapshot s, int input) {
        if (input <= 0) {
            return 0;
        }
        bool preview = false;
        foreach (CompositionApiLayer layer in s.Layers) {
            if (OnAir(s, layer) && (layer.Input == input || layer.OutgoingInput == input)) {
                return 1;
            }
            // Once preview is found, the cells are not scanned again; the loop only keeps looking
            // for an on-air match.
            if (!preview && IsSelectedLayer(s, layer)) {
                foreach (CompositionApiCell cell in layer.Cells) {
                    if (cell.Column == s.SelectedColumn && cell.Input == input) {
                        preview = true;
                    }
                }
            }
        }
        return preview ? 2 : 0;
    }

    /// <summary>
    /// Scans from the last layer to the first, so the on-air layer with the highest list index
    /// wins. Returns 0 when no layer is on air with a positive input.
    /// </summary>
    public static int ActiveInput(CompositionApiSnapshot s) {
        for (int i = s.Layers.Count - 1; i >= 0; i--) {
            CompositionApiLayer layer = s.Layers[i];
            if (layer.Input > 0 && OnAir(s, layer)) {
                return layer.Input;
            }
        }
        return 0;
    }

    /// <summary>
    /// Returns the Input of the first cell in the selected layer whose Column equals
    /// SelectedColumn. Returns 0 when no layer is selected or no cell matches.
    /// </summary>
    public static int PreviewInput(CompositionApiSnapshot s) {
        foreach (CompositionApiLayer layer in s.Layers) {
            if (!IsSelectedLayer(s, layer)) {
                continue;
            }
            foreach (CompositionApiCell cell in layer.Cells) {
                if (cell.Column == s.SelectedColumn) {
                    return cell.Input;
                }
            }
        }
        return 0;
    }

    /// <summary>
    /// Returns the last layer in list order whose Input matches. Returns null for a non-positive
    /// input or when nothing matches.
    /// </summary>
    public static CompositionApiLayer? LayerOf(CompositionApiSnapshot s, int input) {
        if (input <= 0) {
            return null;
        }
        for (int i = s.Layers.Count - 1; i >= 0; i--) {
            if (s.Layers[i].Input == input) {
                return s.Layers[i];
            }
        }
        return null;
    }

    /// <summary>
    /// One character per input from 1 to inputCount. Example: three inputs with only input 2 on air
    /// gives "010". A negative count gives an empty string.
    /// </summary>
    public static string Tally(CompositionApiSnapshot s, int inputCount) {
        char[] chars = new char[Math.Max(inputCount, 0)];
        for (int i = 0; i < chars.Length; i++) {
            chars[i] = (char)('0' + TallyDigit(s, i + 1));
        }
        return new string(chars);
    }

    /// <summary>
    /// Adds three entries per input. "Input n" is 1 only when the tally is 1 (on air).
    /// "InputPreview n" is 1 when the selected layer's cell in SelectedColumn holds the input, so
    /// it can be 1 together with Input. "InputPlaying n" is 1 when any layer with that input has
    /// State Running, whether or not it is on air. The layer, column and tab entries follow after
    /// all inputs.
    /// </summary>
    public static List<(string address, int value)> Activators(CompositionApiSnapshot s, int inputCount) {
        List<(string, int)> result = new List<(string, int)>();
        for (int i = 1; i <= inputCount; i++) {
            bool playing = false;
            bool preview = false;
            foreach (CompositionApiLayer layer in s.Layers) {
                if (layer.Input == i && layer.State == Running) {
                    playing = true;
                }
                if (!IsSelectedLayer(s, layer)) {
                    continue;
                }
                foreach (CompositionApiCell cell in layer.Cells) {
                    if (cell.Column == s.SelectedColumn && cell.Input == i) {
                        preview = true;
                    }
                }
            }
            string n = Int(i);
            result.Add(("Input " + n, TallyDigit(s, i) == 1 ? 1 : 0));
            result.Add(("InputPreview " + n, preview ? 1 : 0));
            result.Add(("InputPlaying " + n, playing ? 1 : 0));
        }
        result.AddRange(LayerActivators(s));
        return result;
    }

    /// <summary>
    /// Entries are added in a fixed order. First comes one LayerClip entry per cell (layer number,
    /// then column number), set from Connected. Next comes one Column entry per column, set to 1
    /// when it matches s.Column. Then each layer gets bypass, solo and LayerEnding, which is taken
    /// from Warning. Tab entries are added only when Tabs is non-null.
    /// </summary>
    public static List<(string address, int value)> LayerActivators(CompositionApiSnapshot s) {
        List<(string, int)> result = new List<(string, int)>();
        foreach (CompositionApiLayer layer in s.Layers) {
            foreach (CompositionApiCell cell in layer.Cells) {
                result.Add(("LayerClip " + Int(layer.Number) + " " + Int(cell.Column), cell.Connected ? 1 : 0));
            }
        }
        foreach (CompositionApiColumn column in s.Columns) {
            result.Add(("Column " + Int(column.Number), column.Number == s.Column ? 1 : 0));
        }
        foreach (CompositionApiLayer layer in s.Layers) {
            string n = Int(layer.Number);
            result.Add(("LayerBypass " + n, layer.Bypass ? 1 : 0));
            result.Add(("LayerSolo " + n, layer.Solo ? 1 : 0));
            result.Add(("LayerEnding " + n, layer.Warning ? 1 : 0));
        }
        if (s.Tabs != null) {
            foreach (CompositionApiTab tab in s.Tabs) {
                result.Add(("Tab " + Int(tab.Number), tab.Number == s.Tab ? 1 : 0));
                result.Add(("TabOnAir " + Int(tab.Number), tab.OnAir ? 1 : 0));
            }
        }
        return result;
    }

    /// <summary>
    /// The "D" format gives 32 hex digits in hyphen-separated groups.
    /// </summary>
    public static string Key(Guid id) => id.ToString("D");

    /// <summary>
    /// Zero, negatives and NaN all give 0, because !(value &gt; 0) is also true for NaN. Values
    /// above 1 cap at 100, and midpoints round to even: 0.125 gives 12.5, which becomes 12, while
    /// 0.375 gives 38.
    /// </summary>
    public static int Percent(double value) => !(value > 0)
        ? 0
        : (int)Math.Round(Math.Min(value, 1) * 100, MidpointRounding.ToEven);

    /// <summary>
    /// NaN and non-positive values give 0. Larger values are floored (1234.9 gives 1234) and capped
    /// at 9e15 so the cast to long cannot overflow.
    /// </summary>
    public static long Ms(double value) => !(value > 0)
        ? 0
        : (long)Math.Floor(Math.Min(value, 9e15));

    private static bool OnAir(CompositionApiSnapshot s, CompositionApiLayer l) => l.Visible && l.Opacity > 0 && s.Master > 0;

    private static bool IsSelectedLayer(CompositionApiSnapshot s, CompositionApiLayer l) => s.SelectedLayer > 0 && l.Number == s.SelectedLayer;

    /// <summary>
    /// Invariant culture keeps numbers in protocol text free of locale-specific formatting.
    /// </summary>
    private static string Int(long v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture);
    private static string Bool(bool v) => v ? "True" : "False";
}
