using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using RalvaNo.App.Composite;
using RalvaNo.App.Services;
using RalvaNo.Core.Licensing;
using RalvaNo.Core.Models;
using RalvaNo.Core.Projects;
using RalvaNo.Core.Sync;
using RalvaNo.Media.Audio;
using RalvaNo.Media.Compose;
using RalvaNo.Media.Probe;
using RalvaNo.Media.Video;

namespace RalvaNo.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, ICompositionHost, ILed3DSource, IAdvancedOutputHost
{
    // ============ PROJETO (novo / abrir / salvar) ============

    private void UpdateWaitScreen()
    {
        // A tela de Espera vira, como o logo, uma camada EXTRA do Programa (cobre o espaço
        // PASSE e tapa a CENA) — o clipe do compositor a recorta nas bordas da <janela>.
        try
        {
            switch (WaitScreenMode)
            {
                case WaitScreenMode.Black:
                    Switcher.WaitScreenLayer = null;
                    return;
                case WaitScreenMode.Image:
                    if (!string.IsNullOrEmpty(WaitScreenImagePath) && System.IO.File.Exists(WaitScreenImagePath))
                    {
                        Switcher.WaitScreenLayer = new LayerInput(
                            new CompositeLayer { Kind = LayerSourceKind.File, Name = "Espera" },
                            StaticFrames.FromFile(WaitScreenImagePath), true, 1, BlendMode.Alpha);
                        return;
                    }
                    // Falling out of the switch here sends Custom with a missing or unset image to
                    // the same logo path used by every mode other than Off.
                    break; // imagem ausente: usa o logo
            }
            BitmapSource src = new BitmapImage(new Uri("pack://application:,,,/Assets/logo.png"));
            FrameSlot slot = StaticFrames.FromBitmap(src);
            // The logo is fitted into a square box of 520 px, scaled to the smaller of the
            // canvas-to-1920×1080 ratios. For example, a 3840×2160 canvas gives a 1040×1040 box. A
            // 2:1 logo then becomes 1040×520. A 1:2 logo first gets h = 2080, which overflows, so
            // it is clamped to 1040 high by 520 wide.
            double aspect = (double)src.PixelWidth / src.PixelHeight;
            double maxW = 520d * Math.Min(CompositeCanvas.Width / 1920d, CompositeCanvas.Height / 1080d),
                   maxH = maxW;
            double w = maxW, h = w / aspect;
            if (h > maxH) { h = maxH; w = h * aspect; }
            var layer = new CompositeLayer
            {
                Kind = LayerSourceKind.File, Name = "Logo",
                Width = Math.Round(w), Height = Math.Round(h),
            };
            // The logo is centred on the canvas. For example, a 520-wide logo on a 1920 canvas
            // gets X = 700.
            layer.X = Math.Round((CompositeCanvas.Width - layer.Width) / 2);
            layer.Y = Math.Round((CompositeCanvas.Height - layer.Height) / 2);
            // Unlike the custom image, the logo layer is passed false instead of true, with its
            // own explicit size and position.
            Switcher.WaitScreenLayer = new LayerInput(layer, slot, false, 1, BlendMode.Alpha);
        }
        catch { Switcher.WaitScreenLayer = null; }
    }

    // ============ LICENÇA ============

    private void ApplyLicenseStatus(LicenseStatus status)
    {
        LicenseState = status.State;
        LicenseWarning = status.State == LicenseState.OfflineGrace;
        // The license is critical if it is flagged as such or does not allow use at all.
        LicenseCritical = status.IsCritical || !status.AllowsUse;
        // The grace message says "today" once one day or fewer remain. For example, DaysLeft 3
        // gives "3 dias para revalidar".
        LicenseText = status.State switch
        {
            LicenseState.Valid => "Licença OK",
            LicenseState.OfflineGrace => status.DaysLeft <= 1
                ? "OFFLINE · revalidar HOJE"
                : $"OFFLINE · {status.DaysLeft} dias para revalidar",
            LicenseState.Expired => "LICENÇA EXPIRADA · conecte à internet",
            LicenseState.LicenseExpired => "LICENÇA VENCIDA",
            LicenseState.NotActivated => "NÃO ATIVADO",
            _ => "LICENÇA INVÁLIDA",
        };
        // A license that was never validated online shows "nunca" instead of a time.
        var last = status.LastOnlineCheck?.ToLocalTime().ToString("dd/MM HH:mm") ?? "nunca";
        LicenseDetail = $"{status.Message} Última validação online: {last}. Cliente: {status.Payload?.Customer ?? "-"}";
    }

