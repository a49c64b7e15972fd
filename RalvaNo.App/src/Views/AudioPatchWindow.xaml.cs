using System.Windows;
using RalvaNo.App.ViewModels;

namespace RalvaNo.App.Views;

/// <summary>
/// Patch de áudio de uma entrada: mostra os detalhes da entrada e permite
/// renomeá-la.
/// </summary>
public partial class AudioPatchWindow : Window
{
    private readonly InputViewModel _input;

    public AudioPatchWindow(InputViewModel input)
    {
        InitializeComponent();
        _input = input;
        DataContext = input;
        NameBox.Text = input.Name;
        // Any runtime error is appended after the details, joined with " · ".
        Info.Text = input.Detail + (input.Runtime.Error != null ? " · " + input.Runtime.Error : string.Empty);
    }

    // Renomeia a entrada ao sair do campo de nome e ao fechar.
    private void OnNameChanged(object sender, RoutedEventArgs e) => _input.Rename(NameBox.Text);
    /// <summary>
    /// Renames again on close, so text typed without leaving the field is still applied.
    /// </summary>
    private void OnClose(object sender, RoutedEventArgs e)
    {
        _input.Rename(NameBox.Text);
        Close();
    }
}
