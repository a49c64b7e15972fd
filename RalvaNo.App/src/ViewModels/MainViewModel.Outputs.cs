using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using RalvaNo.App;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalvaNo.App.CompositionMode;
using RalvaNo.App.Composite;
using RalvaNo.App.Services;
using RalvaNo.Core.Models;
using RalvaNo.Media.Audio;
using RalvaNo.Media.Engine;
using RalvaNo.Media.Ndi;

namespace RalvaNo.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, ICompositionHost, ILed3DSource, IAdvancedOutputHost
{
    [RelayCommand]
    public void MoveUp() => MoveSelected(-1);

    [RelayCommand]
    public void MoveDown() => MoveSelected(1);

    private void MoveSelected(int delta)
    {
        if (SelectedItem is null) return;
        int from = Items.IndexOf(SelectedItem);
        // Clamping keeps the first item from moving above the top and the last from moving past
        // the end; the early return below turns those cases into no-ops.
        int to = Math.Clamp(from + delta, 0, Items.Count - 1);
        if (to == from) return;
        Items.Move(from, to);
        // Items and Project.Items are kept in the same order: the view list is moved, then the
        // model entry is removed and reinserted at the same indices. Changing one without the
        // other would make them drift apart.
        Project.Items.RemoveAt(from);
        Project.Items.Insert(to, SelectedItem.Model);
        MarkDirty();
    }

    /// <summary>Drag and drop da grade: a posição vai para o programa na hora.</summary>
    public void MoveItem(MediaItemViewModel item, int targetIndex)
    {
        int from = Items.IndexOf(item);
        if (from < 0) return;
        // A drop past either end lands on the first or last position. An item that is not in the
        // list is ignored.
        targetIndex = Math.Clamp(targetIndex, 0, Items.Count - 1);
        if (targetIndex == from) return;
        Items.Move(from, targetIndex);
        Project.Items.RemoveAt(from);
        Project.Items.Insert(targetIndex, item.Model);
        MarkDirty();
    }

    [RelayCommand]
    public void ToggleGridView()
    {
        GridView = !GridView;
        Project.Settings.GridView = GridView;
    }


    /// <summary>Manda o item para o Preview se couber: Composição não mexe mais no Preview.</summary>
    public void PreviewItem(MediaItemViewModel value)
    {
        if (Switcher.CompositionActive) return;
        if (value.IsPreview && Switcher.Preview.Item == value) return;
        if (value.IsMissing)
        {
            StatusText = $"Arquivo não encontrado: {value.Path}";
            return;
        }
        Switcher.LoadPreview(value);
    }

    [RelayCommand]
    public void SelectNext()
    {
        if (Items.Count == 0) return;
        int index = SelectedItem is null ? -1 : Items.IndexOf(SelectedItem);
        // Min stops at the last item instead of wrapping around.
        SelectedItem = Items[Math.Min(index + 1, Items.Count - 1)];
    }

    [RelayCommand]
    public void SelectPrevious()
    {
        if (Items.Count == 0) return;
        // With nothing selected the start index is 1, so Max(0, 0) selects the first item, the
        // same way SelectNext starts from -1.
        int index = SelectedItem is null ? 1 : Items.IndexOf(SelectedItem);
        SelectedItem = Items[Math.Max(index - 1, 0)];
    }

    /// <summary>Duplo clique direto, e o caminho do Segue (auto-advance): carrega
    /// no preview e manda para o programa pelo default do projeto.</summary>
    public void DirectTake(MediaItemViewModel item)
    {
        if (item.IsMissing) return;
        if (Switcher.Preview.Item != item) Switcher.LoadPreview(item);
        if (DoubleClickTakes)
            Switcher.TakeDefault();
    }


