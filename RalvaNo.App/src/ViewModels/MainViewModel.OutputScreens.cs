using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalvaNo.App.Composite;
using RalvaNo.App.Services;
using RalvaNo.App.Sync;
using RalvaNo.Core.Models;
using RalvaNo.Core.Sync;
using RalvaNo.Media.Compose;
using RalvaNo.Media.Gpu;
using RalvaNo.Media.Ndi;

namespace RalvaNo.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, ICompositionHost, ILed3DSource, IAdvancedOutputHost
{
    internal static bool SameLayout(ScreenLayout? a, ScreenLayout? b)
    {
        // Two null layouts count as equal; one null and one not never do.
        if (a is null || b is null)
            return a is null && b is null;
        return a.DesignWidth == b.DesignWidth
            && a.DesignHeight == b.DesignHeight
            && a.Slices.SequenceEqual(b.Slices);
    }

    /// <summary>
    /// Hashes the same fields SameLayout compares, in the same order, so equal layouts give equal
    /// hashes.
    /// </summary>
    internal static int LayoutHash(ScreenLayout layout)
    {
        var hash = new HashCode();
        hash.Add(layout.DesignWidth);
        hash.Add(layout.DesignHeight);
        foreach (var slice in layout.Slices)
            hash.Add(slice);
        return hash.ToHashCode();
    }

    internal void RebuildLayouts()
    {
        var output = Project.Settings.Output;
        var led = ScreenLayout.From(output.Slices, output.ScreenWidth, output.ScreenHeight);
        // LedLayout is replaced only on a real change so OutputSettingsChanged fires only then;
        // aux layouts and the notifications below are refreshed every time.
        var ledChanged = !SameLayout(led, LedLayout);
        if (ledChanged)
            LedLayout = led;
        foreach (var aux in AuxOutputs)
            aux.RebuildLayout();
        UpdateLedDestination();
        UpdateCanvasInfo();
        UpdateOutputStatus();
        NotifyLedScreen();
        if (ledChanged)
            OutputSettingsChanged?.Invoke();
        OutputsChanged?.Invoke();
        NotifyLed3D();
    }

    // Regerá as telas de todas as Saídas DEPOIS da composição (as regiões
    // dependem dos códigos/ângulos dos inputs), mesmo sem mudanças na área de
    // saída: as Saídas "Input X" passam a mostrar o input daquela posição
    private void ReloadAuxScreens()
    {
        foreach (var aux in AuxOutputs)
        {
            // Extra outputs look up their own settings by Id; a missing entry or a null ExtraAux
            // list skips that output rather than loading defaults.
            var settings = aux.IsExtra
                ? Project.Settings.ExtraAux?.FirstOrDefault(x => x?.Id == aux.Id)
                : Project.Settings.Aux;
            if (settings is not null)
                aux.ReloadScreen(settings);
        }
    }

    // Nota não vazia quando o master não dá o feito ao slave (avisa em vez de
    // tocar sem brilhar); null quando não há slave ligado, folga cedida ou o
    // master tem o feito
    // Thread: UI
    internal string? RefuseOutputFeature(string feature)
    {
        var sync = Sync;
        // With no connected partner nothing is refused, so a feature is never blocked just because
        // sync is off.
        if (sync is not { Status.Connected: true })
            return null;
        var missing = SyncFeatures.Missing(new[] { feature }, sync.Status.PartnerFeatures);
        return missing.Count > 0
            ? SyncFeatures.PartnerLacksText(sync.PartnerName, sync.Status.PartnerApp, missing)
            : null;
    }

    internal void OutputScreensChanged()
    {
        if (ActiveNdiScreens().Any())
        {
            // The timer is created lazily and reused; the countdown is reset only when it was
            // stopped, so repeated screen changes do not keep forcing new scans.
            _outputsTimer ??= NewOutputsTimer();
            if (!_outputsTimer.IsEnabled)
            {
                _failoverCountdown = 0;
                _outputsTimer.Start();
            }
            // An immediate tick clears or sets failover without waiting up to a second for the
            // first timer tick.
            FailoverTick();
        }
        else
        {
            _outputsTimer?.Stop();
        }
    }

