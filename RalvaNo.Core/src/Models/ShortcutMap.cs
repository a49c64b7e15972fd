using System;
using System.Collections.Generic;
using System.Linq;

namespace RalvaNo.Core.Models;

/// <summary>The keys you've changed, resolved against what's bound.
/// <para>Finding the command for a key is a lookup; nothing in that path parses text.</para></summary>
public sealed class ShortcutMap
{
    private const string Separator = " | ";

    private readonly Dictionary<string, KeyChord[]> _chords = new();
    private readonly Dictionary<KeyChord, string> _commands = new();
    private readonly HashSet<string> _custom = new();

    public ShortcutMap(bool mac, IReadOnlyDictionary<string, string>? changes)
    {
        Mac = mac;

        foreach (var command in ShortcutCommands.All)
        {
            // Default strings that KeyChord.Parse rejects are dropped silently, so a command can
            // end up with fewer default keys than listed, or none.
            var chords = Defaults(command, mac);

            // A changed list is used whole; one that won't read stays with the default.
            if (changes != null && changes.TryGetValue(command.Id, out var stored))
            {
                // A null text keeps the defaults. A blank or whitespace text parses to an empty
                // list, which is a deliberate "no keys" and still counts as custom.
                var parsed = ParseList(stored);
                if (parsed != null)
                {
                    chords = parsed;
                    _custom.Add(command.Id);
                }
            }

            _chords[command.Id] = chords;
        }

        // One key, one command — first to take it wins, in the order of the table.
        foreach (var command in ShortcutCommands.All)
            _chords[command.Id] = _chords[command.Id].Where(c => _commands.TryAdd(c, command.Id)).ToArray();
    }

    public bool Mac { get; }

    /// <summary>The built-in keys, each one's own shortcuts in order, its main one first.</summary>
    private static KeyChord[] Defaults(ShortcutCommand command, bool mac) =>
        (mac ? command.Mac : command.Windows).Select(KeyChord.Parse).OfType<KeyChord>().ToArray();

    /// <summary>The shortcuts as stored — separated by « | », so the project file can hold the list as it is.
    /// Every chord, or none: one that doesn't read leaves the command with its defaults, not half-bound.</summary>
    private static KeyChord[]? ParseList(string? text)
    {
        if (text == null) return null;
        if (text.Trim().Length == 0) return Array.Empty<KeyChord>();

        // Split on the exact " | " separator, so a chord's own text can never contain it. A stray
        // "A|B" without spaces reaches Parse as one chord.
        var parsed = text.Split(Separator, StringSplitOptions.None).Select(KeyChord.Parse).ToArray();
        // A single unreadable chord rejects the whole list, never keeping part of it.
        if (!parsed.All(c => c.HasValue)) return null;

        // A list never holds the same key twice. Out as it came in.
        return parsed.Select(c => c!.Value).Distinct().ToArray();
    }

    private static string Join(IEnumerable<KeyChord> chords) => string.Join(Separator, chords.Select(c => c.ToString()));

    public IReadOnlyList<KeyChord> Chords(string commandId) =>
        _chords.TryGetValue(commandId, out var chords) ? chords : Array.Empty<KeyChord>();

    public bool IsCustom(string commandId) => _custom.Contains(commandId);

    public string? Command(KeyChord chord) => _commands.TryGetValue(chord, out var id) ? id : null;

    /// <summary>One command's shortcuts, joined — « Espaço · Enter », or nothing when its list is empty.</summary>
    public string Display(string commandId)
    {
        var chords = Chords(commandId);
        return string.Join(" · ", chords.Select(c => c.Display(Mac)));
    }

    /// <summary>The one a button prints on its face.</summary>
    public string DisplayFirst(string commandId)
    {
        var chords = Chords(commandId);
        // Empty when a command has lost all its keys, whether through a blank list or through
        // others taking them.
        return chords.Count == 0 ? string.Empty : chords[0].Display(Mac);
    }

    /// <summary>A key the system reserves for its own windows — no command takes it out from under them.</summary>
    public static bool Reserved(KeyChord chord, bool mac) => mac
        ? chord.Ctrl && !chord.Alt && !chord.Shift && chord.Key is "Q" or "W" or "H" or "M"
        : chord.Alt && !chord.Ctrl && !chord.Shift && chord.Key == "F4";

    /// <summary>Binds one command to one key — or restores the defaults, when the key is null.</summary>
    /// <returns>The changes as they are to be stored — <c>null</c> when nothing is changed — and the command whose
    /// shortcut the key was taken from; <c>null</c> when nothing was.</returns>
    /// <remarks>One key for one command: binding takes the key from wherever it was — the other one simply stops
    /// having it.
    /// <para>Reserving a key for the program's own use is the caller's to say — this is the same for any command.</para></remarks>
    public static (Dictionary<string, string>? Changes, string? Taken) Assign(bool mac, IReadOnlyDictionary<string, string>? changes, string commandId, KeyChord? chord)
    {
        // Builds the map first, so the starting point already has table-order conflicts resolved,
        // not the raw stored strings.
        var current = new ShortcutMap(mac, changes);
        if (ShortcutCommands.Find(commandId) is not { } command)
            return (changes?.ToDictionary(p => p.Key, p => p.Value), null);

        // No key means binding the defaults back, not binding none at all.
        var wanted = chord is { } given ? [given] : Defaults(command, mac);

        var chords = new Dictionary<string, KeyChord[]>();
        foreach (var c in ShortcutCommands.All) chords[c.Id] = current._chords[c.Id];

        string? taken = null;
        foreach (var other in ShortcutCommands.All)
        {
            if (other.Id == commandId) continue;

            var had = chords[other.Id];
            // Every key in wanted is pulled from all other commands, even a default one they had.
            // Taken names only the first such command in table order.
            var kept = had.Where(k => !wanted.Contains(k)).ToArray();
            if (kept.Length != had.Length)
            {
                chords[other.Id] = kept;
                taken ??= other.Id;
            }
        }

        // Setting this after the sweep means the command gets exactly wanted, with no filtering
        // against itself.
        chords[commandId] = wanted;

        // Only what differs from the defaults is saved — so a project's shortcuts follow the version of the program they
        // ship with, until the person at it changes them.
        var result = new Dictionary<string, string>();
        foreach (var c in ShortcutCommands.All)
        {
            // Compared against the defaults after the sweep, so a command that only lost a key to
            // this binding is stored too, with its shortened list.
            if (chords[c.Id].SequenceEqual(Defaults(c, mac))) continue;
            result[c.Id] = Join(chords[c.Id]);
        }

        // Null rather than an empty dictionary when everything matches the defaults.
        return (result.Count == 0 ? null : result, taken);
    }
}
