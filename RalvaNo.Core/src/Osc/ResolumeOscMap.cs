/*
 * Translates between Resolume-style OSC addresses and the app's composition commands in both
 * directions. Map parses an incoming message: query forms become Query; addresses under
 * /composition are split into segments, dispatched on segment count, and passed to Button, Switch
 * or Level, which validate the first argument; everything else becomes Ignored with one of the
 * reason constants. State flattens a composition snapshot into a full list of outgoing messages.
 * Changes diffs that list against a caller-owned dictionary of what was last sent, and Answer
 * filters it for a query pattern using Match. The scale constants are shared by both directions,
 * so parsing and reporting use the same ranges.
 */
using System.Globalization;
using RalvaNo.Core.Api;

namespace RalvaNo.Core.Osc;

public static class ResolumeOscMap
{
    /// <summary>
    /// Reason texts carried by OscInput.Ignored to explain why a message produced no command.
    /// </summary>
    public const string ReasonZero = "valor 0";
    public const string ReasonNoValue = "sem valor";
    public const string ReasonBadValue = "valor inválido";
    public const string ReasonBadNumber = "número de camada, coluna ou deck inválido";
    public const string ReasonUnsupported = "sem suporte no Peldetec Studio";
    public const string ReasonUnknown = "endereço desconhecido";

    /// <summary>
    /// An absolute transition value in 0..1 maps to 0..10,000 ms, so 0.25 becomes 2,500 ms; State
    /// divides by the same constant to report it back.
    /// </summary>
    public const double TransitionScaleMs = 10_000;
    /// <summary>
    /// State reports a connected clip's duration as seconds divided by this, so a 60 s clip is sent
    /// as about 0.0000992.
    /// </summary>
    public const double MaxDurationSeconds = 604_800;

    /// <summary>
    /// Parameters accepted under /composition/layers/N/, either one segment or two joined with '/'.
    /// Map checks this set before parsing the layer number, so an unknown parameter reports
    /// unsupported rather than a bad number.
    /// </summary>
    private static readonly HashSet<string> LayerActions = new(StringComparer.Ordinal)
    {
        "connectnextclip", "connectprevclip", "clear", "select", "bypassed", "solo",
        "master", "video/opacity", "audio/volume", "transition/duration",
    };

