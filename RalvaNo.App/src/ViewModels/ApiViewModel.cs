/*
 * Drives the toolbar controls for the external control API: the enabled flag and the HTTP and TCP
 * ports are seeded from AppSettings, and Apply writes them back, saves the settings and re-runs
 * Start. Start either stops the host or opens both ports and reports the result. Ticking the
 * enabled box applies at once, and Shutdown disposes the host when the app closes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalvaNo.App.Services;
using RalvaNo.App.Services.VmixApi;
using System.Windows.Threading;

namespace RalvaNo.App.ViewModels;

/// <summary>Controles da API do vMix no toolbar: ligar/desligar e portas.</summary>
public sealed partial class ApiViewModel : ObservableObject
{
    private readonly VmixApiHost _host;
    private readonly AppSettings _settings;

    [ObservableProperty] private bool _enabled;
    [ObservableProperty] private int _httpPort = 8088;
    [ObservableProperty] private int _tcpPort = 8099;
    [ObservableProperty] private string _statusText = "API desligada.";

    public ApiViewModel(MainViewModel main, AppSettings settings, Dispatcher dispatcher)
    {
        _settings = settings;
        _host = new VmixApiHost(main, dispatcher);
        // Backing fields are set directly so the generated change hooks, above all
        // OnEnabledChanged calling Apply, do not fire during construction and resave the settings.
        _httpPort = settings.ApiHttpPort;
        _tcpPort = settings.ApiTcpPort;
        _enabled = settings.ApiEnabled;
    }

    /// <summary>Aplica o estado salvo na inicialização.</summary>
    public void Start()
    {
        if (!Enabled)
        {
            _host.Stop();
            StatusText = "API desligada.";
            return;
        }
        // The status shows the host's error when it has one, otherwise the ports and the local
        // addresses, with "?" when none are found.
        _host.Start(HttpPort, TcpPort);
        var ips = string.Join(", ", VmixApiHost.LocalAddresses());
        StatusText = _host.Error is { } e
            ? "Falha ao abrir as portas: " + e
            : $"Ouvindo em HTTP {HttpPort} e TCP {TcpPort} · IPs deste PC: {(ips.Length == 0 ? "?" : ips)}";
    }

    [RelayCommand]
    public void Apply()
    {
        _settings.ApiEnabled = Enabled;
        // The saved ports are clamped to 1..65535, so 0 is stored as 1 and 70000 as 65535.
        _settings.ApiHttpPort = Math.Clamp(HttpPort, 1, 65535);
        _settings.ApiTcpPort = Math.Clamp(TcpPort, 1, 65535);
        SettingsService.Save(_settings);
        Start();
    }

    /// <summary>Fecha as portas (encerramento do app).</summary>
    public void Shutdown() => _host.Dispose();

    /// <summary>Alternar o checkbox já aplica (liga/desliga na hora).</summary>
    partial void OnEnabledChanged(bool value) => Apply();
}