    public async Task RefreshLicenseAsync()
    {
        try
        {
            // The network refresh is attempted only when the license service asks for it. Evaluate
            // runs either way, and every exception is ignored.
            if (_license.ShouldRefresh())
                await _license.TryRefreshAsync();
            _license.Evaluate();
        }
        catch { }
    }

    public void Shutdown()
    {
        Sync.Shutdown();                 // ANTES de tudo: encerrar na hora de dupla sendo usada
        _licenseTimer.Stop();
        _updateTimer.Stop();
        _meters.Stop();
        _recordBlink.Stop();
        _formats.Stop();
        _usage.Dispose();                // grava o medidor de armazenamento e interrompe o cálculo
        _thumbnails.Dispose();
        ShutdownStep("Modo ProLume", Composition.Shutdown);   // interrompe a grade nas TVs e zera as contenções
        foreach (var it in Items) it.ResetRuntime(null);
        _virtualCamera?.Dispose();      // "Sair" da câmera virtual antes de desligar o pipeline
        // This blocks the UI thread until the encoders finish, and any error is swallowed so the
        // shutdown continues.
        try { Encoding.ShutdownAsync().GetAwaiter().GetResult(); } catch { }
        Mixer.Dispose();
        // Salva as configurações (ex.: o que acabou de desmarcar em Saídas) mesmo sem ir mais à Aba Configurações
        CollectSettings();
        // Settings are collected first so that the defaults copied here include changes from the
        // Outputs tab. The clone strips project-only sections.
        AppSettings.Defaults = Clone(Project.Settings);    // + padrões de projeto
        SettingsService.Save(AppSettings);
        Api.Shutdown();
        // Cada passo em try próprio: a falha de um passo não pode impedir os demais nem
        // derrubar o "Sair".
        ShutdownStep("OSC", Osc.Shutdown);
        // The null-conditional calls cover timers that may never have been created.
        _outputsTimer?.Stop();
        _identifyTimer?.Stop();
        // The cover is cleared before the program card is disposed, so the compositor no longer
        // refers to it.
        Switcher.ProgramCompositor.Cover = null;
        _programCard?.Dispose();
        _programCard = null;
        // The field is cleared after the step even if Dispose threw, so nothing tries to reuse a
        // half-closed sender.
        ShutdownStep("saída NDI do LED", () => { _ledNdiScreen?.Dispose(); });
        _ledNdiScreen = null;
        foreach (var aux in AuxOutputs) ShutdownStep("saída auxiliar", aux.Shutdown);
        Switcher.Shutdown();
    }

    /// <summary>Desligamento à prova do app: um erro num único passo não pode abortar o que
    /// vem depois — o erro é registrado e o "Sair" segue.</summary>
    private static void ShutdownStep(string what, Action step)
    {
        // Each failure is logged with its step name, and the exception never propagates to the
        // caller.
        try { step(); }
        catch (Exception ex) { App.LogCrash(ex, "ao fechar (" + what + ")"); }
    }

    /// <summary>Cópias independentes (via JSON) — evita os objetos compartilhados por referência.</summary>
    private static EncodingSettings CloneEncoding(EncodingSettings s) =>
        JsonSerializer.Deserialize<EncodingSettings>(JsonSerializer.Serialize(s, CloneOptions), CloneOptions) ?? new EncodingSettings();

    private static ProjectSettings Clone(ProjectSettings s)
    {
        // Padrões de PROJETO no registro — nada de projeto (cena, LED, saídas...) entra aqui.
        var c = JsonSerializer.Deserialize<ProjectSettings>(JsonSerializer.Serialize(s, CloneOptions), CloneOptions) ?? new ProjectSettings();
        ProjectDefaults.Strip(c);        // pureza: Clone(Defaults) também é tomado como padrão
        return c;
    }
    // ============ HISTÓRICO (DESFAZER / REFAZER) ============

