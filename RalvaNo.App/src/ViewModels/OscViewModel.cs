using System.Globalization;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalvaNo.App.Services;
using RalvaNo.App.Services.Osc;
using RalvaNo.App.Services.VmixApi;

namespace RalvaNo.App.ViewModels;

/// <summary>
/// Estado e comando do adaptador OSC, mantidos fora do <see cref="MainViewModel"/>: ele ouve desde a inicialização (antes de existir
/// janela) e precisa sobreviver à primeira abertura do Programa.
/// </summary>
public sealed partial class OscViewModel : ObservableObject
{
    public const string Off = "OSC desligado.";

    [ObservableProperty] private bool _enabled;
    [ObservableProperty] private int _port = 7000;
    [ObservableProperty] private string _feedbackHost = string.Empty;
    [ObservableProperty] private int _feedbackPort = 7001;
    // O estado real do servidor, atualizado a cada 1 s.
    [ObservableProperty] private string _statusText = Off;

    private readonly OscHost _host;
    private readonly AppSettings _settings;
    private readonly DispatcherTimer _status;

    public OscViewModel(MainViewModel main, AppSettings settings, Dispatcher dispatcher)
        : this(new MainOscApp(main), settings, dispatcher) { }

    /// <summary>
    /// Construtor dos testes: recebe a ponte já pronta, sem precisar de um <see cref="MainViewModel"/>
    /// (que puxa áudio/captura).
    /// </summary>
    public OscViewModel(IOscApp app, AppSettings settings, Dispatcher dispatcher, Action<string>? log = null)
    {
        _settings = settings;
        _host = new OscHost(app, dispatcher, log);
        _port = settings.OscPort;
        _feedbackHost = settings.OscFeedbackHost ?? string.Empty;
        _feedbackPort = settings.OscFeedbackPort;
        _enabled = settings.OscEnabled;
        _status = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = TimeSpan.FromSeconds(1) };
        _status.Tick += (_, _) => RefreshStatus();
    }

    public OscHost Host => _host;

    /// <summary>Sobe o servidor conforme o que está guardado. Chamar uma vez terminada a inicialização.</summary>
    public void Start()
    {
        // Disabled path stops the host even if it was never started, so Start can be called
        // repeatedly to settle into the stored state.
        if (!Enabled)
        {
            _host.Stop();
            _status.Stop();
            StatusText = Off;
            return;
        }
        // A blank or whitespace-only feedback host is passed as null, the same rule Apply uses
        // when persisting it.
        _host.Start(Port, string.IsNullOrWhiteSpace(FeedbackHost) ? null : FeedbackHost.Trim(), FeedbackPort);
        // O rodapé só vale enquanto o estado é vivo; sem servidor rodando o temporizador não tem por que rodar.
        if (_host.IsRunning) _status.Start();
        else _status.Stop();
        RefreshStatus();
    }

    /// <summary>
    /// Toggling the switch saves and restarts immediately, without waiting for the Apply command.
    /// </summary>
    partial void OnEnabledChanged(bool value) => Apply();

    [RelayCommand]
    public void Apply()
    {
        // Out-of-range ports are clamped before saving, e.g. 0 becomes 1 and 70000 becomes 65535.
        Port = Math.Clamp(Port, 1, 65535);
        FeedbackPort = Math.Clamp(FeedbackPort, 1, 65535);
        _settings.OscEnabled = Enabled;
        _settings.OscPort = Port;
        _settings.OscFeedbackHost = string.IsNullOrWhiteSpace(FeedbackHost) ? null : FeedbackHost.Trim();
        _settings.OscFeedbackPort = FeedbackPort;
        SettingsService.Save(_settings);
        Start();
    }

    public void Shutdown()
    {
        _status.Stop();
        _host.Dispose();
    }

    /// <summary>
    /// When disabled, the host status is not consulted at all and the footer always reads Off.
    /// </summary>
    private void RefreshStatus() => StatusText = Enabled ? Describe(_host.Status(), DateTime.UtcNow) : Off;

    /// <summary>
    /// O que mostrar no rodapé. Com o servidor rodando, o erro de retorno vira só um aviso a mais.
    /// O tempo desde a última mensagem ajuda a distinguir "ninguém manda" de um pacote que não chega.
    /// </summary>
    public static string Describe(OscStatus s, DateTime nowUtc)
    {
        // Not running with no error is reported as Off; an error means the bind attempt failed.
        if (!s.Running)
            return s.Error is { } e ? $"Falha ao abrir a porta UDP {Int(s.Port)}: {e} (outro programa já usa essa porta?)" : Off;

        var text = $"Ouvindo em UDP {Int(s.Port)} · {Int(s.Destinations)} {(s.Destinations == 1 ? "destino" : "destinos")} de retorno";
        if (s.FeedbackError is { } f) text += " · " + f;
        if (s.LastAddress is { } a)
        {
            // Elapsed time comes from the caller's clock so the text can be built
            // deterministically.
            text += " · última: " + a + " há " + Ago(nowUtc - s.LastAtUtc);
            if (s.LastResult is { } r) text += " (" + r + ")";
        }
        return text;
    }

    private static string Ago(TimeSpan t)
    {
        // Negative spans clamp to 0; 59 s gives "59 s", 61 s gives "1 min", 7200 s gives "2 h",
        // with truncation not rounding.
        var v = Math.Max(0L, (long)t.TotalSeconds);
        return v < 60 ? Int(v) + " s" : v < 3600 ? Int(v / 60) + " min" : Int(v / 3600) + " h";
    }

    // Culture fixa: o número no rodapé é parte do diagnóstico.
    private static string Int(long v) => v.ToString(CultureInfo.InvariantCulture);
}

/// <summary>
/// Liga o <see cref="OscHost"/> ao <see cref="MainViewModel"/>: a parte que o OscHost enxerga é só a composição.
/// </summary>
internal sealed class MainOscApp : IOscApp
{
    private readonly MainViewModel _main;
    public MainOscApp(MainViewModel main) => _main = main;
    public RalvaNo.Core.Api.ICompositionControl Control => _main.Composition;
    public bool IsSlave => _main.Sync?.IsSlave == true;
    public RalvaNo.Core.Api.CompositionApiSnapshot Snapshot() => VmixState.CompositionSnapshot(_main);
    public void CommitPending() => _main.Composition.CommitPending();
}