    public static OscInput Map(OscMessage m)
    {
        string address = m.Address;
        // Stripping only the '?' keeps the leading slash, so "?/composition/master" queries
        // "/composition/master". Queries are detected before the address is validated, so any
        // address can be queried.
        if (address.StartsWith("?/", StringComparison.Ordinal))
        {
            return new OscInput.Query(address[1..]);
        }

        // A first argument flagged as a query also makes the message a query, for the address
        // exactly as given.
        if (m.Args.Count > 0 && m.Args[0].IsQuery)
        {
            return new OscInput.Query(address);
        }

        // A leading slash yields an empty first segment: "/composition/master" splits into "",
        // "composition" and "master", so Length is the path depth plus one.
        string[] parts = address.Split('/');
        // Only absolute paths rooted at composition are recognised; anything else is reported as
        // unknown rather than unsupported.
        if (parts.Length < 2 || parts[0].Length != 0 || parts[1] != "composition")
        {
            return new OscInput.Ignored(ReasonUnknown);
        }

        // Every case that breaks instead of returning falls through to the ReasonUnsupported
        // result at the end.
        switch (parts.Length)
        {
            case 3:
                switch (parts[2])
                {
                    case "connectnextcolumn":
                        return Button(m, CompositionCommandKind.NextColumn);
                    case "connectprevcolumn":
                        return Button(m, CompositionCommandKind.PreviousColumn);
                    case "disconnectall":
                        return Button(m, CompositionCommandKind.EjectAll);
                    case "selectnextdeck":
                        return Button(m, CompositionCommandKind.NextTab);
                    case "selectprevdeck":
                        return Button(m, CompositionCommandKind.PreviousTab);
                    case "master":
                        // Both /composition/master and /composition/video/opacity set the master
                        // level.
                        return Level(m, CompositionCommandKind.SetMaster);
                }
                break;
            case 4:
                if (parts[2] == "video" && parts[3] == "opacity")
                {
                    return Level(m, CompositionCommandKind.SetMaster);
                }

                if (parts[2] == "audio" && parts[3] == "volume")
                {
                    return Level(m, CompositionCommandKind.SetAudioMaster);
                }

                break;
            case 5:
                if (parts[2] == "columns")
                {
                    CompositionCommandKind? columnKind = parts[4] switch
                    {
                        "connect" => CompositionCommandKind.TriggerColumn,
                        "select" => CompositionCommandKind.SelectColumn,
                        _ => null,
                    };
                    // Any verb other than connect or select breaks to unsupported; the column
                    // number is parsed only after the verb is known.
                    if (columnKind is not { } c)
                    {
                        break;
                    }

                    string? cn = Number(parts[3]);
                    return cn is null ? new OscInput.Ignored(ReasonBadNumber) : Button(m, c, column: cn);
                }

                // /composition/decks/N/select selects tab N.
                if (parts[2] == "decks" && parts[4] == "select")
                {
                    string? n = Number(parts[3]);
                    return n is null ? new OscInput.Ignored(ReasonBadNumber) : Button(m, CompositionCommandKind.SelectTab, tab: n);
                }

                if (parts[2] != "layers")
                {
                    break;
                }

                {
                    // In this case the parameter is the single segment parts[4]; for example,
                    // /composition/layers/2/clear gives "clear".
                    string parameter = parts.Length == 5 ? parts[4] : parts[4] + "/" + parts[5];
                    if (!LayerActions.Contains(parameter))
                    {
                        break;
                    }

                    // The parameter is checked before the number, so /composition/layers/0/clear
                    // is a bad number, while /composition/layers/x/foo is unsupported.
                    string? layer = Number(parts[3]);
                    if (layer is null)
                    {
                        return new OscInput.Ignored(ReasonBadNumber);
                    }

                    return parameter switch
                    {
                        "connectnextclip" => Button(m, CompositionCommandKind.LayerNextClip, layer: layer),
                        "connectprevclip" => Button(m, CompositionCommandKind.LayerPreviousClip, layer: layer),
                        "clear" => Button(m, CompositionCommandKind.EjectLayer, layer: layer),
                        "select" => Button(m, CompositionCommandKind.SelectLayer, layer: layer),
                        "bypassed" => Switch(m, CompositionCommandKind.SetBypass, layer),
                        "solo" => Switch(m, CompositionCommandKind.SetSolo, layer),
                        "master" => Level(m, CompositionCommandKind.SetOpacity, layer),
                        "video/opacity" => Level(m, CompositionCommandKind.SetOpacity, layer),
                        "audio/volume" => Level(m, CompositionCommandKind.SetVolume, layer),
                        _ => Level(m, CompositionCommandKind.SetTransition, layer, TransitionScaleMs),
                    };
                }
            // Six segments carry a two-part layer parameter, such as
            // /composition/layers/2/video/opacity.
            case 6:
                if (parts[2] != "layers")
                {
                    break;
                }

                {
                    string parameter = parts[4] + "/" + parts[5];
                    if (!LayerActions.Contains(parameter))
                    {
                        break;
                    }

                    string? layer = Number(parts[3]);
                    if (layer is null)
                    {
                        return new OscInput.Ignored(ReasonBadNumber);
                    }

                    // Here only video/opacity, audio/volume and transition/duration pass the gate.
                    // The last one reaches the default arm and is scaled by TransitionScaleMs, so
                    // an absolute 0.5 becomes 5,000 ms.
                    return parameter switch
                    {
                        "connectnextclip" => Button(m, CompositionCommandKind.LayerNextClip, layer: layer),
                        "connectprevclip" => Button(m, CompositionCommandKind.LayerPreviousClip, layer: layer),
                        "clear" => Button(m, CompositionCommandKind.EjectLayer, layer: layer),
                        "select" => Button(m, CompositionCommandKind.SelectLayer, layer: layer),
                        "bypassed" => Switch(m, CompositionCommandKind.SetBypass, layer),
                        "solo" => Switch(m, CompositionCommandKind.SetSolo, layer),
                        "master" => Level(m, CompositionCommandKind.SetOpacity, layer),
                        "video/opacity" => Level(m, CompositionCommandKind.SetOpacity, layer),
                        "audio/volume" => Level(m, CompositionCommandKind.SetVolume, layer),
                        _ => Level(m, CompositionCommandKind.SetTransition, layer, TransitionScaleMs),
                    };
                }
            case 7:
                // /composition/layers/L/clips/C/connect|select
                if (parts[2] == "layers" && parts[4] == "clips" && parts[6] is "connect" or "select")
                {
                    string? layer = Number(parts[3]);
                    string? column = Number(parts[5]);
                    // Both the layer and the column must be positive integers, or the whole
                    // message is rejected as a bad number.
                    if (layer is null || column is null)
                    {
                        return new OscInput.Ignored(ReasonBadNumber);
                    }

                    CompositionCommandKind kind = parts[6] == "connect"
                        ? CompositionCommandKind.TriggerClip : CompositionCommandKind.SelectClip;
                    return Button(m, kind, layer: layer, column: column);
                }

                break;
        }

        return new OscInput.Ignored(ReasonUnsupported);
    }

