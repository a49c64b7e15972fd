using System.Runtime.InteropServices;
using RalvaNo.Core.Models;
using RalvaNo.Core.Sync;

namespace RalvaNo.Core.Api;

/// Composition function dispatch. `FunctionNames` is the public list;
/// `DeckFunctions` are refused while the composition engine is on.
public static class CompositionApi
{
    public static readonly IReadOnlyList<string> FunctionNames =
    [
        "triggerclip", "selectclip", "triggercolumn", "selectcolumn", "nextcolumn", "previouscolumn", "selectlayer", "layernextclip", "layerpreviousclip", "ejectlayer", "ejectall",
        "setlayeropacity", "setlayervolume", "setcompositionmaster", "layerbypass", "layerbypasson", "layerbypassoff", "layersolo", "layersoloon", "layersolooff",
        "setlayertransition", "setlayerblend",
        // Tab verbs drive the Tabs subsystem, distinct from the column verbs above.
        "selecttab", "nexttab", "previoustab",
    ];

    /// <summary>
    /// Lookups are ordinal, so callers must pass the name already lowercased.
    /// </summary>
    static readonly HashSet<string> Functions = new(FunctionNames, StringComparer.Ordinal);

    /// Legacy switcher functions. While the composition engine is on they are
    /// refused with a hint to use the composition verbs instead.
    public static readonly IReadOnlySet<string> DeckFunctions = new HashSet<string>(StringComparer.Ordinal)
    {
        "cut", "cutdirect", "merge", "stinger1", "stinger2", "stinger3", "stinger4", "fade",
        "transition1", "transition2", "transition3", "transition4",
        "previewinput", "previewinputnext", "previewinputprevious", "activeinput",
        "quickplay", "play", "pause", "playpause", "restart", "setposition", "loop", "loopon", "loopoff",
        "settransitionduration1", "settransitionduration2", "settransitionduration3", "settransitionduration4",
    };

    /// Parses a function name + parameters into a typed command. Returns null
    /// with an error when the function is unknown or an argument is missing or bad.
    public static CompositionCommand? FromFunction(
        string lowerName,
        IReadOnlyDictionary<string, string> args,
        out string? error)
    {
        error = null;
        // Argument errors accumulate in this state while the switch builds the command. Only the
        // first missing name and the first bad value are kept.
        ArgState a = new ArgState { args = args, missing = null, bad = null };
        // Every branch builds its command before errors are checked, so a command that is made but
        // invalid is discarded at the end.
        CompositionCommand? made = lowerName switch
        {
            "triggerclip" => new CompositionCommand(CompositionCommandKind.TriggerClip, Required("Layer", ref a), Required("Column", ref a)),
            "selectclip" => new CompositionCommand(CompositionCommandKind.SelectClip, Required("Layer", ref a), Required("Column", ref a)),
            "triggercolumn" => new CompositionCommand(CompositionCommandKind.TriggerColumn, null, RequiredEither("Column", "Value", ref a)),
            "selectcolumn" => new CompositionCommand(CompositionCommandKind.SelectColumn, null, RequiredEither("Column", "Value", ref a)),
            "nextcolumn" => new CompositionCommand(CompositionCommandKind.NextColumn, null, null),
            "previouscolumn" => new CompositionCommand(CompositionCommandKind.PreviousColumn, null, null),
            "selectlayer" => new CompositionCommand(CompositionCommandKind.SelectLayer, RequiredEither("Layer", "Value", ref a)),
            "layernextclip" => new CompositionCommand(CompositionCommandKind.LayerNextClip, Required("Layer", ref a)),
            "layerpreviousclip" => new CompositionCommand(CompositionCommandKind.LayerPreviousClip, Required("Layer", ref a)),
            "ejectlayer" => new CompositionCommand(CompositionCommandKind.EjectLayer, RequiredEither("Layer", "Value", ref a)),
            "ejectall" => new CompositionCommand(CompositionCommandKind.EjectAll, null, null, null),
            "setlayeropacity" => new CompositionCommand(CompositionCommandKind.SetOpacity, Required("Layer", ref a), null, Percent(ref a)),
            "setlayervolume" => new CompositionCommand(CompositionCommandKind.SetVolume, Required("Layer", ref a), null, Percent(ref a)),
            "setcompositionmaster" => new CompositionCommand(CompositionCommandKind.SetMaster, null, null, Percent(ref a)),
            "layerbypass" => new CompositionCommand(CompositionCommandKind.SetBypass, Required("Layer", ref a), null),
            "layerbypasson" => new CompositionCommand(CompositionCommandKind.SetBypass, Required("Layer", ref a), null, On: true),
            "layerbypassoff" => new CompositionCommand(CompositionCommandKind.SetBypass, Required("Layer", ref a), null, On: false),
            "layersolo" => new CompositionCommand(CompositionCommandKind.SetSolo, Required("Layer", ref a), null),
            "layersoloon" => new CompositionCommand(CompositionCommandKind.SetSolo, Required("Layer", ref a), null, On: true),
            "layersolooff" => new CompositionCommand(CompositionCommandKind.SetSolo, Required("Layer", ref a), null, On: false),
            "setlayertransition" => new CompositionCommand(CompositionCommandKind.SetTransition, Required("Layer", ref a), null, Duration(ref a), Text: Optional("Type", ref a)),
            "setlayerblend" => new CompositionCommand(CompositionCommandKind.SetBlend, Required("Layer", ref a), null, null, Text: Required("Value", ref a)),
            // Tab verbs target the Tabs subsystem (TabId), never the
            // composition Column keys. Args accept a one-based number, the
            // stable GUID, or a visible name, in that order.
            "selecttab" => new CompositionCommand(CompositionCommandKind.SelectTab, null, null, null, null, Tab: RequiredEither("Tab", "Value", ref a)),
            "nexttab" => new CompositionCommand(CompositionCommandKind.NextTab, null, null, null),
            "previoustab" => new CompositionCommand(CompositionCommandKind.PreviousTab, null, null, null),
            _ => null,
        };
        // Only the default arm yields null, so an unknown name is reported before any argument
        // error.
        if (made is null)
        {
            error = "Function not supported: " + lowerName;
            return null;
        }

        // A missing argument takes priority over a bad value when both occur.
        if (a.missing is not null)
        {
            error = CompositionApiText.MissingArg(a.missing);
        }
        else if (a.bad is not null)
        {
            error = CompositionApiText.BadValue("Value", a.bad);
        }

        return error is null ? made : null;
    }

