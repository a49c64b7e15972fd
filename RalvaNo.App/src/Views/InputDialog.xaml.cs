/*
 * Modal text prompt: the caller passes title, prompt and starting text, which is selected on load,
 * then reads Value if DialogResult is true. Escape or Cancel closes with false.
 */
using System.Windows;
using System.Windows.Input;

namespace RalvaNo.App.Views;

public partial class InputDialog : Window
{
    public InputDialog(string title, string prompt, string? initial)
    {
        InitializeComponent();
        Title = title;
        Prompt.Text = prompt;
        Input.Text = initial;
        Loaded += (_, _) =>
        {
            Input.Focus();
            Input.SelectAll();
        };
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                DialogResult = false;
                Close();
            }
        };
    }

    /// <summary>
    /// Trimmed, so surrounding spaces never reach the caller.
    /// </summary>
    public string Value => Input.Text.Trim();

    /// <summary>Permite OK com o campo vazio.</summary>
    public bool AllowEmpty { get; init; }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // Whitespace-only text counts as empty and leaves the dialog open.
        if (!AllowEmpty && string.IsNullOrWhiteSpace(Input.Text))
            return;

        DialogResult = true;
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
