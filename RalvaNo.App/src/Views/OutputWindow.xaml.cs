using RalvaNo.App.Composite;
using RalvaNo.App.Services;
using RalvaNo.App.ViewModels;


using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
namespace RalvaNo.App.Views;

/// <summary>
/// Janela de saída em tela cheia no monitor escolhido (tocada no outro monitor/projetada).
/// </summary>
public partial class OutputWindow : Window
{
    private readonly MainViewModel _vm;
    private readonly GpuOutputScreen _screen; // a saída de verdade, na GPU

    /// <summary>
    /// Builds the output once and then keeps it in step with the view model's canvas, output
    /// settings and test card events.
    /// </summary>
    public OutputWindow(MainViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;

        // A saída de verdade, na GPU: o mesmo programa do console.
        _screen = new GpuOutputScreen(this, CpuPicture, GpuScreen, 1280, true);
        _screen.Show(vm.Switcher.ProgramCompositor, vm.Switcher.ProgramFrames);
        ApplyLayout();
        ApplyTestCard();

        // A canvas change resizes the program, so the GPU output is refreshed and the slice layout
        // gets the new canvas size.
        vm.CanvasChanged += () => { _screen.Refresh(); ApplyLayout(); };
        vm.OutputSettingsChanged += () =>
        {
            ApplyLayout();
            if (IsVisible) Reposition();
        };
        vm.PropertyChanged += (_, e) =>
        {
            // O test card mudou: reaplica.
            if (e.PropertyName == nameof(MainViewModel.LedTestCard)) ApplyTestCard();
        };

        // Fullscreen sem borda real, no canto do monitor destino.
        SourceInitialized += (_, _) => Reposition();
        // Placement runs at several points because the window size can still change after the
        // handle is created and after the first frame.
        Loaded += (_, _) => Reposition();
        ContentRendered += (_, _) => Reposition();
        // Esc ou o atalho de alternar a saída desliga o output; em SLAVE só avisa que a saída segue o master.
        PreviewKeyDown += (_, e) =>
        {
            // Esc and the user's ToggleOutput chord act the same way, so the output can always be
            // left even if the shortcut has been remapped.
            if (e.Key == Key.Escape
                || (Shortcuts.ChordOf(e) is { } toggleChord && Shortcuts.Current.Command(toggleChord) == "ToggleOutput"))
            {
                // A slave does not turn its own output off, because the output follows the master.
                if (_vm.Sync.IsSlave) _vm.StatusText = "SLAVE: a saída acompanha o master (" + _vm.Sync.PartnerName + ").";
                else _vm.IsOutputActive = false;
                e.Handled = true;
            }
        };
    }

    /// <summary>Só fecha de verdade quando o app encerra.</summary>
    public bool AllowClose { get; set; }

    /// <summary>Mostra e reposiciona no monitor (após o 1º frame a altura pode variar).</summary>
    public void ShowOutput()
    {
        // Placing the window both before and after Show keeps it from flashing at the default
        // position and corrects a height that changed during Show.
        Reposition();
        Show();
        Reposition();
    }

    /// <summary>Esconde a janela de saída se estiver visível.</summary>
    public void Deactivate()
    {
        if (IsVisible) Hide();
    }

    /// <summary>
    /// The monitor picked in the view model wins; the saved device name in the project settings is
    /// used only when nothing is selected.
    /// </summary>
    public void Reposition()
    {
        var monitor = MonitorService.ChooseOutput(_vm.SelectedMonitor?.DeviceName
                                                  ?? _vm.Project.Settings.Output.MonitorDeviceName);
        MonitorService.PlaceWindow(this, monitor, _vm.OutputTopmost);
        Topmost = _vm.OutputTopmost;
    }

    private void ApplyLayout()
    {
        var layout = _vm.LedLayout;
        _screen.Layout = layout;
        // The canvas size is set here so the slices map from canvas coordinates to screen
        // coordinates.
        Sliced.ScreenLayout = layout;
        Sliced.CanvasWidth = RalvaNo.Core.Models.CompositeCanvas.Current.Width;
        Sliced.CanvasHeight = RalvaNo.Core.Models.CompositeCanvas.Current.Height;
        // Com layout LED a imagem fatiada substitui a Picture; sem layout, só a Picture.
        Sliced.Visibility = layout is null ? Visibility.Collapsed : Visibility.Visible;
        Picture.Visibility = layout is null ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ApplyTestCard()
    {
        var tc = _vm.LedTestCard;
        // O slot do test card vai para a saída na GPU; a bitmap aparece por cima quando há test card.
        _screen.TestCard = tc?.Slot;
        TestCardPicture.Source = tc?.Bitmap;
        TestCardPicture.Visibility = tc == null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Closing is cancelled unless AllowClose is set, so the same window instance is reused for the
    /// whole session.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        if (!AllowClose)
        {
            e.Cancel = true; // "fecha" = só sair de tela cheia
        }

        base.OnClosing(e);
    }
}