    /// <summary>
    /// NumberStyles.None forbids signs, spaces and separators, and zero or out-of-range values fail
    /// too. The number is re-rendered, so "007" becomes "7", and addresses with leading zeros
    /// resolve to the same target.
    /// </summary>
    private static string? Number(string segment)
    {
        return int.TryParse(segment, NumberStyles.None, CultureInfo.InvariantCulture, out int n) && n >= 1
            ? n.ToString(CultureInfo.InvariantCulture) : null;
    }

    /// <summary>
    /// Press semantics: no argument, nil or true fires the command, while false or a numeric zero
    /// counts as a release and is ignored. A NaN, a string or any other tag is rejected. For
    /// example, 1.0 fires and 0 is ignored with ReasonZero.
    /// </summary>
    private static OscInput Button(OscMessage m, CompositionCommandKind kind, string? layer = null, string? column = null, string? tab = null)
    {
        if (m.Args.Count > 0)
        {
            switch (m.Args[0].Tag)
            {
                case 'N':
                case 'T':
                    break;
                case 'F':
                    return new OscInput.Ignored(ReasonZero);
                case 'd' or 'f' or 'h' or 'i':
                    double d = m.Args[0].AsDouble();
                    if (double.IsNaN(d))
                    {
                        return new OscInput.Ignored(ReasonBadValue);
                    }

                    if (d == 0)
                    {
                        return new OscInput.Ignored(ReasonZero);
                    }

                    break;
                default:
                    return new OscInput.Ignored(ReasonBadValue);
            }
        }

        return new OscInput.Command(new CompositionCommand(kind, Layer: layer, Column: column, Tab: tab));
    }

    /// <summary>
    /// A switch needs an explicit value. The string "!" yields a null state, passed on as
    /// On; any other string is rejected.
    /// </summary>
    private static OscInput Switch(OscMessage m, CompositionCommandKind kind, string? layer)
    {
        if (m.Args.Count == 0)
        {
            return new OscInput.Ignored(ReasonNoValue);
        }

        OscValue value = m.Args[0];
        bool? state;
        // Type tags follow OSC: T and F are booleans, and d, f, h and i are double, float, 64-bit
        // and 32-bit numbers.
        switch (value.Tag)
        {
            case 's':
                if (value.AsString() != "!")
                {
                    return new OscInput.Ignored(ReasonBadValue);
                }

                state = null;
                break;
            case 'T':
                state = true;
                break;
            case 'F':
                state = false;
                break;
            case 'd' or 'f' or 'h' or 'i':
                double d = value.AsDouble();
                if (double.IsNaN(d))
                {
                    return new OscInput.Ignored(ReasonBadValue);
                }

                // Any finite nonzero number switches on, so 0.5 means on and 0 means off; NaN is
                // rejected.
                state = d != 0;
                break;
            default:
                return new OscInput.Ignored(ReasonBadValue);
        }

        return new OscInput.Command(new CompositionCommand(kind, Layer: layer, On: state));
    }

