/*
 * Summary panel for the active composition, whose master fader commits its value when the drag
 * ends.
 */
using System.Windows.Controls;
using RalvaNo.App.ViewModels;

namespace RalvaNo.App.Views;

/// <summary>Monitorização do Compositor: painel de resumo da composição ativa.</summary>
public partial class CompositionMonitorView : UserControl
{
    public CompositionMonitorView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Reaches the composition through MainViewModel; if either is null, the release does nothing.
    /// </summary>
    private void OnMasterReleased(object sender,
        System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        => (DataContext as MainViewModel)?.CompositionUi?.CommitFaders();
}
