/*
 * Shows media items in a list with the first one preselected. OK closes with a true dialog result
 * only when an item is selected, Cancel closes with false, and Selected reads the current list
 * selection.
 */
using RalvaNo.App.ViewModels;

using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
namespace RalvaNo.App.Views;

/// <summary>Escolha uma mídia/efeito numa lista curta.</summary>
public partial class PickItemDialog : Window
{
    public PickItemDialog(IEnumerable<MediaItemViewModel> items)
    {
        InitializeComponent();
        // The sequence is enumerated once into a list, so the items shown and the index set on the
        // next line refer to the same fixed list.
        List.ItemsSource = items.ToList();
        List.SelectedIndex = 0;
    }

    /// <summary>Item escolhido (confirmado com OK) ou null.</summary>
    public MediaItemViewModel? Selected => List.SelectedItem as MediaItemViewModel;

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // With nothing selected, for example on an empty list, OK does nothing and the dialog
        // stays open.
        if (Selected is null)
        {
            return;
        }

        DialogResult = true;
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