    public bool CanUndo => _history.CanUndo;
    public bool CanRedo => _history.CanRedo;
    /// <summary>
    /// WPF menu headers treat "_" as an access-key marker, so a literal underscore in the label has
    /// to be doubled.
    /// </summary>
    public string UndoMenuText => ProjectHistoryText.Menu(undo: true, _history.UndoLabel).Replace("_", "__");
    public string RedoMenuText => ProjectHistoryText.Menu(undo: false, _history.RedoLabel).Replace("_", "__");

    private ProjectState CaptureState() => ProjectState.Capture(Project.Items, Project.Settings);

    private void HistoryChanged()
    {
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
        OnPropertyChanged(nameof(UndoMenuText));
        OnPropertyChanged(nameof(RedoMenuText));
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();
    }

    private void NoteHistoryChange()
    {
        // Without a dispatcher no timer can be made, so changes noted before one exists are not
        // grouped or recorded here.
        if (_dispatcher == null) return;
        if (_historyTimer == null)
        {
            _historyTimer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
            { Interval = HistoryDelay };
            _historyTimer.Tick += (_, _) => FlushHistory();
        }
        // Stopping and restarting the timer debounces edits. Only a pause of HistoryDelay without
        // further changes flushes, so a burst of edits becomes one step.
        _historyTimer.Stop();
        _historyTimer.Start();
    }

    private void ScheduleHistoryReset()
    {
        _historyResetPending = true;
        NoteHistoryChange();
    }

    private void FlushHistory()
    {
        _historyTimer?.Stop();
        // A pending reset wins over recording. The next flush starts a fresh history from the
        // current state instead of adding it as a step.
        if (_historyResetPending)
        {
            _historyResetPending = false;
            _history.Reset(CaptureState());
            HistoryChanged();
        }
        else if (_history.Record(CaptureState())) HistoryChanged();
    }

    /// <summary>
    /// This is the immediate form of ScheduleHistoryReset. It drops any pending debounce so a stale
    /// flush cannot record after the reset.
    /// </summary>
    private void ResetHistory()
    {
        _historyTimer?.Stop();
        _historyResetPending = false;
        _history.Reset(CaptureState());
        HistoryChanged();
    }

    [RelayCommand(CanExecute = nameof(CanUndo))]
    public void Undo() => StepHistory(undo: true);

    [RelayCommand(CanExecute = nameof(CanRedo))]
    public void Redo() => StepHistory(undo: false);