    private static OscInput Level(OscMessage m, CompositionCommandKind kind, string? layer = null, double scale = 1)
    {
        if (m.Args.Count == 0)
        {
            return new OscInput.Ignored(ReasonNoValue);
        }

        // When the first argument is a verb string, relative holds '+', '-' or '*' and index moves
        // to the operand in the second argument.
        char? relative = null;
        int index = 0;

        OscValue first = m.Args[0];
        if (first.Tag == 's')
        {
            first = m.Args[0];
            string verb = first.AsString();
            if (verb is not ("+" or "-" or "*"))
            {
                return new OscInput.Ignored(ReasonBadValue);
            }

            relative = verb[0];
            index = 1;
            // A verb without an operand is treated as a missing value rather than a bad one.
            if (m.Args.Count < 2)
            {
                return new OscInput.Ignored(ReasonNoValue);
            }
        }

        OscValue raw = m.Args[index];
        double value;
        // The operand may be a boolean (true is 1, false is 0) or a number; a string operand is
        // rejected.
        switch (raw.Tag)
        {
            case 'T':
                value = 1;
                break;
            case 'F':
                value = 0;
                break;
            case 'd' or 'f' or 'h' or 'i':
                value = raw.AsDouble();
                break;
            default:
                return new OscInput.Ignored(ReasonBadValue);
        }

        // Infinities are rejected as well as NaN, so no unbounded value reaches the command.
        if (!double.IsFinite(value))
        {
            return new OscInput.Ignored(ReasonBadValue);
        }

        // Absolute values are clamped to 0..1 before scaling, so a transition of 1.7 becomes 1 and
        // then 10,000 ms, while a master level of 0.4 stays 0.4. Relative values are not clamped
        // here: "+" 0.1 on a transition becomes +1,000 ms, and "*" 2 stays a factor of 2.
        if (relative is null)
        {
            value = ApiParse.Clamp01(value) * scale;
        }
        else if (relative != '*')
        {
            // Soma e subtracção chegam como fracção da banda. Multiplicar não.
            value *= scale;
        }

        return new OscInput.Command(new CompositionCommand(kind, Layer: layer, Value: value, Relative: relative));
    }

