using System.Windows;

namespace RalvaNo.App.Views;

/// <summary>Diálogo de novo projeto: escolha do modo (RalvaNo ou ProLume).</summary>
public partial class NewProjectDialog : Window
{
    /// <summary>
    /// Setting DialogResult closes the dialog, so this only works when it is opened with
    /// ShowDialog; Mode stays null if the window is closed any other way.
    /// </summary>
    public NewProjectDialog()
    {
        InitializeComponent();
        Cards.Chosen += mode =>
        {
            Mode = mode;
            DialogResult = true;
            Close();
        };
    }

    /// <summary>"RalvaNo" ou "ProLume" quando OK.</summary>
    public string? Mode { get; private set; }
}
