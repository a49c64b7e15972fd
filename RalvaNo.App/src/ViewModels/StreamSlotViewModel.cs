using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalvaNo.App.Services;
using RalvaNo.App.Views;
using RalvaNo.Core.Models;
using RalvaNo.Media.Streaming;

namespace RalvaNo.App.ViewModels;

/// <summary>
/// Um dos streams do menu GRAVAR. Cada um encapsula a própria <see cref="FfmpegSession"/>, com seu destino RTMP
/// e a chave da própria stream. Estado, cronômetro e reconexão são independentes: a queda de um não mexe nos
/// outros. Esta classe fala de um stream só: iniciar, parar, religar.
/// </summary>
public sealed partial class StreamSlotViewModel : ObservableObject
{
    private readonly EncodingViewModel _owner;
    private FfmpegSession? _session;

    public StreamSlotViewModel(EncodingViewModel owner, int index)
    {
        _owner = owner;
        Index = index;
    }

    public int Index { get; }

    /// <summary>A configuração deste stream, lida das configurações do dono.</summary>
    public StreamSettings Config => _owner.Settings.Streams[Index];

    /// <summary>
    /// Index is zero-based; slot 0 with no name shows as "Stream 1".
    /// </summary>
    public string Name => string.IsNullOrWhiteSpace(Config.Name) ? $"Stream {Index + 1}" : Config.Name;

    /// <summary>Uma linha descrevendo o stream: plataforma, áudio e placa (se houver).</summary>
    public string Detail => Config.IsConfigured ? Config.Service + " · " + AudioMixerViewModel.BusName(Config.AudioBus) + Via(" · ") : "não configurado";

    /// <summary>
    /// When the adapter id is set but no display name is stored, a generic label stands in.
    /// </summary>
    private string Via(string lead) => string.IsNullOrEmpty(Config.NetworkAdapter) ? string.Empty : lead + (string.IsNullOrWhiteSpace(Config.NetworkAdapterName) ? "placa escolhida" : Config.NetworkAdapterName);

    /// <summary>O título do item no menu GRAVAR: símbolo do estado, nome e o que está acontecendo.</summary>
    public string MenuText => (IsLive ? "● " : IsReconnecting ? "↻ " : "○ ") + Name + " — " + StateText;

    /// <summary>O resumo do stream em uma linha, para os diálogos: "Stream 1 há 01:32".</summary>
    public string LiveSummary => IsLive ? $"{Name} há {EncodingViewModel.Fmt(Elapsed)}" : $"{Name} (reconectando)";