    /// <summary>
    /// Messages are emitted in a fixed order: for each layer its clip cells and position, then the
    /// columns, then each layer's parameters, and finally the master level.
    /// </summary>
    public static List<OscMessage> State(CompositionApiSnapshot s)
    {
        var list = new List<OscMessage>();
        foreach (CompositionApiLayer layer in s.Layers)
        {
            string ln = Int(layer.Number);
            OscValue pos = OscValue.Float(Position(layer));
            // Tracks the last connected column in column order; if several cells of a layer are
            // connected, the last one wins the transport position message.
            var activeColumn = 0;
            foreach (CompositionApiColumn column in s.Columns)
            {
                CompositionApiCell? cell = layer.Cells.Find(c => c.Column == column.Number);
                string prefix = $"/composition/layers/{ln}/clips/{Int(column.Number)}/";
                // Connected codes: 0 when the layer has no cell in the column, 1 for a cell that
                // is not connected, 3 for a connected cell. Changes and Answer read these same
                // values back.
                list.Add(new OscMessage(prefix + "connected",
                    OscValue.Int(cell is null ? 0 : cell.Connected ? 3 : 1)));
                list.Add(new OscMessage(prefix + "name", OscValue.String(cell?.Name ?? "")));
                if (cell is not null && cell.Connected)
                {
                    // Duration is sent only for a connected cell; 120,000 ms becomes 120 s and
                    // then about 0.000198.
                    list.Add(new OscMessage(prefix + "transport/position/behaviour/duration",
                        OscValue.Float((float)(layer.DurationMs / 1000.0 / MaxDurationSeconds))));
                    activeColumn = column.Number;
                }
            }

            list.Add(new OscMessage($"/composition/layers/{ln}/position", pos));
            if (activeColumn > 0)
            {
                // The same position value is sent both at layer level and on the active clip's
                // transport.
                list.Add(new OscMessage($"/composition/layers/{ln}/clips/{Int(activeColumn)}/transport/position", pos));
            }
        }

        foreach (CompositionApiColumn column in s.Columns)
        {
            // A column reports 3 when it is the snapshot's current column, 1 when any layer has a
            // cell in it, and 0 otherwise.
            bool has = s.Layers.Exists(l => l.Cells.Exists(c => c.Column == column.Number));
            string prefix = $"/composition/columns/{Int(column.Number)}/";
            list.Add(new OscMessage(prefix + "connected",
                OscValue.Int(column.Number == s.Column ? 3 : has ? 1 : 0)));
            list.Add(new OscMessage(prefix + "name", OscValue.String(column.Name)));
        }

        foreach (CompositionApiLayer layer in s.Layers)
        {
            string prefix = $"/composition/layers/{Int(layer.Number)}/";
            // Opacity and volume are divided by 100, so 75 is sent as 0.75.
            list.Add(new OscMessage(prefix + "video/opacity", OscValue.Float((float)(layer.Opacity / 100.0))));
            list.Add(new OscMessage(prefix + "audio/volume", OscValue.Float((float)(layer.Volume / 100.0))));
            list.Add(new OscMessage(prefix + "bypassed", OscValue.Int(layer.Bypass ? 1 : 0)));
            list.Add(new OscMessage(prefix + "solo", OscValue.Int(layer.Solo ? 1 : 0)));
            // Transition time is divided by the scale and clamped, so 15,000 ms is reported as 1.
            list.Add(new OscMessage(prefix + "transition/duration",
                OscValue.Float((float)ApiParse.Clamp01(layer.TransitionMs / TransitionScaleMs))));
        }

        // The same master value goes to both addresses that Map accepts as master.
        OscValue master = OscValue.Float((float)(s.Master / 100.0));
        list.Add(new OscMessage("/composition/master", master));
        list.Add(new OscMessage("/composition/video/opacity", master));
        return list;
    }

    /// <summary>
    /// The sent dictionary is owned by the caller and updated in place with the last message per
    /// address, so it must persist across calls for the diff to work.
    /// </summary>
    public static List<OscMessage> Changes(IReadOnlyList<OscMessage> state, Dictionary<string, OscMessage> sent)
    {
        // Camadas com um clip ligado.
        var gone = new HashSet<string>(StringComparer.Ordinal);
        foreach (OscMessage m in state)
        {
            string? cell = CellOf(m.Address);
            if (cell is not null && m.Address.EndsWith("/connected", StringComparison.Ordinal)
                && m.Args.Count > 0 && m.Args[0].AsDouble() == 3)
            {
                // Cutting the cell at "/clips/" leaves the layer prefix, for example
                // "/composition/layers/2".
                int layer = cell.LastIndexOf("/clips/", StringComparison.Ordinal);
                gone.Add(cell[..layer]);
            }
        }

        var changes = new List<OscMessage>();
        // Um address que deixou de constar do estado saiu de circulação: liberta o que foi enviado e manda a forma vazia.
        var current = new HashSet<string>(StringComparer.Ordinal);
        foreach (OscMessage m in state)
        {
            current.Add(m.Address);
            if (sent.TryGetValue(m.Address, out OscMessage? previous) && previous.Equals(m))
            {
                // A posição de uma camada com clip ligado sai sempre, mesmo sem mudança.
                string? deck = m.Address.EndsWith("/position", StringComparison.Ordinal) ? LayerOf(m.Address) : null;
                if (deck is null || !gone.Contains(deck))
                {
                    sent[m.Address] = m;
                    continue;
                }
            }

            changes.Add(m);
            sent[m.Address] = m;
        }

        // Dead addresses are collected first because removing entries from a Dictionary while
        // enumerating its keys throws.
        var dead = new List<string>();
        foreach (string address in sent.Keys)
        {
            if (!current.Contains(address))
            {
                dead.Add(address);
            }
        }

        foreach (string address in dead)
        {
            sent.Remove(address);
            // Only connected and name addresses get a reset message, 0 and "" respectively; other
            // vanished addresses, such as duration or position, are forgotten without sending
            // anything.
            if (address.EndsWith("/connected", StringComparison.Ordinal))
            {
                changes.Add(new OscMessage(address, OscValue.Int(0)));
            }
            else if (address.EndsWith("/name", StringComparison.Ordinal))
            {
                changes.Add(new OscMessage(address, OscValue.String("")));
            }
        }

        return changes;
    }

