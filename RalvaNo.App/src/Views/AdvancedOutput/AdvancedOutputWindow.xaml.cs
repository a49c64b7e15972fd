using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RalvaNo.App.Composite;
using RalvaNo.App.Services;
using RalvaNo.App.ViewModels;
using RalvaNo.Core.Models;

namespace RalvaNo.App.Views.AdvancedOutput;

/// <summary>The multi-monitor composition editor: the arrangement tree, the Input and
/// Output stages, the live composed preview and the inspector over
/// <see cref="AdvancedOutputViewModel"/>. Closing the window disposes its ViewModel.</summary>
public partial class AdvancedOutputWindow : Window
{
    /// <summary>Width of the live program preview.</summary>
    public const int ProgramPreviewWidth = 2560;

    private readonly AdvancedOutputViewModel _vm;
    private readonly Func<string, bool, bool>? _run;
    private bool _quiet;

    public AdvancedOutputWindow(AdvancedOutputViewModel vm, Func<string, bool, bool>? run = null)
    {
        InitializeComponent();
        _vm = vm;
        _run = run;
        DataContext = vm;

        // The app's keyboard runs in the preview phase, so the shortcuts work from
        // anywhere in the window.
        PreviewKeyDown += OnPreviewKeyDown;
        PreviewKeyUp += OnPreviewKeyUp;
        // Leaving the window forgets a held Space.
        Deactivated += (_, _) => InputStage.SpaceHeld = OutputStage.SpaceHeld = false;

        // The preview opens once the window is loaded.
        Loaded += (_, _) => OpenProgram();
    }

    public AdvancedOutputViewModel ViewModel => _vm;
    /// <summary>
    /// Any index other than 1 counts as the Input stage.
    /// </summary>
    internal RectStage ShownStage =>
        Tabs.SelectedIndex == 1 ? OutputStage : InputStage;

    /// <summary>Focuses the given screen in the editor.</summary>
    public void Select(OutputScreenId screen) => _vm.Select(screen);

    /// <summary>Gives the composited preview its presenter, unless it already has one.</summary>
    private void OpenProgram()
    {
        // A presenter already set is kept, so a second Loaded does not build another; with no
        // Program there is no preview.
        if (_vm.Frames is null && _vm.Program is { } program)
            _vm.Frames = new FramePresenter(program, Dispatcher, ProgramPreviewWidth);
    }

    // Stage edits: the Input stage moves the slice's input area, the Output stage its window.
    private void OnInputRectEdited(object sender, StageRectEventArgs e) =>
        _vm.SetSliceRect(e.Index, e.Rect, output: false);

    /// <summary>
    /// Output-stage edits set the slice's output window.
    /// </summary>
    private void OnOutputRectEdited(object sender, StageRectEventArgs e) =>
        _vm.SetSliceRect(e.Index, e.Rect, output: true);

    private void OnStageSelection(object sender, int index) => _vm.SelectSliceAt(index);

    // The stages' Delete / Ctrl+D gestures run the arrangement commands.
    private void OnStageDelete(object sender, EventArgs e) => _vm.RemoveSliceCommand.Execute(null);
    private void OnStageDuplicate(object sender, EventArgs e) => _vm.DuplicateSliceCommand.Execute(null);