    private DispatcherTimer NewOutputsTimer()
    {
        var timer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher) { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) =>
        {
            UpdateOutputStatus();
            foreach (var aux in AuxOutputs)
            {
                if (aux.IsNdi)
                    aux.UpdateStatus();
            }
            FailoverTick();
        };
        return timer;
    }

    /// <summary>
    /// Yields the LED's NDI screen first, then each aux output that currently has an NDI screen; an
    /// empty sequence means no NDI output is live and the status timer can stop.
    /// </summary>
    private IEnumerable<NdiOutputScreen> ActiveNdiScreens()
    {
        if (_ledNdiScreen is not null)
            yield return _ledNdiScreen;
        foreach (var aux in AuxOutputs)
        {
            if (aux.NdiScreen is { } screen)
                yield return screen;
        }
    }

    // Auto-respawn do failover: a cada 5 s, lista as transmissões NDI e procura,
    // no host da parceira do sync, a que se chama igual à saída deste PC.
    // Thread: UI
    private void FailoverTick()
    {
        var screens = ActiveNdiScreens().ToList();
        if (screens.Count == 0)
            return;
        if (!AppSettings.NdiFailover || Sync is not { IsLinked: true } || string.IsNullOrEmpty(Sync.Status.PartnerAddress))
        {
            _failoverPartnerHost = null;
            foreach (var screen in screens)
                screen.SetFailover(null, null);
            return;
        }
        var host = Sync.PartnerHost;
        // The host comparison ignores case, matching ApplyFailover, so the same partner written
        // with different casing is not treated as a new pairing.
        if (!string.Equals(host, _failoverPartnerHost, StringComparison.OrdinalIgnoreCase))
        {
            // Mudou a parceira: outro par (antiga cai, nova considerada)
            _failoverPartnerHost = host;
            _failoverCountdown = 0;
            foreach (var screen in screens)
                screen.SetFailover(null, null);
        }
        // The countdown runs on the 1 s output timer, so resetting it to 5 below gives one
        // discovery snapshot every five ticks; a zero reset elsewhere forces the next tick to scan
        // at once. _failoverBusy keeps a slow scan from overlapping the next one.
        if (_failoverBusy || --_failoverCountdown > 0)
            return;
        _failoverCountdown = FailoverLookSeconds;
        _failoverBusy = true;
        // Discovery runs off the UI thread because the snapshot can block; when NDI is not
        // available it returns an empty list so ApplyFailover simply finds no match.
        _ = Task.Run(() => NdiRuntime.IsAvailable ? NdiDiscovery.Snapshot(0) : (IReadOnlyList<NdiDiscovery.Entry>)Array.Empty<NdiDiscovery.Entry>())
            .ContinueWith(t => _dispatcher.BeginInvoke(() =>
            {
                _failoverBusy = false;
                if (t.IsCompletedSuccessfully)
                    ApplyFailover(t.Result, host);
            }), TaskScheduler.Default);
    }

    // (chamado na UI)
    private void ApplyFailover(IReadOnlyList<NdiDiscovery.Entry> sources, string? host)
    {
        // Conditions are checked again because the partner or the setting may have changed while
        // the scan was running; a result for an old host is dropped.
        if (!AppSettings.NdiFailover || Sync is not { IsLinked: true } || !string.Equals(host, _failoverPartnerHost, StringComparison.OrdinalIgnoreCase))
            return;
        foreach (var screen in ActiveNdiScreens())
        {
            // "(OutN)" no fim + mesmo host: imune a prefixo (Out1 × Out15) e a 2 PCs com nomes iguais
            var match = sources.FirstOrDefault(e => e.Name.EndsWith("(" + screen.Name + ")", StringComparison.OrdinalIgnoreCase) && string.Equals(HostOf(e.Url), host, StringComparison.OrdinalIgnoreCase));
            // FirstOrDefault on a struct list yields a default entry with no name when nothing
            // matches, so an empty name means no partner feed; an existing failover is left as it
            // was.
            if (!string.IsNullOrEmpty(match.Name))
                screen.SetFailover(match.Name, match.Url);
        }
    }

    // Só o IP do url NDI (vem "host:porta"): null se a parceira estiver em v6
    // ("[fe80::..]:5963" — o NdiSender transmite por IPv4, não dá pra casar com o outro host)
    internal static string? HostOf(string? url)
    {
        // An IPv6 url is bracketed and has colons inside the address, so LastIndexOf(':') would
        // cut it wrongly; it returns null and never equals the partner host.
        if (string.IsNullOrWhiteSpace(url) || url.Contains('['))
            return null;
        var colon = url.LastIndexOf(':');
        return colon > 0 ? url[..colon] : url;
    }

    private void OnSyncPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(SyncViewModel.Status))
            return;
        // A parceira saiu, voltou, trocou o endereço ou o papel: o pareamento de
        // failover reavalia na hora (não espera o próximo tique dos 5 s)
        _failoverCountdown = 0;
        FailoverTick();
        var slave = IsSyncSlave;
        if (slave == _syncWasSlave)
            return;
        _syncWasSlave = slave;
        // Virou slave: os cartões da janela são do master (agora o espelho de
        // tela manda); volta a ser master: nada local para mostrar ali
        if (slave)
            ClearTestCards();
        SlaveChanged?.Invoke();
    }

    // Thread: UI
    private ScreenTestCard? CardOf(OutputScreenId id)
        => _identifyCards?.GetValueOrDefault(id) ?? _testCards.GetValueOrDefault(id);

    // (chamado na UI) deixa em cada saída o cartão que a representa e avisa a
    // janela, que se atualiza na hora (igual ao On Air)
    private void PushCards()
    {
        LedTestCard = CardOf(OutputScreenId.Led);
        foreach (var aux in AuxOutputs)
            aux.TestCard = CardOf(OutputScreenId.Aux(aux.Id));
        // The on-air flag also counts the program card and any identification card, not only
        // per-screen test cards.
        TestCardOnAir = ProgramTestCard || _testCards.Count > 0 || (_identifyCards?.Count > 0);
        TestCardsChanged?.Invoke();
    }

    // (chamado na UI) apaga cartão de saída e de identificação, se houver
    // Chamado também quando o LED vira slave do espelho de tela: os cartões
    // locais não podem atropelar o "slave" que já está no ar
    // Thread: UI
    internal void ClearTestCards()
    {
        // Só numa borda real para baixo: trocar de layout também passa por
        // aqui (via save de settings), e antes disso a composição da tela
        // lembrava de religar o cartão de teste
        var wasIdentifying = Identifying;
        EndIdentify();
        // Returns early when nothing was shown so a settings save that passes through here does
        // not raise TestCardsChanged for no reason.
        if (!wasIdentifying && _testCards.Count == 0 && _identifyCards is null
            && LedTestCard is null && AuxOutputs.All(a => a.TestCard is null))
        {
            return;
        }
        _testCards.Clear();
        _identifyCards = null;
        PushCards();
    }

    // Thread: UI
    void IAdvancedOutputHost.ShowTestCard(OutputScreenId screen, ScreenTestCard? card)
    {
        if (card is null)
            _testCards.Remove(screen);
        else if (!IsSyncSlave)
            _testCards[screen] = card;
        PushCards();
    }

    // (chamado na UI) religa/desliga os cartões de identificação, que ficam
    // redesenhados quando alguma saída religa, troca de tamanho (mudança de
    // resolução etc.) ou troca a mídia por/aberta
    public void SetIdentify(bool on)
    {
        if (on == Identifying)
            return;
        if (!on)
        {
            EndIdentify();
            _identifyCards = null;
            PushCards();
            StatusText = "Identificar saídas desligado.";
            return;
        }
        Identifying = true;
        RefreshIdentify(force: true);
        // Rede de segurança por tempo: as telas de NDI podem (re)criar a saída
        // sem passar pelo caminho de mídia (variante de vídeo trocando quando
        // a janela é mostrada), então uma checagem barata a cada 500 ms mantém
        // o cartão sempre em cima dela
        if (_identifyTimer is null)
        {
            _identifyTimer = new DispatcherTimer(DispatcherPriority.Normal, _dispatcher) { Interval = TimeSpan.FromSeconds(0.5) };
            _identifyTimer.Tick += (_, _) => RefreshIdentify();
        }
        _identifyTimer.Start();
        // Counted after RefreshIdentify has run, so it reflects the cards actually drawn; zero
        // means no output is on yet.
        var shown = _identifyCards?.Count ?? 0;
        StatusText = shown == 0
            ? "Identificar saídas: nenhuma saída está ligada (o número aparece quando uma ligar)."
            : $"Identificando {shown} saída(s) até clicar de novo em Identificar saídas.";
    }

    // Thread: UI
    private void EndIdentify()
    {
        _identifyTimer?.Stop();
        // Clearing the drawn key makes the next identify pass redraw even when the screen list is
        // unchanged.
        _identifyDrawnKey = "";
        Identifying = false;
    }

    // Thread: UI
    private List<(OutputScreenId Id, int Width, int Height, string Label, int Number)> IdentifyScreens()
    {
        var screens = new List<(OutputScreenId, int, int, string, int)>();
        if (IsOutputActive)
        {
            // LED ligado é sempre a janela do programa (o toggle é cortado na
            // troca de modo): monitor = tamanho do monitor, NDI = o feed no ar
            int width, height;
            if (!LedNdi)
            {
                width = SelectedMonitor?.Width ?? 0;
                height = SelectedMonitor?.Height ?? 0;
            }
            else
            {
                (width, height) = LedNdiSize;
            }
            var dest = LedNdi ? $"NDI '{LedNdiNameInUse}'" : SelectedMonitor is { } mon ? $"Monitor {mon.Index + 1}" : "sem monitor";
            screens.Add((OutputScreenId.Led, width, height, $"Saída (LED) · {dest}", 1));
        }
        foreach (var aux in AuxOutputs)
        {
            if (!aux.IsActive)
                continue;
            var (width, height) = aux.IsNdi ? aux.NdiSize : (aux.SelectedMonitor?.Width ?? 0, aux.SelectedMonitor?.Height ?? 0);
            var dest = aux.IsNdi ? $"NDI '{aux.NdiName}'" : aux.SelectedMonitor is { } mon ? $"Monitor {mon.Index + 1}" : "sem monitor";
            screens.Add((OutputScreenId.Aux(aux.Id), width, height, $"{aux.Title} · {dest}", aux.Number));
        }
        return screens;
    }

    // Chamado a cada 500 ms e a cada mudança de saída/tamanho/mídia: só
    // compara a lista (barato) e, se nada mudou, não mexe na exibição
    // Thread: UI
    private void RefreshIdentify(bool force = false)
    {
        if (!Identifying)
            return;
        var screens = IdentifyScreens();
        // The key covers id, size, label and number, so any change to one of them redraws the
        // cards; the 500 ms tick otherwise costs only this string.
        var key = string.Join(";", screens.Select(s => $"{s.Id.IsLed}|{s.Id.AuxId?.ToString() ?? "-"}|{s.Width}x{s.Height}|{s.Label}|{s.Number}"));
        if (!force && key == _identifyDrawnKey)
            return;
        _identifyDrawnKey = key;
        var cards = new Dictionary<OutputScreenId, ScreenTestCard>();
        try
        {
            foreach (var (id, width, height, label, number) in screens)
            {
                var (drawW, drawH) = ScreenTestCard.IdentifySize(width, height);
                cards[id] = ScreenTestCard.Render(new TestCardSpec(drawW, drawH, label, null, Array.Empty<string>(), number));
            }
        }
        catch (Exception ex)
        {
            // Nunca deixa um erro de render matar o tique do identificador (se
            // mataria em cascata os caminhos da composição que estão rodando)
            StatusText = $"Identificar saídas: {ex.Message}";
        }
        // After a render error the cards drawn so far are still published, so screens rendered
        // before the failure keep their number.
        _identifyCards = cards;
        PushCards();
    }

    // ---- Cartão de teste no programa (Saída Program) ----
    // (chamado na UI) liga/desliga o cartão de teste na Saída Program: um slate
    // nativo na resolução de composição que vira a capa da Saída Program e a da
    // Program da Mixagem. Desligado (padrão), cada multiview é a própria
    // composição do programa; nada muda na gravação nem na transmissão.
    [RelayCommand]
    private void ToggleProgramTestCard()
    {
        if (ProgramTestCard)
        {
            SetProgramTestCard(false);
            return;
        }
        if (IsSyncSlave)
        {
            StatusText = $"SLAVE: o cartão de teste acompanha o master ({Sync.PartnerName}).";
            return;
        }
        if (Encoding.IsRecording || Encoding.Streams.Any(s => s.IsLive || s.IsReconnecting))
        {
            if (MessageBox.Show("A gravação ou a transmissão está no ar e também vai mostrar o cartão de teste. Ligar mesmo assim?", "Cartão de teste no programa", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
            {
                return;
            }
        }
        SetProgramTestCard(true);
    }

    internal void SetProgramTestCard(bool on)
    {
        if (on == ProgramTestCard)
            return;
        ProgramTestCard = on;
        if (on)
        {
            // Acompanha a resolução da composição: refaz quando ela muda (e dá o
            // primeiro cartão, caso a composição nem tenha nascido ainda)
            CanvasChanged += MakeProgramCard;
            MakeProgramCard();
            StatusText = $"Cartão de teste no programa: {CompositeCanvas.Current.Width} × {CompositeCanvas.Current.Height}.";
        }
        else
        {
            CanvasChanged -= MakeProgramCard;
            Switcher.ProgramCompositor.Cover = null;
            _programCard?.Dispose();
            _programCard = null;
            StatusText = "Cartão de teste desligado: o programa voltou.";
        }
        PushCards();
    }

    // (chamado na UI) refaz o cartão com as medidas novas (ligação e troca de
    // resolução da composição)
    private void MakeProgramCard()
    {
        if (!ProgramTestCard)
            return;
        int width = CompositeCanvas.Current.Width, height = CompositeCanvas.Current.Height;
        // Nothing is rebuilt when the size is unchanged, so a repeated CanvasChanged does not
        // recreate the frames.
        if (_programCard is { } c && c.Card.Width == width && c.Card.Height == height)
            return;
        var card = new TestCardFrames(width, height);
        var layer = new CompositeLayer { Name = "Cartão de teste", Kind = LayerSourceKind.Pattern, Source = "card", Width = width, Height = height };
        var old = _programCard;
        _programCard = card;
        // The new card is installed as the cover before the old one is disposed, so the compositor
        // never reads from disposed frames.
        Switcher.ProgramCompositor.Cover = () => new LayerInput(layer, card.Frame());
        old?.Dispose();
    }

    internal IReadOnlyList<ChecklistOutput>? ChecklistOutputs()
    {
        var result = new List<ChecklistOutput>();
        if (LedNdi)
        {
            var screen = _ledNdiScreen;
            var (width, height) = screen?.Size ?? LedNdiSize;
            result.Add(new ChecklistOutput
            {
                Key = "led",
                Title = "Saída do LED",
                Active = IsOutputActive && _ledNdiScreen is not null,
                Ndi = true,
                NdiName = LedNdiNameInUse,
                NdiError = _ledNdiError ?? _ledNdiScreen?.Error,
                Width = width,
                Height = height,
                Fps = OutputFrameRate.Fps,
                Connections = _ledNdiScreen?.Connections ?? 0,
            });
        }
        foreach (var aux in AuxOutputs)
        {
            var line = aux.ChecklistLine();
            if (line is not null)
                result.Add(line);
        }
        // Null rather than an empty list when no output has a checklist line.
        return result.Count > 0 ? result : null;
    }

    int IAdvancedOutputHost.ProgramWidth => CompositeCanvas.Current.Width;
    int IAdvancedOutputHost.ProgramHeight => CompositeCanvas.Current.Height;
    double IAdvancedOutputHost.ProgramFps => OutputFrameRate.Fps;
    bool IAdvancedOutputHost.IsSlave => IsSyncSlave;
    bool IAdvancedOutputHost.GpuOn => GpuDevice.Current is not null;
    ProgramCompositor IAdvancedOutputHost.Program => Switcher.ProgramCompositor;
    // Thread: UI
    bool IAdvancedOutputHost.Confirm(string title, string text)
        => MessageBox.Show(text, title, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes;

    // Thread: UI
    IReadOnlyList<MonitorChoice> IAdvancedOutputHost.MonitorChoices
        => Monitors.Select(m => new MonitorChoice(m.DeviceName, m.DisplayName)).ToList();
    // Thread: UI
    string? IAdvancedOutputHost.MonitorOf(OutputScreenId screen)
        => screen.IsLed
            ? SelectedMonitor?.DeviceName
            : AuxOutputs.FirstOrDefault(a => OutputScreenId.Aux(a.Id) == screen)?.SelectedMonitor?.DeviceName;
    // Thread: UI
    void IAdvancedOutputHost.SetMonitor(OutputScreenId screen, string deviceName)
    {
        // Monitor some da lista (desligado/removido etc.): ignora
        var monitor = Monitors.FirstOrDefault(m => m.DeviceName == deviceName);
        if (monitor is null)
            return;
        if (screen.IsLed)
            SelectedMonitor = monitor;
        else if (AuxOutputs.FirstOrDefault(a => OutputScreenId.Aux(a.Id) == screen) is { } target)
            target.SelectedMonitor = monitor;
    }

    /// <summary>
    /// Four aux outputs plus the LED make five outputs, matching the "Saída 5" limit in the message
    /// below.
    /// </summary>
    bool IAdvancedOutputHost.CanAddScreen => AuxOutputs.Count < MaxAuxOutputs;
    // Thread: UI
    string? IAdvancedOutputHost.AddScreen()
    {
        if (!((IAdvancedOutputHost)this).CanAddScreen)
            return "Até a Saída 5: não há mais saídas para criar.";
        AddAuxOutput();
        // The newly added output is taken to be the last in the list and starts as a program
        // output.
        if (AuxOutputs.LastOrDefault() is { } added)
            added.IsProgram = true;
        return null;
    }

    // Thread: UI
    bool IAdvancedOutputHost.CanRemoveScreen(OutputScreenId screen)
        => AuxOutputs.FirstOrDefault(a => OutputScreenId.Aux(a.Id) == screen) is { IsExtra: true };
    // Thread: UI
    string? IAdvancedOutputHost.RemoveScreen(OutputScreenId screen)
    {
        var target = AuxOutputs.FirstOrDefault(a => OutputScreenId.Aux(a.Id) == screen);
        if (target is not { IsExtra: true })
            return "A Saída (LED) e a Saída 2 ficam sempre: só saem as saídas criadas a mais.";
        RemoveAuxOutputCommand.Execute(target);
        return null;
    }

    // Thread: UI
    IReadOnlyList<OutputScreenModel> IAdvancedOutputHost.ScreenModels()
    {
        var ledMonitor = SelectedMonitor;
        var models = new List<OutputScreenModel>
        {
            new(OutputScreenId.Led, 1, "Saída (LED)", OutputScreenKeys.Of(Project.Settings.Output), true, null,
                ledMonitor?.Width ?? 0, ledMonitor?.Height ?? 0,
                ledMonitor is null ? null : $"Monitor {ledMonitor.Index + 1}", IsOutputActive),
        };
        foreach (var aux in AuxOutputs)
        {
            var monitor = aux.SelectedMonitor;
            models.Add(new OutputScreenModel(
                OutputScreenId.Aux(aux.Id), aux.Number, aux.Title, aux.ScreenKeys, aux.IsProgram,
                aux.IsProgram ? null : aux.IsInputMode ? "Um input" : "Multiview",
                monitor?.Width ?? 0, monitor?.Height ?? 0,
                monitor is null ? null : $"Monitor {monitor.Index + 1}", aux.IsActive));
        }
        return models;
    }
}
