namespace RalvaNo.Core.Models;

/// <summary>
/// A keyboard chord: zero or more modifiers (Ctrl, Shift, Alt) plus exactly one primary key. <c>Parse</c> reads the persisted
/// form (<c>"Ctrl+Shift+T"</c>): the last <c>+</c>-delimited token is the primary key normalized through <see cref="KeyName"/>;
/// the tokens before it must be "Ctrl", "Shift" or "Alt" (case-insensitive), anything else is a reject.
/// </summary>
public readonly record struct KeyChord(string Key, bool Ctrl = false, bool Shift = false, bool Alt = false)
{
    /// <summary>The key names <see cref="KeyName"/> normalizes onto: A–Z, 0–9, F1–F12, and the named specials and punctuation keys.</summary>
    public static readonly IReadOnlyList<string> KeyNames = Enumerable.Range(65, 26).Select(c => ((char)c).ToString())
        .Concat(Enumerable.Range(48, 10).Select(c => ((char)c).ToString())).Concat(Enumerable.Range(1, 12).Select(n => "F" + n))
        .Concat(["Enter", "Esc", "Space", "Delete", "Backspace", "Up", "Down", "Left", "Right", "PageUp", "PageDown", "Home", "End", ",", ".", "/", ";", "'", "[", "]", "\\", "-", "=", "`"]).ToList();
    /// <summary>
    /// The value equals the key, so a lookup in any casing returns the spelling stored in KeyNames,
    /// for example "pageup" gives "PageUp".
    /// </summary>
    private static readonly Dictionary<string, string> Canonical = KeyNames.ToDictionary(k => k, k => k, StringComparer.OrdinalIgnoreCase);

    /// <summary>The <see cref="KeyNames"/> spelling <paramref name="name"/> normalizes to (case-insensitive), else <c>null</c>.</summary>
    public static string? KeyName(string? name) => name is not null && Canonical.TryGetValue(name, out var k) ? k : null;

    /// <summary>Persisted chord string → value, <c>null</c> when malformed or an unknown key.</summary>
    public static KeyChord? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        text = text.Trim();
        // Only the last '+' separates the key. A trailing '+' leaves an empty key, which KeyName
        // rejects, so "Ctrl++" and "+" fail.
        int split = text.LastIndexOf('+');
        string? key = KeyName(split < 0 ? text : text[(split + 1)..].Trim());
        if (key is null) return null;
        bool ctrl = false, shift = false, alt = false;
        // When split is 0 (for example "+T") there is no prefix, so this parses as a bare "T". A
        // repeated modifier is accepted, and an empty token such as the one in "Ctrl++T" rejects
        // the whole chord.
        if (split > 0) foreach (string part in text[..split].Split('+', StringSplitOptions.TrimEntries)) {
            if (part.Equals("Ctrl", StringComparison.OrdinalIgnoreCase)) ctrl = true;
            else if (part.Equals("Shift", StringComparison.OrdinalIgnoreCase)) shift = true;
            else if (part.Equals("Alt", StringComparison.OrdinalIgnoreCase)) alt = true;
            else return null;
        }
        // Modifiers may come in any order, but ToString always writes Ctrl, Alt, Shift, so
        // "shift+ctrl+t" round-trips as "Ctrl+Shift+T".
        return new KeyChord(key, ctrl, shift, alt);
    }

    /// <summary>Canonical persisted form, modifiers in the fixed Ctrl+, Alt+, Shift+ order, then the key.</summary>
    public override string ToString() => (Ctrl ? "Ctrl+" : "") + (Alt ? "Alt+" : "") + (Shift ? "Shift+" : "") + Key;

    /// <summary>Per-platform label: on Mac the modifiers and several keys are shown as glyphs; on Windows the modifiers are spelled out with "+".</summary>
    public string Display(bool mac)
    {
        // On Mac, Ctrl is shown as ⌘. Keys not listed here, including letters and punctuation,
        // keep their stored name.
        string keyGlyph = Key switch { "Enter" => "↩", "Backspace" => "⌫", "Delete" => "⌦", "Up" => "↑", "Down" => "↓", "Left" => "←", "Right" => "→", "PageUp" => "PgUp", "PageDown" => "PgDn", "Space" => "Espaço", _ => Key };
        string keyWin = Key switch { "Delete" => "Del", "Up" => "↑", "Down" => "↓", "Left" => "←", "Right" => "→", "PageUp" => "PgUp", "PageDown" => "PgDn", "Space" => "Espaço", _ => Key };
        return mac ? (Ctrl ? "⌘" : "") + (Alt ? "⌥" : "") + (Shift ? "⇧" : "") + keyGlyph
                   : (Ctrl ? "Ctrl+" : "") + (Alt ? "Alt+" : "") + (Shift ? "Shift+" : "") + keyWin;
    }
}
