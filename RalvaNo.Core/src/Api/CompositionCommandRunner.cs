/*
 * Checks one CompositionCommand against the current model and forwards it to ICompositionControl.
 * It returns an error text, or whatever the control method returns. Commands are refused while the
 * control is disabled or has no model. Column and layer names are resolved in the current tab's
 * view. Commands that need no layer are handled in the first switch. Every other kind must first
 * name an existing layer before the second switch runs. Values can be absolute or relative to the
 * current value, and levels go through ApiParse.Clamp01. A locked layer refuses trigger, clip
 * stepping and eject, but still accepts selection and setting changes.
 */
using System;
using RalvaNo.Core.Models;
using RalvaNo.Core.Playback;
using RalvaNo.Core.Sync;

namespace RalvaNo.Core.Api;

/// <summary>
/// Runs one external command. Parsing and diagnostics are shared by HTTP, OSC and
/// MIDI so a write command cannot accidentally grow a second vocabulary or different validation.
/// </summary>
public static class CompositionCommandRunner {
    /// <summary>
    /// commit is passed only to the opacity, volume, master and audio-master setters.
    /// </summary>
    public static string? Run(ICompositionControl c, CompositionCommand cmd, SyncEventCause cause,
                              bool commit = true) {
        if (!c.Enabled || c.Model is not { } model) {
            return CompositionApiText.ModeOff;
        }
        // Layer and column lookups use this tab view, while tab lookup uses the whole model.
        CompositionSettings view = CompositionTabs.View(model, c.TabId);
        switch (cmd.Kind) {
            case CompositionCommandKind.SelectTab:
                // A tab argument that trims to empty gives MissingArg. An unknown tab gives
                // TabMissing with the trimmed text.
                if (cmd.Tab == null || ApiParse.Trim(cmd.Tab).Length == 0) return CompositionApiText.MissingArg("Tab");
                Guid? tab = CompositionAddress.Tab(model, cmd.Tab);
                return tab == null ? CompositionApiText.TabMissing(ApiParse.Trim(cmd.Tab)) : c.SelectTab(tab.Value);
            case CompositionCommandKind.NextTab:
                return c.SelectTab(CompositionTabs.Step(model, c.TabId, 1));
            case CompositionCommandKind.PreviousTab:
                return c.SelectTab(CompositionTabs.Step(model, c.TabId, -1));
            case CompositionCommandKind.NextColumn:
                return c.NextColumn(cause);
            case CompositionCommandKind.PreviousColumn:
                return c.PreviousColumn(cause);
            case CompositionCommandKind.EjectAll:
                return c.EjectAll(cause);
            case CompositionCommandKind.SetMaster:
                if (!Level(cmd, c.Master, out double m, out string? e)) return e;
                return c.SetMaster(m, commit);
            case CompositionCommandKind.SetAudioMaster:
                if (!Level(cmd, c.AudioMaster, out double a, out e)) return e;
                return c.SetAudioMaster(a, commit);
            // Both kinds share column resolution. SelectColumn calls Select with a null layer id.
            case CompositionCommandKind.TriggerColumn:
            case CompositionCommandKind.SelectColumn: {
                Guid? column = ColumnOf(view, cmd, out string? columnError);
                if (column == null) return columnError;
                return cmd.Kind == CompositionCommandKind.TriggerColumn
                    ? c.TriggerColumn(column.Value, cause)
                    : c.Select(null, column.Value);
            }
        }

        // Reached only by the kinds not returned above. A blank or unknown layer stops here with
        // its error.
        int index = LayerIndexOf(view, cmd, out string? layerError);
        if (index < 0) return layerError;
        CompositionLayer l = view.Layers[index];
        Guid id = l.Id;
        switch (cmd.Kind) {
            case CompositionCommandKind.TriggerClip:
            case CompositionCommandKind.SelectClip: {
                Guid? column = ColumnOf(view, cmd, out string? columnError);
                if (column == null) return columnError;
                // SelectClip returns before the lock check, so clips on locked layers can still be
                // selected.
                if (cmd.Kind == CompositionCommandKind.SelectClip) return c.Select(id, column.Value);
                if (l.Locked) return CompositionApiText.LayerLocked;
                return c.TriggerCell(id, column.Value, cause);
            }
            case CompositionCommandKind.SelectLayer:
                return c.Select(id, null);
            case CompositionCommandKind.LayerNextClip:
                return l.Locked ? CompositionApiText.LayerLocked : c.LayerNextClip(id, cause);
            case CompositionCommandKind.LayerPreviousClip:
                return l.Locked ? CompositionApiText.LayerLocked : c.LayerPreviousClip(id, cause);
            case CompositionCommandKind.EjectLayer:
                return l.Locked ? CompositionApiText.LayerLocked : c.EjectLayer(id, cause);
            case CompositionCommandKind.SetOpacity:
                // Relative opacity and volume start from the control's live layer values. The
                // transition below starts from the model's TransitionMs.
                if (!Level(cmd, c.Layer(id).Opacity, out double opacity, out string? e)) return e;
                return c.SetOpacity(id, opacity, commit);
            case CompositionCommandKind.SetVolume:
                if (!Level(cmd, c.Layer(id).Volume, out double volume, out e)) return e;
                return c.SetVolume(id, volume, commit);
            case CompositionCommandKind.SetBypass:
                // When On is null the current state is toggled: bypass true becomes false.
                return c.SetBypass(id, cmd.On ?? !c.Layer(id).Bypass);
            case CompositionCommandKind.SetSolo:
                return c.SetSolo(id, cmd.On ?? !c.Layer(id).Solo);
            case CompositionCommandKind.SetTransition: {
                // The transition time skips Level but is clamped to 0..10000 and rounded half up.
                // Examples: 1234.5 gives 1235, -20 gives 0, and 12000 gives 10000. With '+', a
                // value of 250 on 1000 gives 1250.
                if (!Apply(cmd, l.TransitionMs, out double value, out e)) return e;
                string? type = null;
                // Text is optional here; when it is absent, SetTransition receives a null type.
                // Text that does not match a transition option gives BadValue with the raw text.
                if (cmd.Text != null) {
                    type = ApiParse.Option(cmd.Text, CompositionOptions.Transitions);
                    if (type == null) return CompositionApiText.BadValue("Type", cmd.Text);
                }
                return c.SetTransition(id, (int)Math.Floor(Math.Clamp(value, 0, 10000) + 0.5), type);
            }
            case CompositionCommandKind.SetBlend: {
                // Blend needs Text. It is matched against CompositionOptions.Blends, and no match
                // gives BadValue with the raw text.
                if (cmd.Text == null) return CompositionApiText.MissingArg("Value");
                string? blend = ApiParse.Option(cmd.Text, CompositionOptions.Blends);
                return blend == null ? CompositionApiText.BadValue("Value", cmd.Text) : c.SetBlend(id, blend);
            }
            // The two switches cover all 22 declared kinds. Only an undeclared enum value reaches
            // here, after a valid layer, and it returns null.
            default:
                return null;
        }
    }