    /// <summary>Keeps the selected tree node in view.</summary>
    private void OnTreeSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (TreeList.SelectedItem is { } node)
            TreeList.ScrollIntoView(node);
    }

    // Inspector numerics: commit on Enter and on focus loss.
    private void OnFieldKeyDown(object sender, KeyEventArgs e)
    {
        // Only text boxes tagged with a NumberField take part; other text boxes keep their normal
        // Enter handling.
        if (e.Key != Key.Enter || sender is not TextBox { Tag: NumberField field })
            return;
        (sender as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        field.Commit();
        e.Handled = true;
    }

    private void OnFieldLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is not TextBox { Tag: NumberField field })
            return;
        (sender as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        field.Commit();
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // A key another handler already took is left alone, so shortcuts never run twice.
        if (e.Handled) return;
        // An Alt chord arrives as Key.System; unwrap it to the real key.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var modifiers = Keyboard.Modifiers;
        var focused = Keyboard.FocusedElement;

        // Holding Space pans the displayed stage; the displayed stage follows the tab.
        if (ShownStage.SpaceHeld && key == Key.Space ||
            StageZoom.HoldsSpace(e, focused, ShownStage))
        {
            // Set on the shown stage only; the key-up handler clears both stages in case the tab
            // changed meanwhile.
            ShownStage.SpaceHeld = true;
            e.Handled = true;
            return;
        }

        // A key while a text field or combo box has focus stays with it, except the
        // function keys F1 - F24.
        var fieldKeyed = key is >= Key.F1 and <= Key.F24;
        // The F-key exception lets function-key shortcuts run even while typing in an inspector
        // field.
        if (focused is TextBox or PasswordBox or ComboBox && !fieldKeyed)
            return;
        // A focused stage runs its own gestures.
        if (focused is RectStage && RectStage.IsStageKey(key, modifiers))
            return;

        // The tree's own slice gestures: bare Delete removes, Ctrl+D duplicates,
        // through the same commands the toolbar buttons use.
        if (TreeList.IsKeyboardFocusWithin && (
                key == Key.Delete && modifiers == ModifierKeys.None ||
                key == Key.D && modifiers == ModifierKeys.Control))
        {
            // Both gestures reach here only with the tree focused; anywhere else they fall through
            // to the shortcut table.
            if (key == Key.Delete)
                _vm.RemoveSliceCommand.Execute(null);
            else
                _vm.DuplicateSliceCommand.Execute(null);
            e.Handled = true;
            return;
        }

        // Without a runner only Space panning and the tree's Delete / Ctrl+D work; no shortcut
        // lookup happens.
        if (_run is null)
            return;
        // Bare navigation and editing keys stay with their routed handlers.
        if (modifiers == ModifierKeys.None && key is Key.Tab or Key.Escape or Key.Space
            or Key.PageUp or Key.PageDown or Key.End or Key.Home
            or Key.Left or Key.Up or Key.Right or Key.Down or Key.Delete)
            return;
        var chord = Shortcuts.ChordOf(e);
        if (chord is not { } shortcut
            || Shortcuts.Current.Command(shortcut) is not { } commandName)
            return;
        // The runner's result decides whether the key is marked handled, so a shortcut it declines
        // keeps routing to the focused control; e.IsRepeat lets it tell auto-repeat from a fresh
        // press.
        e.Handled = _run(commandName, e.IsRepeat);
    }

    // Releasing Space ends the pan on both stages - the displayed one may have changed
    // since the key went down.
    private void OnPreviewKeyUp(object sender, KeyEventArgs e)
    {
        // Only a Space that actually started a pan is swallowed; a Space release with no pan held
        // routes on normally.
        if (e.Key != Key.Space || (!InputStage.SpaceHeld && !OutputStage.SpaceHeld))
            return;
        InputStage.SpaceHeld = OutputStage.SpaceHeld = false;
        e.Handled = true;
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    /// <summary>The discard confirmation: true when there is nothing unapplied, the
    /// editor is read-only, or the operator agrees.</summary>
    internal bool ConfirmDiscard() => !_vm.IsDirty || _vm.IsReadOnly ||
        MessageBox.Show(this,
            "Descartar as alterações da Saída avançada que não foram aplicadas?",
            "Saída avançada", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    /// <summary>Closes without the discard prompt.</summary>
    internal void CloseQuietly()
    {
        // Set before Close so OnClosing sees it during this same call.
        _quiet = true;
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // A quiet close skips the prompt; otherwise a refusal cancels the close and the ViewModel
        // stays alive, since OnClosed never runs.
        if (!_quiet && !ConfirmDiscard())
        {
            e.Cancel = true;
            return;
        }
        base.OnClosing(e);
    }

    // Closing disposes the ViewModel.
    protected override void OnClosed(EventArgs e)
    {
        // Disposed after the close is final, so a cancelled close leaves the ViewModel usable.
        _vm.Dispose();
        base.OnClosed(e);
    }
}

/// <summary>A slice rectangle edit on a stage.</summary>
public sealed class StageRectEventArgs(int index, PixelRect rect, bool final) : EventArgs
{
    public int Index { get; } = index;
    public PixelRect Rect { get; } = rect;
    public bool Final { get; } = final;
}