    /// <summary>IN/OUT do preview atual vale para o item que está sendo pré-visualizado:
    /// o tempo é em milissegundos, o formato do
    /// projeto. Live não tem posição nem trim.</summary>
    [RelayCommand]
    public void SetInPoint()
    {
        var slot = Switcher.Preview;
        if (slot.Item is null || slot.IsLive) return;
        slot.Item.Model.InPoint = TimeSpan.FromMilliseconds(slot.PositionMs);
        // Setting IN at or after the current OUT clears OUT, where zero means no out point, so the
        // trim never ends up with OUT at or before IN.
        if (slot.Item.Model.HasOutPoint && slot.Item.Model.OutPoint <= slot.Item.Model.InPoint)
            slot.Item.Model.OutPoint = TimeSpan.Zero;
        slot.Item.RefreshFromModel();
        ApplyTrim(slot.Item);
        StatusText = $"Ponto de entrada de \"{slot.Item.Name}\": {slot.PositionText}";
        MarkDirty();
    }

    [RelayCommand]
    public void SetOutPoint()
    {
        var slot = Switcher.Preview;
        if (slot.Item is null || slot.IsLive || !slot.CanSeek) return;
        TimeSpan at = TimeSpan.FromMilliseconds(slot.PositionMs);
        // OUT must be strictly after IN. For example, with IN at 5000 ms and the playhead at 5000
        // ms, OUT is refused and the status text explains why.
        if (at <= slot.Item.Model.InPoint)
        {
            StatusText = "OUT precisa ser depois do IN.";
            return;
        }
        slot.Item.Model.OutPoint = at;
        slot.Item.RefreshFromModel();
        ApplyTrim(slot.Item);
        StatusText = $"Ponto de saída de \"{slot.Item.Name}\": {slot.PositionText}";
        MarkDirty();
    }

    [RelayCommand]
    public void ClearInPoint()
    {
        var slot = Switcher.Preview;
        if (slot.Item is null) return;
        slot.Item.Model.InPoint = TimeSpan.Zero;
        slot.Item.Model.OutPoint = TimeSpan.Zero;
        slot.Item.RefreshFromModel();
        ApplyTrim(slot.Item);
        // Both points are cleared, then the preview goes back to 0 ms, so it no longer sits inside
        // the removed trim.
        slot.Seek(0);
        StatusText = "Trim removido (IN/OUT).";
        MarkDirty();
    }

    private void ApplyTrim(MediaItemViewModel item)
    {
        var runtime = item.Runtime;
        // An OUT of 0 is passed when the item has no out point. A null runtime skips this step,
        // but the composition is still notified.
        runtime?.SetTrim((long)item.Model.InPoint.TotalMilliseconds,
            item.Model.HasOutPoint ? (long)item.Model.OutPoint.TotalMilliseconds : 0);
        Composition.ItemTrimChanged(item.Model.Id);
    }

    /// <summary>Clipe foi editado no editor single. Preview sempre lê do model na hora.</summary>
    public void ApplyClipEdit(MediaItemViewModel item)
    {
        item.RefreshFromModel();
        RefreshNextTexts();
        // Loop session-scoped, o editor aplica na hora.
        item.Loop = item.Model.Loop;
        ApplyTrim(item);
        // The runtime loop is set only when no deck is using the item; otherwise only the view
        // model's Loop changes here.
        if (item.DeckUsers == 0) item.Runtime?.SetLoop(item.Model.Loop);
        // Duração, cadência e texto mudaram: o tempo restante do input da tela precisa
        // ser remarcado, ou o progresso para no antigo, numa câmera falsa.
        if (Switcher.Preview.Item == item)
            Switcher.Preview.ResetCycle();
        if (Switcher.Program.Item == item)
            Switcher.Program.ResetCycle();
        MarkDirty();
    }