    private static string? LayerOf(string address)
    {
        string[] p = address.Split('/');
        // At least five segments are required, so the bare /composition/layers/2 address is not
        // treated as belonging to a layer.
        return p.Length < 5 || p[1] != "composition" || p[2] != "layers" ? null : string.Join('/', p, 0, 4);
    }

    private static float Position(CompositionApiLayer layer)
    {
        // A zero or negative duration gives 0 instead of dividing by zero; otherwise, for example,
        // 30,000 of 120,000 ms gives 0.25.
        return layer.DurationMs <= 0 ? 0 : (float)ApiParse.Clamp01((double)layer.PositionMs / layer.DurationMs);
    }

    public static bool Match(string pattern, string address)
    {
        if (string.Equals(pattern, address, StringComparison.Ordinal))
        {
            return true;
        }

        string[] p = pattern.Split('/');
        string[] a = address.Split('/');
        if (p.Length != a.Length)
        {
            return false;
        }

        for (int i = 0; i < p.Length; i++)
        {
            if (p[i] == "*" ? a[i].Length == 0 : !string.Equals(p[i], a[i], StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    public static List<OscMessage> Answer(string pattern, IReadOnlyList<OscMessage> state)
    {
        var result = new List<OscMessage>();
        // A pattern with no "*" segment answers only messages whose address is exactly equal to
        // it.
        if (!pattern.Split('/').Contains("*"))
        {
            foreach (OscMessage m in state)
            {
                if (string.Equals(m.Address, pattern, StringComparison.Ordinal))
                {
                    result.Add(m);
                }
            }

            return result;
        }

        // Clips vazios não respondem a padrões com curinga.
        var empty = new HashSet<string>(StringComparer.Ordinal);
        // Layer prefixes that have a connected clip; their layer-level position may answer.
        var opaque = new HashSet<string>(StringComparer.Ordinal);
        foreach (OscMessage m in state)
        {
            string? cell = CellOf(m.Address);
            if (cell is null || !m.Address.EndsWith("/connected", StringComparison.Ordinal) || m.Args.Count == 0)
            {
                continue;
            }

            double c = m.Args[0].AsDouble();
            if (c == 0)
            {
                empty.Add(cell);
            }
            else if (c == 3)
            {
                opaque.Add(cell[..cell.LastIndexOf("/clips/", StringComparison.Ordinal)]);
            }
        }

        foreach (OscMessage m in state)
        {
            if (!Match(pattern, m.Address))
            {
                continue;
            }

            string? cell = CellOf(m.Address);
            if (cell is not null && empty.Contains(cell))
            {
                continue;
            }

            // A posição da camada só responde quando há um clip ligado.
            if (cell is null && LayerOfPosition(m.Address) is { } deck && !opaque.Contains(deck))
            {
                continue;
            }

            result.Add(m);
        }

        return result;
    }

    private static string? CellOf(string address)
    {
        // Keeps the first six segments, so "/composition/layers/2/clips/3/connected" gives
        // "/composition/layers/2/clips/3". Seven segments are required, so the cell address itself
        // is not treated as a cell.
        string[] p = address.Split('/');
        return p.Length < 7 || p[1] != "composition" || p[2] != "layers" || p[4] != "clips"
            ? null : string.Join('/', p, 0, 6);
    }

    private static string? LayerOfPosition(string address)
    {
        // Matches only the exact form /composition/layers/N/position.
        string[] p = address.Split('/');
        return p.Length != 5 || p[1] != "composition" || p[2] != "layers" || p[4] != "position"
            ? null : string.Join('/', p, 0, 4);
    }

    private static string Int(int value)
    {
        // The invariant culture keeps numbers in addresses free of culture-specific formatting.
        return value.ToString(CultureInfo.InvariantCulture);
    }
}
