/*
 * Lists every shortcut command by group and rebinds one at a time. Clicking a row's key button
 * puts that row into capture mode, and the next usable key press becomes its chord. Each change is
 * written into the user settings, saved, and loaded back into Shortcuts.Current, and then every
 * row is redrawn from that map. _capturing is the only state shared between the handlers, and
 * Refresh always clears it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RalvaNo.App.Services;
using RalvaNo.Core.Models;


using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
namespace RalvaNo.App.Views;

/// <summary>
/// Editor de atalhos: clique na tecla de um comando e aperte a nova combinação. Se outro comando
/// usava essa tecla, ele a perde e o diálogo avisa. As mudanças ficam nas configurações do usuário.
/// </summary>
public partial class ShortcutsWindow : Window
{
    /// <summary>
    /// The row waiting for a new key. When it is null, key presses only go to the close check.
    /// </summary>
    private Row? _capturing;
    /// <summary>
    /// One Row per command, built once. Refresh updates these same objects, so the grouped lists
    /// bound to them update through property change notifications.
    /// </summary>
    private readonly List<Row> _rows = ShortcutCommands.All.Select(c => new Row(c.Id, c.Group, c.Label)).ToList();

    public ShortcutsWindow()
    {
        InitializeComponent();
        // Os comandos, agrupados.
        CommandGroups.ItemsSource = _rows.GroupBy(r => r.Group)
            .Select(g => new RowGroup(g.Key, g.ToList())).ToList();
        GroupsList.ItemsSource = Shortcuts.FixedGroups;
        Refresh();
        // A preview handler on the window sees each key before the focused control does, such as
        // the button that was just clicked.
        PreviewKeyDown += OnKey; // a janela inteira pega a tecla
    }

    /// <summary>
    /// Ends any capture and rewrites every row from the current map. Rows without keys show "sem
    /// atalho".
    /// </summary>
    private void Refresh()
    {
        _capturing = null;
        var map = Shortcuts.Current;
        foreach (var row in _rows)
        {
            var keys = map.Display(row.Id);
            row.Keys = keys is { Length: > 0 } ? keys : "sem atalho";
            row.IsCustom = map.IsCustom(row.Id);
            row.IsCapturing = false;
        }
        // Reset-all is enabled only while the settings hold at least one override.
        ResetAllButton.IsEnabled = App.Settings.Shortcuts is { Count: > 0 };
    }

    private void OnPickKey(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: Row row })
        {
            return;
        }

        // Refresh runs first, so a row left capturing from an earlier click goes back to its keys
        // before this row starts capturing.
        Refresh();
        _capturing = row;
        row.IsCapturing = true;
        row.Keys = "aperte a tecla…";
        StatusLine.Text = "Nova tecla para “" + row.Label + "”: aperte a combinação (Esc cancela).";
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        if (_capturing is { } row)
        {
            e.Handled = true;
            // A modifier pressed alone is swallowed, so Ctrl then K can be pressed in sequence
            // without ending the capture.
            if (Shortcuts.IsModifier(e))
            {
                return;
            }

            // Only plain Esc cancels. Esc with Ctrl, Shift or Alt goes on to the checks below.
            if (Shortcuts.ChordOf(e) is { Key: "Esc" } esc && !esc.Ctrl && !esc.Shift && !esc.Alt)
            {
                Refresh();
                StatusLine.Text = string.Empty;
                return;
            }

            // A null chord means this key has no shortcut form. Capture stays on.
            if (Shortcuts.ChordOf(e) is not { } chord)
            {
                StatusLine.Text = "Essa tecla não pode ser um atalho. Aperte outra (Esc cancela).";
                return;
            }

            // Teclas reservadas do Windows: a atribuição não acontece, a entrada fica como estava
            // e o diálogo diz o que aconteceu.
            if (ShortcutMap.Reserved(chord, Shortcuts.Current.Mac))
            {
                StatusLine.Text = chord.Display(Shortcuts.Current.Mac) + " é do Windows. Aperte outra (Esc cancela).";
                return;
            }

            // Assign ends with Refresh, which also ends the capture.
            Assign(row.Id, chord);
            return;
        }

        // Esc ou o próprio atalho de ajuda fecham o diálogo.
        if (e.Key == Key.Escape
            || (Shortcuts.ChordOf(e) is { } closeChord
                && Shortcuts.Current.Command(closeChord) == "Help"))
        {
            // This branch runs only when nothing is capturing, so Esc during a capture never
            // closes the window.
            Close();
            e.Handled = true;
        }
    }

    /// <summary>Atribui a tecla ao comando; se outro comando a usava, ele a perde e o diálogo avisa.</summary>
    private void Assign(string id, KeyChord? chord)
    {
        // The call returns the new override set and the id of the command that lost this chord, if
        // any. The order matters: Save, then Load, then Refresh, so the rows and the status text
        // below read the updated map.
        var (override_, took) = ShortcutMap.Assign(false, App.Settings.Shortcuts, id, chord);
        App.Settings.Shortcuts = override_;
        SettingsService.Save(App.Settings);
        Shortcuts.Load(override_);
        Refresh();

        var keys = Shortcuts.Current.Display(id);
        var line = keys.Length > 0
            ? $"“{ShortcutCommands.Find(id)?.Label}” agora é {keys}."
            : $"“{ShortcutCommands.Find(id)?.Label}” ficou sem atalho.";
        // For example, if the chord moved from command A to command B, the line says B's new keys,
        // then A's remaining keys or that A has none.
        if (took is not null)
        {
            var left = Shortcuts.Current.Display(took);
            line += $" “{ShortcutCommands.Find(took)?.Label}” usava essa tecla e ficou {(left.Length > 0 ? "só com " + left : "sem atalho")}.";
        }
        StatusLine.Text = line;
    }

    private void OnResetOne(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: Row row })
        {
            Assign(row.Id, null); // o padrão volta
        }
    }

    private void OnResetAll(object sender, RoutedEventArgs e)
    {
        // Null clears every override. After Refresh, reset-all is disabled because the Shortcuts
        // setting is null.
        App.Settings.Shortcuts = null;
        SettingsService.Save(App.Settings);
        Shortcuts.Load(null);
        Refresh();
        StatusLine.Text = "Todos os atalhos voltaram a ser os que o programa traz.";
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    public sealed partial class Row : ObservableObject
    {
        /// <summary>
        /// Keys starts empty, and Refresh fills it in. Keys, IsCustom and IsCapturing are generated
        /// observable properties that the row template binds to.
        /// </summary>
        public Row(string id, string group, string label)
        {
            Id = id;
            Group = group;
            Label = label;
            Keys = string.Empty;
        }

        public string Id { get; }
        public string Group { get; }
        public string Label { get; }
        [ObservableProperty] private string _keys;
        [ObservableProperty] private bool _isCustom;
        [ObservableProperty] private bool _isCapturing;
    }

    public sealed record RowGroup(string Title, IReadOnlyList<Row> Rows);
}