    /// <summary>Play/Pause pelo botão do card: age no primeiro
    /// monitor em que o item aparece, programa primeiro, e relata se agiu.</summary>
    private bool TogglePlayOnDeck(MediaItemViewModel item)
    {
        var sw = Switcher;
        // Program takes precedence, and only while it is not idle; otherwise the Preview is used.
        // Returns false when the item is on neither deck or that deck cannot seek.
        var slot = sw.Program.Item == item && !sw.IsProgramIdle ? sw.Program
                 : sw.Preview.Item == item ? sw.Preview : null;
        if (slot is null || !slot.CanSeek) return false;
        sw.TogglePlayPause(slot);
        item.IsInputPlaying = slot.IsPlaying;
        return true;
    }

    /// <summary>Crop/fit/zoom mudaram: a MESMA transição do crop único do v1.5.1,
    /// breve, a todos os monitores em que o item está, com o LED tocado.</summary>
    public void ApplyGeometryEdit(MediaItemViewModel item)
    {
        item.RefreshFromModel();
        var runtime = item.Runtime;
        if (runtime is not null)
            InputRuntimes.ApplyGeometry(runtime, item.Model);
        Composition.ItemGeometryChanged(item.Model.Id);
        MarkDirty();
    }

    /// <summary>Save e Apply do editor de composição: o model já mudou, chega
    /// texto e runtime novos, sem bind one-shot. Templates,
    /// overlays e sanitize rodam no AppliedNow aqui também.</summary>
    public void ApplyCompositeEdit(MediaItemViewModel item)
    {
        item.RefreshFromModel();
        RefreshNextTexts();
        SyncTimers();
        // The lazy-runtime flag is recomputed before ResetRuntime so the new runtime is created
        // with the current grid membership.
        item.LazyRuntime = WantsLazyRuntime(item, GridItemIds());
        item.ResetRuntime(_dispatcher);
        if (item.IsOverlay && item.Runtime is not null)
        {
            // Overlay do TY sobe com a composição: quadro vivo sempre na tela, e o decoder
            // já começa tocando. Se o item era o do Preview, LoadPreview abaixo
            // chama Resume de novo: idempotente.
            item.IsInputPlaying = true;
            item.Runtime.Resume();
        }
        RefreshOverlays();
        // LoadPreview runs after the runtime reset so the Preview picks up the new runtime rather
        // than the disposed one.
        if (Switcher.Preview.Item == item) Switcher.LoadPreview(item);
        Composition.ItemSourceChanged(item.Model.Id);
        MarkDirty();
    }

    [RelayCommand]
    private void TestTone()
    {
        Mixer.Engine.Ping(AudioBusId.Master, 0.12, 880, 0.063f);
        StatusText = "Toque de teste enviado para a saída MASTER (não vai para gravação nem stream).";
    }

    [RelayCommand]
    private void SelectMonitor(MonitorInfo monitor)
    {
        if (monitor is not null)
            SelectedMonitor = Monitors.FirstOrDefault(m => m.DeviceName == monitor.DeviceName) ?? monitor;
    }

    /// <summary>Releitura só do hardware (WM_DISPLAYCHANGE):
    /// conectar ou desconectar monitor atualiza a listagem e o destino do
    /// monitor, sem mexer em nada dos clipes, nem tirar cavalo do ar.</summary>
    public void RefreshMonitors()
    {
        string? current = SelectedMonitor?.DeviceName ?? Project.Settings.Output.MonitorDeviceName;
        // Captures the monitor each output had before the list is cleared; index i in claimed
        // matches AuxOutputs[i], so the list must be taken before anything reorders or removes
        // outputs.
        var claimed = AuxOutputs.Select(a => a.SelectedMonitor?.DeviceName).ToList();
        Monitors.Clear();
        foreach (var monitor in MonitorService.GetMonitors()) Monitors.Add(monitor);
        // Fallback order: the previously chosen device, then the first non-primary monitor, then
        // any monitor. The result is null when none are connected.
        SelectedMonitor = Monitors.FirstOrDefault(m => m.DeviceName == current)
                          ?? Monitors.FirstOrDefault(m => !m.IsPrimary)
                          ?? Monitors.FirstOrDefault();
        for (int i = 0; i < AuxOutputs.Count; i++)
            AuxOutputs[i].ReselectMonitor(claimed[i]);
    }

