using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using RalvaNo.App.Composite;
using RalvaNo.App.Services;
using RalvaNo.App.ViewModels;
using RalvaNo.Core.Models;

namespace RalvaNo.App.Views;

/// <summary>
/// Janela de uma saída auxiliar em tela cheia no monitor dela: multiview, um input ou o programa,
/// como o <see cref="AuxOutputViewModel"/> manda. Uma por saída ligada em monitor.
/// </summary>
public partial class AuxOutputWindow : Window
{
    private readonly MainViewModel _main;
    private readonly AuxOutputViewModel _aux;
    private readonly GpuOutputScreen _screen;

    public AuxOutputWindow(MainViewModel main, AuxOutputViewModel aux)
    {
        InitializeComponent();
        _main = main;
        _aux = aux;
        DataContext = aux;

        _screen = new GpuOutputScreen(this, CpuPicture, GpuScreen, GpuOutputScreen.TileWidth);
        ShowPicture();
        ApplyLayout();
        ApplyTestCard();

        aux.PictureChanged += ShowPicture;
        aux.PropertyChanged += OnAuxChanged;
        main.CanvasChanged += OnCanvasChanged;
        // A closed window is dropped for good (the next activation makes a new one), so it lets go
        // of the view models' events and of its screen.
        Closed += (_, _) =>
        {
            aux.PictureChanged -= ShowPicture;
            aux.PropertyChanged -= OnAuxChanged;
            main.CanvasChanged -= OnCanvasChanged;
            _screen.Dispose();
        };

        SourceInitialized += (_, _) => Reposition();
        Loaded += (_, _) => Reposition();
        ContentRendered += (_, _) => Reposition();
        // Esc desliga esta saída; em SLAVE só avisa que a saída segue o master.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            if (_main.Sync.IsSlave) _main.StatusText = "SLAVE: a saída acompanha o master (" + _main.Sync.PartnerName + ").";
            else _aux.IsActive = false;
            e.Handled = true;
        };
    }

    /// <summary>Só fecha de verdade quando a saída desliga ou o app encerra.</summary>
    public bool AllowClose { get; set; }

    /// <summary>Mostra e reposiciona no monitor da saída.</summary>
    public void ShowOutput()
    {
        Reposition();
        Show();
        Reposition();
    }

    private void Reposition()
    {
        var monitor = MonitorService.ChooseOutput(_aux.SelectedMonitor?.DeviceName);
        MonitorService.PlaceWindow(this, monitor, _aux.Topmost);
        Topmost = _aux.Topmost;
    }

    /// <summary>The view model swapped its picture: the screen follows (a null picture is left as it was).</summary>
    private void ShowPicture()
    {
        if (_aux.PictureCompositor is { } compositor && _aux.Frames is { } frames) _screen.Show(compositor, frames);
    }

    private void OnCanvasChanged()
    {
        _screen.Refresh();
        ApplyLayout();
    }

    private void OnAuxChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(AuxOutputViewModel.Layout): ApplyLayout(); break;
            case nameof(AuxOutputViewModel.TestCard): ApplyTestCard(); break;
            case nameof(AuxOutputViewModel.SelectedMonitor) or nameof(AuxOutputViewModel.Topmost):
                if (IsVisible) Reposition();
                break;
        }
    }

    private void ApplyLayout()
    {
        var layout = _aux.Layout;
        _screen.Layout = layout;
        Sliced.ScreenLayout = layout;
        Sliced.CanvasWidth = CompositeCanvas.Current.Width;
        Sliced.CanvasHeight = CompositeCanvas.Current.Height;
        // Com fatias a imagem fatiada substitui a Picture.
        Sliced.Visibility = layout is null ? Visibility.Collapsed : Visibility.Visible;
        Picture.Visibility = layout is null ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ApplyTestCard()
    {
        var card = _aux.TestCard;
        _screen.TestCard = card?.Slot;
        TestCardPicture.Source = card?.Bitmap;
        TestCardPicture.Visibility = card is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Closing is refused unless AllowClose is set: Esc and the toggle turn the output off instead.</summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        if (!AllowClose) e.Cancel = true;
        base.OnClosing(e);
    }
}
