using System.Windows;
using System.Windows.Threading;
using RalvaNo.App.Services;

namespace RalvaNo.App.Views;

/// <summary>
/// Janela de identificação do telão: um número grande dentro da área de exibição,
/// enquanto o operador o aponta na tela que vai usar como telão (Selecionar telão…).
/// Não-interativa, sem foco, topmost.
/// </summary>
public partial class IdentifyWindow : Window
{
    public IdentifyWindow(MonitorInfo monitor)
    {
        InitializeComponent();
        // Index is zero-based; users see numbers starting at 1.
        Number.Text = (monitor.Index + 1).ToString();
        Label.Text = monitor.DisplayName;

        // Placed twice: once when the handle exists, before first show, and again on Loaded so the
        // final size and position stick.
        SourceInitialized += (_, _) => MonitorService.PlaceWindow(this, monitor, identify: true);
        Loaded += (_, _) => MonitorService.PlaceWindow(this, monitor, identify: true);

        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        // Closes itself after 3 seconds; the timer is stopped first so it can't tick again.
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            Close();
        };
        timer.Start();
    }
}