    private void StepHistory(bool undo)
    {
        // On a slave, history commands are refused before anything is flushed or restored.
        if (Sync.IsSlave) { StatusText = "SLAVE: os comandos ficam no master (" + Sync.PartnerName + ")."; return; }
        Composition.CommitPending();      // campo de composição que ainda tinha foco não conta como edição pendente
        FlushHistory();                   // encerra o agrupamento: a cabeça do passo é o estado de agora
        var target = undo ? _history.UndoTarget : _history.RedoTarget;
        string label = undo ? _history.UndoLabel : _history.RedoLabel;
        if (target == null) { StatusText = ProjectHistoryText.Nothing(undo); return; }
        var result = target.Restore(Project.Items, Project.Settings);
        // The planner compares the live items and settings with the restored snapshot. Its Removed
        // list is what the on-air check below inspects.
        var plan = DocApplyPlanner.Plan(Project.Items, Project.Settings, result, Project.Name, false, Array.Empty<Guid>(),
            ProjectState.OtherSections(Project.Settings, result.Settings));
        // Passo ao AR: um item que volta ou sai entra/sai do ar ao vivo (mesma regra do
        // documento chegando do master) — pergunta antes, sem perder o histórico em caso de recusa.
        var onAir = plan.Removed.Select(id => ItemWithId(id)).OfType<MediaItemViewModel>()
            .Where(i => i.IsProgram || i.IsOverlay).Select(i => i.Name).ToList();
        // Declining the warning returns before the history or the project is touched, so the undo
        // or redo stays available.
        if (onAir.Count > 0 && MessageBox.Show(ProjectHistoryText.TakesOffAir(undo, label, onAir),
                "Peldetec Studio", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // The state of right now is captured before moving the history cursor, so the opposite
        // command can come back to exactly this point.
        var current = CaptureState();
        if (undo) _history.Undo(current); else _history.Redo(current);
        ApplyDocPlan(plan, null, s => s);
        _history.Settle(CaptureState());   // a retomada em que cada item ficou lembrada conta como um passo ao toque
        HistoryChanged();
        MarkDirty();
        StatusText = ProjectHistoryText.Done(undo, label);
    }

    // ============ AUTOSAVE ============

    public static int[] AutoSaveChoices => ProjectHistoryText.AutoSaveMinutes;
    public static string RecoveryPath => Path.Combine(AppPaths.DataDir, "autosave", "Projeto não salvo.ralvano");

    public bool AutoSave { get => AppSettings.AutoSave; set { if (AppSettings.AutoSave != value) { AppSettings.AutoSave = value; OnPropertyChanged(); SettingsService.Save(AppSettings); } } }
    /// <summary>
    /// The value is clamped both on read and on write to 1–60 minutes. For example, 0 becomes 1 and
    /// 90 becomes 60. Settings are saved only on a real change.
    /// </summary>
    public int AutoSaveMinutes { get => Math.Clamp(AppSettings.AutoSaveMinutes, 1, 60); set { value = Math.Clamp(value, 1, 60); if (AppSettings.AutoSaveMinutes != value) { AppSettings.AutoSaveMinutes = value; OnPropertyChanged(); SettingsService.Save(AppSettings); } } }

    private void StartAutoSave()
    {
        _autoSaveTimer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher) { Interval = TimeSpan.FromSeconds(15) };
        _autoSaveTimer.Tick += (_, _) => AutoSaveIfDue();
        _autoSaveTimer.Start();
    }

    private void NoteSaved()
    {
        _lastSaveUtc = DateTime.UtcNow;
        _autoSavePending = false;
    }

    private void AutoSaveIfDue()
    {
        // A slave never autosaves, and nothing is written unless an edit is pending since the last
        // save.
        if (!AppSettings.AutoSave || !_autoSavePending || Sync.IsSlave) return;
        // The timer only ticks every 15 s, so a save is late by up to 15 s after the chosen
        // minutes have passed.
        if (DateTime.UtcNow - _lastSaveUtc < TimeSpan.FromMinutes(AutoSaveMinutes)) return;
        // While a modal dialog is open the save is skipped, and it is retried on a later tick
        // because the pending flag stays set.
        if (System.Windows.Interop.ComponentDispatcher.IsThreadModal) return;   // não com uma janela modal aberta
        var when = DateTime.Now.ToString("HH:mm");
        string? path = ProjectPath;
        if (path != null)
        {
            // Um projeto falho (ex.: o Modo LED lança exceção) retorna false: avança o
            // carimbo para o auto-save não tentar de novo A CADA 15 s, e a aba segue falando
            // em "*" (não foi gravado de verdade) e com a dialog de erro.
            if (SaveTo(path, quiet: true)) StatusText = ProjectHistoryText.AutoSaved(when);
            else _lastSaveUtc = DateTime.UtcNow;
            return;
        }
        // An untitled project with no items and no composition is never written to the recovery
        // file.
        if (Project.Items.Count == 0 && Project.Settings.Composition == null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(RecoveryPath)!);
            CollectSettings();
            ProjectSerializer.Save(Project, RecoveryPath);
            NoteSaved();   // o TEMPO mede o último salvamento FEITO — uma falha então arrisca perder o show com o autosave aceso
            StatusText = ProjectHistoryText.RecoverySaved(when, Shortcuts.Current.DisplayFirst(nameof(Shortcuts.Save)));
        }
        catch (Exception ex) { _lastSaveUtc = DateTime.UtcNow; StatusText = ProjectHistoryText.AutoSaveFailed(ex.Message); }
    }

