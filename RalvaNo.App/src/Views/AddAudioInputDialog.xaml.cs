/*
 * Lets the user pick one audio endpoint: render devices for loopback or capture devices, depending
 * on the checked tab. The chosen endpoint is exposed through Selected when the dialog returns
 * true.
 */
using System.Windows;
using RalvaNo.Media.Audio;

namespace RalvaNo.App.Views;

public partial class AddAudioInputDialog : Window
{
    public AudioEndpointInfo? Selected { get; private set; }

    public AddAudioInputDialog()
    {
        InitializeComponent();
        Refresh();
    }

    private void Refresh()
    {
        // The list is rebuilt on every tab switch or refresh, and the first item is preselected so
        // OK works immediately.
        List.ItemsSource = LoopbackTab.IsChecked == true
            ? AudioDeviceCatalog.Render()
            : AudioDeviceCatalog.Capture();
        if (List.Items.Count > 0) List.SelectedIndex = 0;
    }

    private void OnTab(object sender, RoutedEventArgs e)
    {
        var showLoopback = sender == LoopbackTab;
        LoopbackTab.IsChecked = showLoopback;
        CaptureTab.IsChecked = !showLoopback;
        Refresh();
    }

    private void OnRefresh(object sender, RoutedEventArgs e) => Refresh();

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // OK with nothing selected does nothing and leaves the dialog open.
        if (List.SelectedItem is not AudioEndpointInfo endpoint) return;
        Selected = endpoint;
        DialogResult = true;
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
}