    private AuxOutputViewModel NewAuxOutput(Guid? id)
    {
        var aux = new AuxOutputViewModel(this, Switcher, _dispatcher, id)
        {
            Number = AuxOutputs.Count + 2,
        };
        // Number starts at 2 because 1 is the normal output; Renumber keeps this after removals.
        aux.ActivationChanged += active => AuxOutputActivationChanged?.Invoke(aux, active);
        AuxOutputs.Add(aux);
        AddAuxOutputCommand.NotifyCanExecuteChanged();
        return aux;
    }

    /// <summary>Cada saída extra cria sua própria cena (engine, mixer e composição); só a
    /// primeira, a tela de saída normal, costuma ser exibida em monitor. O número próprio
    /// fica no model: a conversão guarda "DownstreamKey" na cena da saída, pelo número da
    /// janela em vez de uma bandeira guardada em todo projeto.</summary>
    [RelayCommand(CanExecute = nameof(CanAddAuxOutput))]
    private void AddAuxOutput()
    {
        var aux = NewAuxOutput(Guid.NewGuid());
        aux.LoadFrom(new AuxOutputSettings());
        AuxOutputChanged();
        StatusText = $"{aux.Title} criada: escolha o monitor e o que ela mostra, e ligue.";
    }

    // A saída normal + 3 extras é o cap: com 4 saídas o botão some.
    private bool CanAddAuxOutput() => AuxOutputs.Count < MaxAuxOutputs;

    [RelayCommand]
    private void RemoveAuxOutput(AuxOutputViewModel? aux)
    {
        // The normal output is never removed; only extras that are still in the list are.
        if (aux is null || !aux.IsExtra || !AuxOutputs.Contains(aux)) return;
        string? removed = aux.Title;
        RemoveAuxOutputNow(aux);
        Renumber();
        AuxOutputChanged();
        StatusText = $"{removed} removida.";
    }

    private void RemoveAuxOutputNow(AuxOutputViewModel aux)
    {
        // The output is deactivated and shut down before it leaves the list, so nothing is left
        // running without an owner.
        aux.IsActive = false;
        aux.Shutdown();
        AuxOutputs.Remove(aux);
        AddAuxOutputCommand.NotifyCanExecuteChanged();
    }

    private void Renumber()
    {
        for (int i = 0; i < AuxOutputs.Count; i++)
            AuxOutputs[i].Number = i + 2;
    }

    /// <summary>As saídas completas do projeto: uma linha por janela ligada
    /// a cada projeto.campanha. Cada uma renderiza sua própria cena, mixer e NDI da
    /// mesma forma que a saída normal. Saídas faltando, na frente da mesma lista (ids novos):
    /// no máximo as três extras; fechadas saem (campanha não guarda controle).</summary>
    private void LoadExtraAuxOutputs(List<AuxOutputSettings>? list)
    {
        var wanted = new List<AuxOutputSettings>();
        foreach (var setting in list ?? [])
        {
            setting.Id ??= Guid.NewGuid();
            // At most three extras are kept; later rows and rows repeating an Id already taken are
            // dropped. A row without an Id gets a new one, written back into the setting itself.
            if (wanted.Count < 3 && wanted.All(w => w.Id != setting.Id))
                wanted.Add(setting);
        }
        // Some identity wins over row order: ready source mixers keep their slot.
        foreach (var stale in AuxOutputs.Where(a => a.IsExtra && wanted.All(w => w.Id != a.Id)).ToList())
            RemoveAuxOutputNow(stale);
        for (int i = 0; i < wanted.Count; i++)
        {
            var aux = AuxOutputs.FirstOrDefault(a => a.Id == wanted[i].Id) ?? NewAuxOutput(wanted[i].Id);
            int from = AuxOutputs.IndexOf(aux);
            // Slot 0 is the normal output, so the extras occupy indices 1..n in the order of the
            // saved list. Existing outputs are moved rather than recreated, so they keep their
            // state.
            if (from != i + 1) AuxOutputs.Move(from, i + 1);
        }
        Renumber();
        // LoadFrom runs only after Renumber, so every output already has its final Number when its
        // settings are applied.
        for (int i = 0; i < wanted.Count; i++)
            AuxOutputs[i + 1].LoadFrom(wanted[i]);
    }

