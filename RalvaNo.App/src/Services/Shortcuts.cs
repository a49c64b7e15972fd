using System.Windows.Input;
using RalvaNo.Core.Models;

namespace RalvaNo.App.Services;

/// <summary>
/// O mapa de atalhos em vigor (os padrões + as mudanças do usuário, em AppSettings.Shortcuts) e a
/// tradução de uma tecla do WPF para <see cref="KeyChord"/>.
/// </summary>
public static class Shortcuts
{
    /// <summary>O id do comando Salvar (nameof(Shortcuts.Save) nos textos de status).</summary>
    public const string Save = ShortcutCommands.Save;

    public static ShortcutMap Current { get; private set; } = new(false, null);

    /// <summary>Teclas que não se reatribuem, como o diálogo de atalhos as lista.</summary>
    public static IReadOnlyList<string> FixedGroups { get; } =
    [
        "Esc: na janela da saída, desliga a saída; nos diálogos, cancela",
        "Espaço segurado sobre o palco: arrasta a vista (editores e saída avançada)",
        "Setas no palco do editor: movem a camada 1 px (com Shift, 10 px)",
        "↑ / ↓ numa caixa de corte: +1 / −1 px (com Shift, 10 px)",
        "Enter numa caixa de número: aplica o valor",
        "Na árvore da saída avançada: Delete apaga a fatia, Ctrl+D duplica",
    ];

    /// <summary>Troca o mapa; null volta a todos os padrões.</summary>
    public static void Load(IReadOnlyDictionary<string, string>? changes) => Current = new ShortcutMap(false, changes);

    /// <summary>Ctrl, Shift, Alt ou Windows sozinhos: ainda não formam um atalho.</summary>
    public static bool IsModifier(KeyEventArgs e) => RealKey(e) is Key.LeftCtrl or Key.RightCtrl
        or Key.LeftShift or Key.RightShift or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin;

    /// <summary>A combinação da tecla apertada, ou null se a tecla não pode ser atalho.</summary>
    public static KeyChord? ChordOf(KeyEventArgs e)
    {
        var key = RealKey(e);
        string? name = key switch
        {
            >= Key.A and <= Key.Z => ((char)('A' + (key - Key.A))).ToString(),
            >= Key.D0 and <= Key.D9 => ((char)('0' + (key - Key.D0))).ToString(),
            >= Key.NumPad0 and <= Key.NumPad9 => ((char)('0' + (key - Key.NumPad0))).ToString(),
            >= Key.F1 and <= Key.F12 => "F" + (key - Key.F1 + 1),
            Key.Enter => "Enter",
            Key.Escape => "Esc",
            Key.Space => "Space",
            Key.Delete => "Delete",
            Key.Back => "Backspace",
            Key.Up => "Up",
            Key.Down => "Down",
            Key.Left => "Left",
            Key.Right => "Right",
            Key.PageUp => "PageUp",
            Key.PageDown => "PageDown",
            Key.Home => "Home",
            Key.End => "End",
            Key.OemComma => ",",
            Key.OemPeriod or Key.Decimal => ".",
            Key.OemQuestion or Key.Divide => "/",
            Key.OemSemicolon => ";",
            Key.OemQuotes => "'",
            Key.OemOpenBrackets => "[",
            Key.OemCloseBrackets => "]",
            Key.OemPipe or Key.OemBackslash => "\\",
            Key.OemMinus or Key.Subtract => "-",
            Key.OemPlus => "=",
            Key.OemTilde => "`",
            _ => null,
        };
        if (name is null) return null;
        var mods = e.KeyboardDevice.Modifiers;
        return new KeyChord(name, mods.HasFlag(ModifierKeys.Control), mods.HasFlag(ModifierKeys.Shift), mods.HasFlag(ModifierKeys.Alt));
    }

    // Alt chords and F10 arrive as Key.System.
    private static Key RealKey(KeyEventArgs e) => e.Key == Key.System ? e.SystemKey : e.Key;
}