    public static string? PendingRecovery => File.Exists(RecoveryPath) ? RecoveryPath : null;
    public static void DeleteRecovery() { try { if (File.Exists(RecoveryPath)) File.Delete(RecoveryPath); } catch { } }

    public void RecoverProject()
    {
        // The recovered project has no path, so it is marked dirty and the next save asks where to
        // store it.
        try { LoadProjectIntoUi(ProjectSerializer.Load(RecoveryPath), null, MainViewModel.LoadMode.Normal); MarkDirty(); StatusText = "Projeto não salvo recuperado: salve para escolher onde guardar."; }
        catch (Exception ex) { MessageBox.Show("Não foi possível abrir a cópia de segurança:\n" + ex.Message, "Peldetec Studio", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>Modo ProLume: mostra/oculta a janela de pré-visualização 3D.</summary>
    [RelayCommand] private void TogglePreview3D() => Preview3D = !Preview3D;
    /// <summary>Modo ProLume: mostra/oculta a janela do 3D (preview do Programa).</summary>
    [RelayCommand] private void ToggleProgram3D() => Program3D = !Program3D;
    public Led3DSettings Led3D => Project.Settings.Led3D;
    public int Led3DCanvasWidth => (int)Math.Round(CanvasWidth);
    public int Led3DCanvasHeight => (int)Math.Round(CanvasHeight);
    public bool Led3DPerson { get => AppSettings.Led3DPerson; set { if (AppSettings.Led3DPerson != value) { AppSettings.Led3DPerson = value; OnPropertyChanged(); NotifyLed3D(); } } }
    public bool CanEditLed3D => !IsSyncSlave;
    public event Action? Led3DChanged;
    public event Action? Led3DEditorRequested;
    public void OpenLed3DEditor() => Led3DEditorRequested?.Invoke();
    internal void NotifyLed3D() => Led3DChanged?.Invoke();
    public void SetLed3D(Led3DSettings? settings)
    {
        Project.Settings.Led3D = Led3DSettings.OrNull(settings);
        MarkDirty();
        NotifyLed3D();
    }

    // ============ SAÍDAS DE IDENTIFICAÇÃO (LOGO E TEXTO) ============

    public bool Identifying { get => _identifying; private set => SetProperty(ref _identifying, value); }

    public bool ProgramTestCard { get => _programTestCard; private set => SetProperty(ref _programTestCard, value); }

    public event Action? OutputsChanged;
    public event Action? SlaveChanged;
    public event Action? TestCardsChanged;

    /// <summary>SLAVE: as saídas do LED, cartões de teste e identificação NUNCA abrem
    /// localmente — o renderizador real roda no PC1, e recriá-lo aqui atravessaria o espelho.</summary>
    internal bool IsSyncSlave => Sync?.IsSlave ?? false;

    // ============ SAÍDA DO LED (janela própria, tela cheia, cheia da saída, sem caixilho) ============

    public bool LedNdi => Project.Settings.Output.Ndi == true;
    public bool LedWindowShown => IsOutputActive && !LedNdi;

    /// <summary>A Saída do LED é UMA: aceso, <see cref="LedGoOn"/> (a janela tela cheia OU o NDI,
    /// o destino marcado vence). Os dois radios abaixo são as duas pontas do interruptor único
    /// <see cref="LedNdi"/> — marcar um desliga o outro (align "antigo, ajustado seu") e, aceso,
    /// TROCA o destino ao vivo, sem desligar a saída.</summary>
    public bool LedDestinationMonitor { get => !LedNdi; set { if (value) SetLedNdi(false); } }
    public bool LedDestinationNdi { get => LedNdi; set { if (value) SetLedNdi(true); } }

    public string LedNdiName
    {
        get => Project.Settings.Output.NdiName ?? string.Empty;
        set
        {
            // A blank or whitespace-only entry is stored as null, which makes the in-use name fall
            // back to the default NDI name. Anything else is trimmed.
            string? name = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            if (name == Project.Settings.Output.NdiName) return;
            Project.Settings.Output.NdiName = name;       // campo vazio volta ao nome padrão
            OnPropertyChanged();
            UpdateLedDestination();
            UpdateOutputStatus();
            UpdateCanvasInfo();    // a Configurações mostra QUAL nome está em uso de fato
            MarkDirty();
            OutputsChanged?.Invoke();
        }
    }
    public string LedNdiDefaultName => OutputScreenKeys.DefaultNdiName(null);
    /// <summary>Nome que a Saída do LED está usando de FATO agora.</summary>
    public string LedNdiNameInUse => OutputScreenKeys.Of(Project.Settings.Output).NdiNameOrDefault(null);
    /// <summary>Resolução da Saída do LED por NDI: a da TELA SOBERANA (medida do FISICO — provas
    /// para baixo), com a tela da janela como guarda. Igual às auxiliares e ao cálculo do
    /// detalhe da Configurações.</summary>
    public (int W, int H) LedNdiSize
    {
        get
        {
            var o = Project.Settings.Output; var c = CompositeCanvas.Current;
            return OutputScreenKeys.NdiSize(o.ScreenWidth, o.ScreenHeight, c.Width, c.Height, program: true);
        }
    }

    /// <summary>A tela tem fatias para ligar/desligar?</summary>
    public bool LedHasSlices => (Project.Settings.Output.Slices?.Count ?? 0) > 0;

    /// <summary>O título do comando que liga/desliga as fatias de uma vez.</summary>
    public string LedSlicesToggleText => OutputScreenKeys.ToggleSlicesText(
        Project.Settings.Output.Slices?.Any(s => s?.Enabled == true) == true);

    /// <summary>O resumo das fatias da tela do LED: quantas são e se cada uma está desenhada
    /// para a medida do seu trecho.</summary>
    public string LedScreenText
    {
        get
        {
            var o = Project.Settings.Output; var slices = o.Slices;
            if (slices == null || slices.Count == 0) return "";
            int on = slices.Count(s => s?.Enabled == true);
            string s = slices.Count == 1 ? "1 fatia" : $"{slices.Count} fatias";
            if (on < slices.Count) s += on == 0 ? " (todas desligadas)" : $" ({on} ligada{(on == 1 ? "" : "s")})";
            if (o.ScreenWidth > 0 && o.ScreenHeight > 0)
                s += $" · desenhada{(slices.Count == 1 ? "" : "s")} para {o.ScreenWidth} × {o.ScreenHeight}";
            return s;
        }
    }

    /// <summary>Handoff do NDI: com fonte NDI configurada que não conecta, o programa segue na
    /// cor sólida até o retorno (mesmo critério da cor de fundo de cada entrada).</summary>
    public bool NdiFailover { get => AppSettings.NdiFailover; set { if (AppSettings.NdiFailover != value) { AppSettings.NdiFailover = value; OnPropertyChanged(); SettingsService.Save(AppSettings); _failoverCountdown = 0; FailoverTick(); } } }

    public void SetLedNdi(bool on)
    {
        // Choosing the destination already active does nothing, so radio bindings re-setting true
        // cause no work.
        if (on == LedNdi) return;
        string? refusal = null;
        if (IsSyncSlave) refusal = "SLAVE: as saídas acompanham o master (" + Sync.PartnerName + ").";   // saídas espelhadas: o master manda no PC1
        else
        {
            // Only turning NDI on is checked against the feature rights. Switching back to the
            // monitor is always allowed unless the machine is a slave.
            if (on) refusal = RefuseOutputFeature(nameof(SyncFeatures.NdiOutput));   // SÓ a transmissão NDI — a saída local fica liberada
            // The runtime check applies only while the output is lit. When it is off, the
            // destination can be chosen now and is checked when it goes on.
            if (refusal == null && on && IsOutputActive && !NdiRuntimeAvailable())
                refusal = "Saída do LED por NDI: Instale o NDI Runtime (ndi.video/tools) para usar fontes NDI.";
        }
        if (refusal != null)
        {
            StatusText = refusal;
            // The radios are re-raised after a refusal so they snap back to the stored destination
            // instead of showing the rejected choice.
            OnPropertyChanged(nameof(LedDestinationMonitor));
            OnPropertyChanged(nameof(LedDestinationNdi));
            return;
        }
        // A Saída do LED é UMA: o destino (janela ou NDI) escolhe ao vivo. Por isso NÃO se desliga
        // mais a saída ao trocar — antes, sem NDI instalado, mudar de rádio cortava o monitor
        // inteiro (e a recusa acima protege o contrário: a saída acesa em NDI nunca cai em Monitor
        // sem aviso).
        // Grava SÓ este destino (null no outro — exceto em arquivo antigo, em que dois
        // "true" significavam exatamente isto: monitor e NDI ao mesmo tempo).
        Project.Settings.Output.Ndi = on ? true : null;
        // Clearing the last NDI error lets UpdateLedNdi try to create the sender again after a
        // destination change.
        _ledNdiError = null;
        LedScreenChanged();   // escolher o destino sempre aplica os ajustes da tela
        MarkDirty();
        StatusText = on
            ? "Saída do LED por NDI ('" + LedNdiNameInUse + "')."
            : "Saída do LED no monitor.";
    }

    [RelayCommand]
    private void ToggleLedSlices()
    {
        // Does nothing on a slave or when there are no slices to toggle.
        if (IsSyncSlave || (Project.Settings.Output.Slices?.Count ?? 0) == 0) return;   // a medida das fatias também é da tela: só o master muda
        var scr = OutputScreenKeys.Of(Project.Settings.Output);
        bool on = scr.ToggleAllSlices();
        Project.Settings.Output.Slices = scr.Slices;      // a variante NOVA da tela do LED: fatias desligadas zeradas
        LedScreenChanged();
        MarkDirty();
        StatusText = on ? "Saída do LED: fatias ligadas." : "Saída do LED: fatias desligadas (a imagem inteira, encaixada).";
    }

    /// <summary>Mudou a tela do LED (fatias ligadas, medida, NDI ou nome): reconstrói os
    /// recortes dos ParallelBlocks e aplica também às telas auxiliares ligadas.</summary>
    private void LedScreenChanged()
    {
        RebuildLayouts();
        OutputScreensChanged();
    }

    /// <summary>Modo de saída avançada: UM botão na barra liga/desliga a Saída (LED) E todas as
    /// saídas auxiliares de uma vez — cada uma sua janela, no seu monitor. Ligar e desligar usam
    /// a MESMA descoberta de monitores (alinhada com o Windows): as janelas NUNCA trocam de
    /// monitor quando o desenho aparece ou some.</summary>
    public bool AdvancedOutputMode
    {
        get => Project.Settings.Output.AdvancedOutput == true;
        set
        {
            if (value == AdvancedOutputMode) return;
            Project.Settings.Output.AdvancedOutput = value ? true : null;
            NotifyAdvancedOutput();
            MarkDirty();
            OutputsChanged?.Invoke();
            StatusText = value
                ? "Saída avançada: um botão na barra liga e desliga todas as telas juntas."
                : "Saídas: um botão para cada saída na barra.";
        }
    }

    /// <summary>As saídas auxiliares desenhando o programa — o que o botão avançado liga/desliga junto.</summary>
    private List<AuxOutputViewModel> AdvancedScreens() =>
        AuxOutputs.Where(a => a.IsProgram).ToList();

    /// <summary>O botão avançado está aceso — qualquer saída ligada conta (desligar uma à mão
    /// também acende; o próximo toque desliga tudo).</summary>
    public bool AdvancedOutputOn => IsOutputActive || AuxOutputs.Any(a => a.IsProgram && a.IsActive);

    [RelayCommand]
    private void ToggleAdvancedOutput()
    {
        var aux = AdvancedScreens();
        // If any program output is lit, this press turns everything off. Only a press with all of
        // them off turns them all on.
        if (AdvancedOutputOn)
        {
            IsOutputActive = false;
            foreach (var a in aux) a.IsActive = false;
            StatusText = "Saída avançada desligada.";
        }
        else
        {
            // When the LED is refused, the aux screens are not turned on either, so nothing lights
            // up partially.
            if (!LedMayGoOn()) return;                       // um SLAVE nunca abre uma janela local
            IsOutputActive = true;                           // LedReady: recriado se o modo mudou
            foreach (var a in aux) a.IsActive = true;        // cada AuxReady: sua janela NO SEU monitor
            StatusText = aux.Count == 0
                ? "Saída avançada ligada: a Saída (LED)."
                : "Saída avançada ligada: a Saída (LED) e " + string.Join(", ", aux.Select(a => a.Title)) + ".";
        }
    }

    internal void NotifyAdvancedOutput()
    {
        OnPropertyChanged(nameof(AdvancedOutputMode));
        OnPropertyChanged(nameof(AdvancedOutputOn));
        foreach (var a in AuxOutputs) a.NotifyOwnButton();
    }

    internal void AdvancedOutputActivityChanged() => OnPropertyChanged(nameof(AdvancedOutputOn));

    private void NotifyLedScreen()
    {
        NotifyAdvancedOutput();
        OnPropertyChanged(nameof(LedNdi));                   // o interruptor único (1 feixe de checagem)
        OnPropertyChanged(nameof(LedDestinationMonitor));
        OnPropertyChanged(nameof(LedDestinationNdi));
        OnPropertyChanged(nameof(LedNdiName));
        OnPropertyChanged(nameof(LedNdiNameInUse));
        OnPropertyChanged(nameof(LedHasSlices));
        OnPropertyChanged(nameof(LedSlicesToggleText));
        OnPropertyChanged(nameof(LedScreenText));
        OnPropertyChanged(nameof(LedWindowShown));
    }

    private void UpdateLedDestination()
    {
        bool shown = LedWindowShown;
        // OutputActivationChanged fires only on a real change of window visibility, not on every
        // call.
        if (shown != _ledWindowShown) { _ledWindowShown = shown; OutputActivationChanged?.Invoke(shown); }
        UpdateLedNdi();
    }

    private void UpdateLedNdi()
    {
        // A recorded NDI error keeps the sender closed until something clears it, so a failing
        // name is not retried on every update.
        if (!IsOutputActive || !LedNdi || _ledNdiError != null)
        {
            if (_ledNdiScreen == null) return;
            // The field is nulled before Dispose, so anything enumerating outputs during disposal
            // no longer sees this sender.
            var ndi = _ledNdiScreen; _ledNdiScreen = null; ndi.Dispose();
            OutputScreensChanged();
            return;
        }
        string name = LedNdiNameInUse;
        (int w, int h) = LedNdiSize;
        // The NDI source name is fixed at creation, so a new name means closing and recreating the
        // sender. A size change alone is resized in place.
        if (_ledNdiScreen != null && _ledNdiScreen.Name != name) { _ledNdiScreen.Dispose(); _ledNdiScreen = null; }
        if (_ledNdiScreen == null)
        {
            try { _ledNdiScreen = new NdiOutputScreen(name, Switcher.ProgramCompositor, program: true, w, h, LedLayout) { TestCard = LedTestCard }; }
            catch (Exception ex)
            {
                // Falha NDI na INICIALIZAÇÃO (biblioteca ausente, nome inválido…): aborta a
                // saída.
                string error = ex.Message;
                // The error is stored before the status update so the status can show it.
                _ledNdiError = error; UpdateOutputStatus();
                if (!IsSyncSlave)
                    _dispatcher.BeginInvoke(() =>
                    {
                        // This runs later on the dispatcher, so it rechecks that the output is
                        // still lit and still on NDI before switching it off.
                        if (!IsOutputActive || !LedNdi)
                            return;
                        IsOutputActive = false;
                        StatusText = "Saída do LED por NDI: " + error;
                    });
                OutputScreensChanged();    // o refresh planejado pode rodar no Dispatcher: a enumeração NÃO pode
                return;                    // ver este NDI morrendo (seria a causa real dos sumiços)
            }
            OutputScreensChanged();
        }
        else _ledNdiScreen.Resize(w, h);
        // Layout and test card are applied on every pass, both to a fresh sender and to an
        // existing one.
        _ledNdiScreen.Layout = LedLayout;
        _ledNdiScreen.TestCard = LedTestCard;
    }
}