    /// <summary>Qualquer mudança que a janela de Opções de saída fez numa saída completa
    /// (ligar, desligar, trocar a fonte, o posicionamento, o áudio): religa o que está na
    /// tela e bombeia o mixer no Auto. Qualquer campo é aplicado na hora, sem OK.</summary>
    internal void AuxOutputChanged()
    {
        NotifyAdvancedOutput();
        CollectAuxOutputs(Project.Settings);
        // ApplyRuntimePolicyAll, não AttachProgram: attach reseta o HasUsedDisplay de
        // qualquer uma das salvas (o mesmo bug que comia o Slide Stop, só que ao editar
        // uma saída).
        ApplyRuntimePolicyAll();
        MarkDirty();
        OutputsChanged?.Invoke();
    }

    /// <summary>As saídas completas para o projeto.campanha: o controle grava sempre, mas um
    /// projeto aberto com "campanha" responde a troca de saída na hora.</summary>
    internal void CollectAuxOutputs(ProjectSettings s)
    {
        Aux.CollectInto(s.Aux);
        var old = s.ExtraAux;
        var items = new List<AuxOutputSettings>();
        foreach (var aux in AuxOutputs)
        {
            if (!aux.IsExtra) continue;
            // The stored setting with the same Id is reused so fields that CollectInto does not
            // write survive. An empty list is saved as null.
            var setting = old?.FirstOrDefault(p => p is not null && p.Id == aux.Id) ?? new AuxOutputSettings();
            aux.CollectInto(setting);
            items.Add(setting);
        }
        s.ExtraAux = items.Count > 0 ? items : null;
    }

    /// <summary>Ids das saídas completas ligadas agora, estáveis entre execuções (cada uma
    /// guarda o seu): a conversão (ProjectService.ToCampaignV1Xml) marca as camadas de
    /// overlay e o desenho na tela que não chegam a elas.</summary>
    internal List<Guid>? ActiveExtraAuxIds()
    {
        var ids = AuxOutputs.Where(a => a.IsExtra && a.IsActive)
            .Select(a => a.Id!.Value)
            .ToList();
        return ids.Count > 0 ? ids : null;
    }

    private bool AnyAuxOutputActive() => AuxOutputs.Any(a => a.IsActive);

    /// <summary>Monitor para uma tela que acabou de ligar: um físico de preferência, e não
    /// o do LED nem o de outra tela que já está no ar.</summary>
    internal MonitorInfo? FreeMonitor(AuxOutputViewModel output)
    {
        // Com o LED por NDI nenhum monitor fica reservado para ele.
        string? led = LedNdi ? null : SelectedMonitor?.DeviceName;
        // Outputs sent over NDI hold no monitor, so they do not reserve one.
        var used = new HashSet<string?>();
        if (led is not null) used.Add(led);
        foreach (var other in AuxOutputs)
            if (other != output && !other.IsNdi) used.Add(other.SelectedMonitor?.DeviceName);
        // Preference narrows step by step: a non-primary monitor that is free, then any
        // non-primary monitor other than the LED's, then any non-primary monitor, then the first
        // monitor.
        return
            Monitors.FirstOrDefault(m => !m.IsPrimary && !used.Contains(m.DeviceName))
            ?? Monitors.FirstOrDefault(m => !m.IsPrimary && m.DeviceName != led)
            ?? Monitors.FirstOrDefault(m => !m.IsPrimary)
            ?? Monitors.FirstOrDefault();
    }

