using System;
using System.Windows;
using System.Windows.Controls;

namespace RalvaNo.App.Views;

/// <summary>
/// Duas cartas de modo (RalvaNo / ProLume), reutilizáveis; a escolha sai pelo evento <c>Chosen</c>.
/// </summary>
public partial class ProjectModeCards : UserControl
{
    /// <summary>
    /// Emits only the fixed strings "RalvaNo" and "ProLume", which the hosting dialog stores as its
    /// Mode.
    /// </summary>
    public ProjectModeCards()
    {
        InitializeComponent();
    }

    /// <summary>"RalvaNo" ou "ProLume" na escolha.</summary>
    public event Action<string>? Chosen;

    private void OnRalvaNo(object sender, RoutedEventArgs e) => Chosen?.Invoke("RalvaNo");

    private void OnProLume(object sender, RoutedEventArgs e) => Chosen?.Invoke("ProLume");
}