    /// <summary>Força a atualização dos rótulos que dependem do nome e da configuração.</summary>
    public void RefreshLabels()
    {
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Detail));
        OnPropertyChanged(nameof(MenuText));
    }

    /// <summary>Liga ou desliga este stream. Parar pede confirmação antes de derrubar a transmissão.</summary>
    [RelayCommand]
    public async Task Toggle()
    {
        // Reconnecting counts as on air, so Toggle asks for confirmation and stops the retry loop
        // instead of starting a second session.
        if (IsLive || IsReconnecting)
        {
            if (!ConfirmStopWindow.Ask($"PARAR {Name.ToUpperInvariant()}?", LiveSummary,
                    $"Quem está assistindo este stream deixa de receber o vídeo.", "PARAR TRANSMISSÃO", "Continuar transmitindo")) return;
            await StopAsync();
        }
        else
        {
            if (!Config.IsConfigured)
            {
                System.Windows.MessageBox.Show($"{Name}: configure o servidor RTMP e a chave em ⚙ Gravação e streaming.", "Peldetec Studio", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
            await StartAsync();
        }
    }

    private bool _busy;
    private CancellationTokenSource? _reconnect;
    private string LastError { get; set; } = string.Empty;

    /// <summary>Esperas entre as tentativas de reconexão, em segundos: intervalos crescentes, para a rede ter
    /// tempo de voltar.</summary>
    private static readonly int[] RetryDelaysSec = { 2, 5, 10 };

    [ObservableProperty] private bool _isLive;
    [ObservableProperty] private bool _isReconnecting;
    [ObservableProperty] private string _stateText = "parado";
    [ObservableProperty] private TimeSpan _elapsed;

    /// <summary>
    /// Inicia este stream, se a configuração permite. <c>interactive</c> diz se pode abrir diálogos; sem ele,
    /// os problemas viram linha de status.
    /// </summary>
    public async Task StartAsync(bool interactive = true)
    {
        // _busy blocks a second start while one is connecting or a stop is awaiting ffmpeg;
        // calling while live does nothing.
        if (_busy || IsLive) return;

        // Mesma chave, duas conexões: a plataforma derruba a mais antiga no mesmo segundo — e o ffmpeg que cai
        // reconecta, e derruba o outro de volta. Vale para todo stream no ar ou se reconectando.
        var clash = _owner.Streams.FirstOrDefault(o => !ReferenceEquals(o, this) && (o.IsLive || o.IsReconnecting)
            && string.Equals(o.Config.Target, Config.Target, StringComparison.OrdinalIgnoreCase));
        if (clash is not null)
        {
            _owner.StatusText = $"{Name} usa a mesma chave de {clash.Name}: cada stream precisa da sua.";
            if (interactive)
                System.Windows.MessageBox.Show($"{Name} usa o mesmo servidor e a mesma chave de {clash.Name}, que já está no ar. Cada stream precisa da sua chave: com a mesma, a plataforma derruba um quando o outro conecta.",
                    "Peldetec Studio", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // Preflight fills prepared with the shared command; without interactive it must report
        // problems without dialogs.
        if (!_owner.Preflight(out var prepared, interactive)) return;

        // _busy is set only after the clash and preflight checks, so an early return never leaves
        // it stuck on.
        _busy = true;
        SetState(false, false, "conectando…");
        var ok = await TryStartAsync(prepared);
        _busy = false;

        if (!ok)
        {
            SetState(false, false, "parado");
            if (interactive) System.Windows.MessageBox.Show($"{Name}: não foi possível iniciar a transmissão.\n\n{EncodingViewModel.Tail(LastError)}",
                "Peldetec Studio", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            else _owner.StatusText = $"{Name}: não foi possível iniciar a transmissão ({EncodingViewModel.Hint(LastError)}).";
        }
    }

    /// <summary>
    /// Sobe o ffmpeg deste stream: um alvo RTMP, áudio e placa próprios. Parte do comando completo do preparo já
    /// feito e só substitui a saída e o áudio. Devolve se o próprio ffmpeg confirmou estar de pé.
    /// </summary>
    private async Task<bool> TryStartAsync(EncodingViewModel.Prepared pre)
    {
        string? addr = null;
        // With no adapter chosen, addr stays null and ffmpeg uses the system's default route; a
        // chosen adapter with no address fails before ffmpeg is launched.
        if (!string.IsNullOrEmpty(Config.NetworkAdapter))
        {
            addr = NetworkAdapters.AddressOf(Config.NetworkAdapter);
            if (addr is null)
            {
                LastError = $"A placa de rede “{(string.IsNullOrWhiteSpace(Config.NetworkAdapterName) ? Config.NetworkAdapter : Config.NetworkAdapterName)}” não está conectada. Conecte-a, ou escolha outra (ou “Automática”) em ⚙ Gravação e streaming.";
                return false;
            }
        }

        var session = new FfmpegSession(pre.Ffmpeg, pre.Make(Config.Target, Config.BitrateKbps, Config.AudioBus, addr));
        session.Progress += p => System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
        {
            // Progress is marshalled with BeginInvoke, so a late event from a session already
            // replaced or stopped can still arrive; it must not overwrite the timer or status of
            // the current one.
            if (!ReferenceEquals(_session, session)) return; // veio de uma sessão que já não é a atual
            Elapsed = p.Elapsed;
            StateText = $"no ar {EncodingViewModel.Fmt(p.Elapsed)} · {p.Bitrate} · {EncodingViewModel.Describe(session)}" +
                   (p.DroppedFrames > 0 ? $" · {p.DroppedFrames} quadros perdidos" : string.Empty);
            OnPropertyChanged(nameof(MenuText));
            _owner.RefreshStreamState();
        }));
        session.Failed += (code, err) => System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => OnDropped(session, code, err)));

        try { await session.StartAsync(); }
        catch (Exception ex) { LastError = ex.Message; session.Dispose(); return false; }

        // The session becomes current only after ffmpeg confirms it started; a session that threw
        // is disposed and never assigned, so its events are ignored by the identity checks.
        _session = session;
        SetState(true, false, "no ar");
        _owner.StatusText = $"{Name}: transmitindo para {Config.Service} com áudio {AudioMixerViewModel.BusName(Config.AudioBus)}{Via(" pela placa ")} ({EncodingViewModel.Describe(session)}){_owner.FrameSizeNote}";

        if (session.EncoderFellBack)
        {
            EncodingViewModel.Log($"{Name}: codificador {EncodingViewModel.EncoderName(_owner.Settings.Encoder)} indisponível, usando x264. Tentativas:\n{session.AttemptLog}", session);
            _owner.StatusText = $"{Name}: {EncodingViewModel.EncoderName(_owner.Settings.Encoder)} indisponível neste PC, usando x264 (motivo no log em %LOCALAPPDATA%\\RalvaNo\\logs).";
        }
        return true;
    }

    /// <summary>
    /// Este stream caiu: descarta esta sessão e tenta religar com a mesma configuração, com esperas crescentes,
    /// até conseguir ou até alguém parar. <paramref name="session"/> confere que a queda é desta transmissão, e
    /// não de uma que já começou no lugar dela.
    /// </summary>
    private async void OnDropped(FfmpegSession session, int code, string err)
    {
        // StopAsync clears _session before the old ffmpeg exits, so its failure event lands here
        // and must not start a reconnect loop after a deliberate stop.
        if (!ReferenceEquals(_session, session)) return; // chegou depois de parar, ou da queda anterior
        _session = null;
        session.Dispose();

        EncodingViewModel.Log($"{Name} caiu (código {code})", session);
        var hint = EncodingViewModel.Hint(err);
        // Each drop gets its own token source; StopAsync cancels whichever is stored in
        // _reconnect, which ends this loop at its next delay or check.
        var cts = new CancellationTokenSource();
        _reconnect = cts;

        SetState(false, true, "reconectando (" + hint + ")");
        _owner.StatusText = $"{Name}: a transmissão caiu ({hint}). Reconectando…";

        var attempt = 0;
        while (!cts.IsCancellationRequested)
        {
            // Index clamps at the last entry, so waits run 2, 5, 10, 10, 10… seconds; attempt 1
            // waits 2 s, attempt 4 and later wait 10 s each.
            var wait = RetryDelaysSec[Math.Min(attempt, RetryDelaysSec.Length - 1)];
            attempt++;
            StateText = $"reconectando em {wait} s (tentativa {attempt} · {hint})";
            OnPropertyChanged(nameof(MenuText));
            try { await Task.Delay(TimeSpan.FromSeconds(wait), cts.Token); }
            catch (OperationCanceledException) { break; }

            // Sem tentar conectar à toa quando o que falta já é visível antes da tentativa.
            if (!_owner.Preflight(out var prepared, interactive: false))
            {
                StateText = $"aguardando (tentativa {attempt})";
                OnPropertyChanged(nameof(MenuText));
                continue;
            }

            StateText = $"conectando (tentativa {attempt})…";
            OnPropertyChanged(nameof(MenuText));
            if (await TryStartAsync(prepared))
            {
                // Stopped while this attempt was connecting: take down the session that just came up.
                if (cts.IsCancellationRequested) { await StopAsync(); return; }
                // Only clear the field if it still holds this loop's token, so a newer reconnect
                // started meanwhile is not forgotten.
                if (ReferenceEquals(_reconnect, cts)) _reconnect = null;
                _owner.StatusText = $"{Name}: reconectado após {attempt} tentativa(s).";
                return;
            }
            // The next status line shows the reason for the latest failed attempt rather than the
            // original drop.
            hint = EncodingViewModel.Hint(LastError);
        }
        if (ReferenceEquals(_reconnect, cts)) _reconnect = null;
    }

    public async Task StopAsync()
    {
        _reconnect?.Cancel();
        _reconnect = null;

        // _session is cleared and the state set to stopped before awaiting ffmpeg, so the UI
        // updates at once and handlers from this session see it as no longer current.
        var active = _session;
        _session = null;
        SetState(false, false, "parado");
        // When only reconnecting there is no session; cancelling the loop above is all that
        // stopping needs.
        if (active is null) return;

        _busy = true;
        // Dispose and clearing _busy run even if stopping throws, so the slot can be started
        // again.
        try { await active.StopAsync(); }
        finally { active.Dispose(); _busy = false; }
        _owner.StatusText = $"{Name}: transmissão encerrada.";
    }

    private void SetState(bool live, bool reconnecting, string text)
    {
        IsLive = live;
        IsReconnecting = reconnecting;
        StateText = text;
        // The timer only keeps its value while live; any other state shows zero.
        if (!live) Elapsed = TimeSpan.Zero;
        OnPropertyChanged(nameof(MenuText));
        _owner.RefreshStreamState();
    }
}