    /// <summary>
    /// Returns -1 with MissingArg when the layer argument trims to empty. Otherwise it returns the
    /// lookup index, adding LayerMissing with the trimmed text when that index is negative.
    /// </summary>
    private static int LayerIndexOf(CompositionSettings model, CompositionCommand cmd,
                                    out string? error) {
        error = null;
        if (cmd.Layer == null || ApiParse.Trim(cmd.Layer).Length == 0) {
            error = CompositionApiText.MissingArg("Layer");
            return -1;
        }
        int index = CompositionAddress.LayerIndex(model, cmd.Layer);
        if (index < 0) {
            error = CompositionApiText.LayerMissing(ApiParse.Trim(cmd.Layer));
        }
        return index;
    }

    private static Guid? ColumnOf(CompositionSettings model, CompositionCommand cmd, out string? error) {
        error = null;
        if (cmd.Column == null || ApiParse.Trim(cmd.Column).Length == 0) {
            error = CompositionApiText.MissingArg("Column");
            return null;
        }
        Guid? column = CompositionAddress.Column(model, cmd.Column);
        if (column == null) {
            error = CompositionApiText.ColumnMissing(ApiParse.Trim(cmd.Column));
        }
        return column;
    }

    /// <summary>
    /// Runs Apply, then passes the result through ApiParse.Clamp01. Example: current 0.8 with '+'
    /// 0.5 gives 1.3 before clamping.
    /// </summary>
    private static bool Level(CompositionCommand cmd, double current, out double value, out string? error) {
        if (!Apply(cmd, current, out value, out error)) return false;
        value = ApiParse.Clamp01(value);
        return true;
    }

    /// <summary>
    /// '+', '-' and '*' combine Value with the current value; any other Relative, or none, uses
    /// Value as is. Example: current 0.4 with '*' 0.5 gives 0.2. A NaN result, such as 0 times
    /// infinity, is rejected, while infinities pass through.
    /// </summary>
    private static bool Apply(CompositionCommand cmd, double current, out double value, out string? error) {
        value = 0;
        error = null;
        if (cmd.Value is not { } raw) {
            error = CompositionApiText.MissingArg("Value");
            return false;
        }
        value = cmd.Relative switch {
            '+' => current + raw,
            '-' => current - raw,
            '*' => current * raw,
            _ => raw
        };
        if (double.IsNaN(value)) {
            error = CompositionApiText.BadValue("Value", "NaN");
            return false;
        }
        return true;
    }
}
