using System.Windows.Controls;
using RalvaNo.App.ViewModels;

namespace RalvaNo.App.Views;

/// <summary>Painel de parâmetros do Compositor.</summary>
public partial class CompositionInspectorView : UserControl
{
    public CompositionInspectorView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Enter no campo de nome confirma e devolve o foco à grade: fica o atalho do botão de
    /// renomear (F2) para outros canais, e os atalhos da grade voltam a valer direto.
    /// Captura no túnel, antes do TextBox engolir o Enter.
    /// </summary>
    private void OnNameKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key is not (System.Windows.Input.Key.Enter or System.Windows.Input.Key.Return))
            return;

        // Marking the key handled keeps the TextBox from also processing Enter after the
        // tunnelling handler has committed the name.
        e.Handled = true;
        (sender as System.Windows.Controls.TextBox)
            ?.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)
            ?.UpdateSource();
        // With no subscriber, focus is cleared instead, so Enter still leaves the field.
        if (FocusGridRequested is { } handler) handler();
        else System.Windows.Input.Keyboard.ClearFocus();
    }

    /// <summary>Foco pedido pelo atalho (F2): o painel sabe para onde devolver depois do Enter.</summary>
    public event System.Action? FocusGridRequested;

    /// <summary>
    /// Faders commit once on thumb release rather than on every value change during the drag.
    /// </summary>
    private void OnFaderReleased(object sender,
        System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        => (DataContext as CompositionViewModel)?.CommitFaders();
}
