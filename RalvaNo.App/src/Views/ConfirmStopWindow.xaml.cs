using System.Windows;

namespace RalvaNo.App.Views;

/// <summary>
/// Pergunta antes de tirar do ar a saída que a outra máquina está usando.
/// </summary>
public partial class ConfirmStopWindow : Window
{
    private ConfirmStopWindow()
    {
        InitializeComponent();
        Title = "Peldetec Studio";
        // Default focus on the keep button means a stray Enter never takes the output off air.
        Loaded += (_, _) => KeepButton.Focus();
    }

    /// <summary>Janela modal centralizada na principal: true = tirar do ar.</summary>
    public static bool Ask(string title, string detail, string note, string stopLabel, string keepLabel)
    {
        var window = new ConfirmStopWindow();
        window.TitleText.Text = title;
        window.DetailText.Text = detail;
        window.NoteText.Text = note;
        window.StopButton.Content = stopLabel;
        window.KeepButton.Content = keepLabel;

        var main = Application.Current?.MainWindow;
        // An owner is only set when the main window is visible; otherwise the dialog opens
        // unowned.
        if (main is not null && main.IsVisible) window.Owner = main;
        // O Topmost do owner nem sempre segura este pop-up: o diálogo nasceria atrás da
        // janela principal e o clique pareceria ignorado.
        window.Topmost = true;

        // Closing the window without choosing returns null, which counts as keeping the output on
        // air.
        return window.ShowDialog() == true;
    }

    private void OnStop(object sender, RoutedEventArgs e) => DialogResult = true;
    private void OnKeep(object sender, RoutedEventArgs e) => DialogResult = false;
}