    /// <summary>Relê os dispositivos de saída de áudio e mantém o escolhido se ele ainda
    /// existe; senão fica o primeiro. Atualiza também a versão do FFmpeg no StatusLine.</summary>
    public void RefreshAudioDevices()
    {
        string? current = SelectedAudioDevice ?? Project.Settings.Audio.DeviceName;
        // Only devices that left or arrived change: clearing the list would make every combo bound
        // to it (buses, solo) write back null and lose its choice.
        var names = AudioDeviceCatalog.Render().Select(endpoint => endpoint.Name).ToList();
        foreach (var gone in AudioDevices.Except(names).ToList()) AudioDevices.Remove(gone);
        foreach (var name in names.Except(AudioDevices).ToList()) AudioDevices.Add(name);
        // The previous device is kept only if it is still listed; otherwise the first device is
        // chosen, or null if there are no devices.
        SelectedAudioDevice = AudioDevices.Contains(current ?? "") ? current : AudioDevices.FirstOrDefault();
        EngineInfo = "FFmpeg " + (MediaEngine.FFmpegVersion ?? "?");
    }

    [RelayCommand]
    public void Identify()
    {
        foreach (var monitor in Monitors)
            IdentifyRequested?.Invoke(monitor);
    }

    [RelayCommand]
    public void BrowseWaitScreenImage()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Imagens|*.png;*.jpg;*.jpeg;*.bmp",
            Title = "Imagem da tela de espera",
        };
        if (dialog.ShowDialog() != true) return;
        WaitScreenImagePath = dialog.FileName;
        WaitScreenMode = WaitScreenMode.Image;
    }

    [RelayCommand]
    public void ToggleOutput()
    {
        if (AdvancedOutputMode)
        {
            ToggleAdvancedOutput();
            return;
        }
        // Switching off never asks for confirmation; only switching on goes through LedMayGoOn.
        if (!IsOutputActive && !LedMayGoOn()) return;
        IsOutputActive = !IsOutputActive;
    }

    /// <summary>Se o LED pode ligar: em monitor pede a confirmação do encaixe; por NDI
    /// exige o runtime instalado.</summary>
    private bool LedMayGoOn()
    {
        if (!LedNdi) return ConfirmOutputFit();
        if (NdiRuntimeAvailable()) return true;
        _ledNdiError = "Instale o NDI Runtime (ndi.video/tools) para usar fontes NDI.";
        UpdateOutputStatus();
        StatusText = $"Saída do LED por NDI: {_ledNdiError}";
        return false;
    }

    // Ligar o LED (botão liga a saída, ou já estar na Live) com a saída NDI escolhida
    // instala o DllNotFound antes de criar o finder: sem o runtime na máquina o do SDK
    // volta a valer e o ralvano.ndi é criado à toa.
    internal static bool NdiRuntimeAvailable()
    {
        // Any exception from the availability probe counts as the runtime being absent.
        try { return NdiRuntime.IsAvailable; }
        catch { return false; }
    }

    private void UpdateOutputStatus()
    {
        if (LedNdi)
        {
            if (IsOutputActive && _ledNdiScreen is { } screen)
            {
                OutputStatusText = OutputScreenKeys.NdiStatus("SAÍDA", screen.Name, screen.Connections)
                                   + (screen.Error is null ? "" : $" · {screen.Error}");
                return;
            }
            OutputStatusText = _ledNdiError is null ? "Saída: desligada (NDI)"
                : $"Saída por NDI indisponível · {_ledNdiError}";
            return;
        }
        // The fit note appears only on a mismatch, and its wording depends on whether an LED
        // layout exists.
        string fit = CanvasMismatch
            ? LedLayout is null
                ? " · projeto " + CanvasLabel + " encaixado"
                : " · fatias reescaladas"
            : "";
        OutputStatusText = IsOutputActive
            ? "SAÍDA LIGADA · " + (SelectedMonitor?.DisplayName ?? "monitor?") + fit
            : "Saída: desligada";
    }

    /// <summary>Taxas para o combo do Formats, em ordem:
    /// o "29.98" do v1.5.1 continha uma vírgula e o FFmpeg
    /// recusava.</summary>
    public static IReadOnlyList<FrameRateChoice> FrameRates => OutputSettings.FrameRateChoices;

    /// <summary>O texto do botão, para o cavalo não chamar de recomendado.</summary>
    public string? SuggestedFrameRateText =>
        SuggestedFrameRate is FrameRateChoice r ? $"Usar {r.Label}" : null;

    public string? SuggestedFrameRateToolTip =>
        SuggestedFrameRate is FrameRateChoice r
            ? $"Muda a taxa do programa para {r.Label} fps, a mesma da maioria dos inputs: menos conversão"
            : null;

    [RelayCommand]
    private void UseSuggestedFrameRate()
    {
        if (SuggestedFrameRate is FrameRateChoice rate)
            OutputFrameRate = rate;
    }


    /// <summary>Reformata cada input ao definir a taxa do programa e atualiza as linhas
    /// das janelas ligadas: um frame do input não é o frame do programa. A sugestão bate
    /// a taxa de um cavalo de água mesmo com todo input em 25.</summary>
    public void RefreshInputFormats()
    {
        var program = VideoFormat.Program(OutputFrameRate.Fps);
        var rates = new List<double>();
        foreach (var item in Items)
        {
            item.UpdateFormat(program);
            if (item.InputFormat is { } input) rates.Add(input.Fps);
        }
        InputRateSummary = VideoFormat.RateSummary(rates);
        // A suggestion that equals the current program rate is hidden, so the button appears only
        // when it would change something.
        SuggestedFrameRate = VideoFormat.SuggestedChoice(rates) is { } suggested && suggested != OutputFrameRate
            ? suggested
            : null;
    }

    /// <summary>Uma amostra do medidor: o PerformanceCounter de CPU pode ficar indisponível
    /// e cada janela ligada manda a sua quando o processo é um só. Faixas de cor: o v1.5.1
    /// não tinha, aqui "sobrando", "ok" e "no limite" já orientam.</summary>
    private void ApplyUsage(UsageSample sample)
    {
        // Null readings, for example when a counter is unavailable, show a dash and level 0.
        int? cpu = sample.Cpu is { } c ? (int)Math.Round(c) : null;
        int? gpu = sample.Gpu is { } g ? (int)Math.Round(g) : null;
        CpuText = cpu is null ? "CPU –" : $"CPU {cpu}%";
        GpuText = gpu is null ? "GPU –" : $"GPU {gpu}%";
        CpuLevel = UsageLevel(cpu);
        GpuLevel = UsageLevel(gpu);
        int app = (int)Math.Round(sample.App);
        // The invariant culture fixes a "." decimal separator, which is then swapped for ",". For
        // example, 59.94 is shown as "59,9".
        string outputFps = Switcher.ProgramCompositor.MeasuredFps.ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',');
        UsageToolTip =
            $"CPU: uso total do computador (o Peldetec Studio usa {app}%). " +
            "GPU: uso da placa de vídeo. Amarelo a partir de 70% e vermelho a partir de 90%: perto do limite, o vídeo pode engasgar. " +
            $"Programa: {outputFps} quadros/s.";
    }

    /// <summary>
    /// Levels are 0 below 70%, 1 from 70%, and 2 from 90%; a missing reading counts as 0.
    /// </summary>
    private static int UsageLevel(int? percent) => percent switch
    {
        null => 0,
        >= 90 => 2,
        >= 70 => 1,
        _ => 0,
    };
}