    /// Case-insensitive parameter lookup with an empty ⇒ absent rule: a value
    /// that is empty or whitespace carries nothing, so it counts as missing.
    static string? Find(IReadOnlyDictionary<string, string> args, string name)
    {
        string? value;
        // Tries an exact key first, then falls back to the first key that matches
        // case-insensitively.
        if (!args.TryGetValue(name, out value))
        {
            value = null;
            foreach (KeyValuePair<string, string> pair in args)
            {
                if (string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase))
                {
                    value = pair.Value;
                    break;
                }
            }
        }

        // The untrimmed value is returned, and later parsers trim it themselves.
        return value is not null && ApiParse.Trim(value).Length > 0 ? value : null;
    }

    static string? Optional(string name, ref ArgState a) => Find(a.args, name);

    static string? Required(string name, ref ArgState a)
    {
        string? value = Optional(name, ref a);
        // Keeps only the first missing name, in the order the arguments are evaluated.
        if (value is null && a.missing is null)
        {
            a.missing = name;
        }

        return value;
    }

    /// `first` present wins over `second`; `second` is the absent/empty
    /// fallback only. When both are absent, `first` is reported missing.
    static string? RequiredEither(string first, string second, ref ArgState a) => Find(a.args, first) ?? Find(a.args, second) ?? Required(first, ref a);

    /// Required percentage `Value`, converted to a fraction (divided by 100).
    static double? Percent(ref ArgState a)
    {
        string? text = Required("Value", ref a);
        if (text is null)
        {
            return null;
        }

        if (ApiParse.Number(text) is double number)
        {
            // "50" becomes 0.5. The range is not clamped here, so "150" gives 1.5.
            return number / 100.0;
        }

        // ??= keeps the first bad text, matching the first-missing rule.
        a.bad ??= text;
        return null;
    }

    /// Required finite duration in milliseconds.
    static double? Duration(ref ArgState a)
    {
        string? text = Required("Value", ref a);
        if (text is null)
        {
            return null;
        }

        if (ApiParse.Number(text) is double number)
        {
            return number;
        }

        a.bad ??= text;
        return null;
    }

    [StructLayout(LayoutKind.Auto)]
    struct ArgState
    {
        public IReadOnlyDictionary<string, string> args;
        public string? missing;
        public string? bad;
    }

    /// Runs a composition function. Returns false when the function is not a
    /// composition function and the engine is off, or when it is not handled
    /// here (so callers fall through to their legacy table).
    public static bool TryRun(ICompositionControl control, string lowerName, IReadOnlyDictionary<string, string> args, SyncEventCause cause, out string? result)
    {
        result = null;
        // Composition verbs are handled whether or not the engine is enabled, so they always
        // return true, and argument errors are returned as the result text.
        if (IsCompositionFunction(lowerName))
        {
            string? err;
            CompositionCommand? commandOrNull = FromFunction(lowerName, args, out err);
            result = commandOrNull is { } command
                ? CompositionCommandRunner.Run(control, command, cause, true)
                : err;
            return true;
        }

        // With the engine off, every other function falls through to the caller's legacy table.
        if (!control.Enabled)
        {
            return false;
        }

        if (DeckFunctions.Contains(lowerName))
        {
            result = "Modo ProLume ligado: use TriggerClip/TriggerColumn.";
            return true;
        }

        // While the engine is on, "stop" is mapped to ejecting every layer.
        if (lowerName == "stop")
        {
            result = CompositionCommandRunner.Run(control, new CompositionCommand(CompositionCommandKind.EjectAll), cause, true);
            return true;
        }

        return false;
    }

    public static bool IsCompositionFunction(string lowerName) => Functions.Contains(lowerName);
}
