/*
 * Manages the open project's lifecycle: it loads a project into the bound UI state, creates, opens
 * and saves projects, captures and restores the deck session, imports media with background
 * probing, and runs the update check, download and install flow. LoadProjectIntoUi is the central
 * path: it empties the decks and composition, rebuilds Items from Project.Items, and pushes every
 * saved setting into properties. Unless it is joining a sync master, it then opens outputs and
 * restores layout and session. Saving runs the other way: CollectSettings copies UI state back
 * into Project.Settings before ProjectSerializer writes the file. MarkDirty is where user edits
 * set IsDirty, request autosave and notify sync and undo history, and ConfirmDiscard guards the
 * operations that replace the project.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalvaNo.App.Services;
using RalvaNo.App.Views;
using RalvaNo.Core.Models;
using RalvaNo.Core.Playback;
using RalvaNo.Core.Projects;
using RalvaNo.Media.Gpu;
using RalvaNo.Media.Probe;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using MessageBox = System.Windows.MessageBox;

namespace RalvaNo.App.ViewModels;

/// <summary>ViewModel principal: projeto, arquivos, decks, output e áudio.</summary>
public sealed partial class MainViewModel : ObservableObject, ICompositionHost, ILed3DSource, IAdvancedOutputHost
{
    // Janela de gravação
    public bool ShowRecordWarning
    {
        // The value lives in AppSettings, so the setter persists to disk immediately instead of
        // waiting for a project save.
        get => AppSettings.ShowRecordWarning;
        set
        {
            // Returning early on an unchanged value avoids a change notification and a settings
            // write when a binding echoes the same value back.
            if (AppSettings.ShowRecordWarning == value) return;
            AppSettings.ShowRecordWarning = value;
            OnPropertyChanged(nameof(ShowRecordWarning));
            SettingsService.Save(AppSettings);
        }
    }
    // GPU
    public bool UseGpu
    {
        get => AppSettings.UseGpu;
        set
        {
            // Same guard as above; it also keeps the GPU device from being reconfigured when
            // nothing changed.
            if (AppSettings.UseGpu == value) return;
            AppSettings.UseGpu = value;
            OnPropertyChanged(nameof(UseGpu));
            SettingsService.Save(AppSettings);
            // The device is reconfigured with the new choice only after it has been stored and
            // saved.
            GpuDevice.Configure(value);
        }
    }

    /// <summary>
    /// Output counts as reduced only when there is no GPU device and either canvas side exceeds
    /// 8192. For example, 10000x1080 without a GPU shows ReducedOutputText and sets the warning,
    /// while the same canvas with a GPU shows the device's own status text.
    /// </summary>
    private void RefreshVideoHardware()
    {
        var reduced = GpuDevice.Current == null
            && (CompositeCanvas.Width > 8192
                || CompositeCanvas.Height > 8192);
        VideoHardwareText = reduced ? ReducedOutputText : GpuDevice.StatusText;
        VideoHardwareToolTip = GpuDevice.StatusDetail;
        VideoHardwareWarning = reduced || GpuDevice.StatusWarning;
    }

    // ===== atualização =====

    [RelayCommand]
    public async Task CheckForUpdateAsync(bool manual)
    {
        // The manual flag controls all feedback: an automatic check stays silent unless a newer
        // version is found.
        try
        {
            if (manual) UpdateStatusText = "Verificando atualização…";
            var info = await UpdateService.CheckAsync(AppSettings.LicenseServerUrl);
            // A null result means no newer version is available.
            if (info == null)
            {
                if (manual) UpdateStatusText = $"Você está na versão mais recente ({AppVersion}).";
                return;
            }
            // The found version is kept in _update for InstallUpdateAsync and the banner.
            _update = info;
            UpdateText = $"Nova versão {info.Version} disponível (você está na {AppVersion}).";
            // Blank notes become an empty string; other notes are trimmed.
            UpdateNotes = string.IsNullOrWhiteSpace(info.Notes) ? "" : info.Notes.Trim();
            UpdateStatusText = $"Nova versão {info.Version} disponível.";
            UpdateAvailable = true;
        }
        catch (Exception ex)
        {
            // In automatic mode the exception is swallowed with no status change.
            if (manual) UpdateStatusText = "Não foi possível verificar agora: " + ex.Message;
        }
    }

    [RelayCommand]
    public async Task InstallUpdateAsync()
    {
        // The guard blocks installing when nothing was found and stops a second download from
        // starting while one is running.
        if (_update == null || UpdateBusy) return;
        UpdateBusy = true;
        // A fresh token source is created per download; cancellation reaches the handler below as
        // OperationCanceledException, and the source is disposed in finally.
        _updateCts = new System.Threading.CancellationTokenSource();
        try
        {
            UpdateStatusText = "Baixando…";
            // Progress reports a fraction; 0.456 shows as 46% because the 0 format rounds 45.6.
            var progress = new Progress<double>(p =>
            {
                UpdateProgress = p;
                UpdateStatusText = $"Baixando… {p * 100:0}%";
            });
            var path = await UpdateService.DownloadAsync(_update, progress, _updateCts.Token);
            UpdateStatusText = "Download concluído.";
            // Declining leaves _update set, so the Install command can run again later.
            if (System.Windows.MessageBox.Show(
                    $"Peldetec Studio {_update.Version} foi baixado.\n\nO Peldetec Studio vai fechar, instalar a nova versão e abrir de novo. Instalar agora?",
                    "Atualização do Peldetec Studio", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                UpdateStatusText = "Instalação adiada. Clique em Instalar quando quiser.";
                return;
            }
            // Unsaved project changes are resolved before the application closes for the
            // installer; cancelling here aborts the install.
            if (!ConfirmDiscard())
            {
                UpdateStatusText = "Instalação cancelada.";
                return;
            }
            // The installer is launched first, then InstallRequested lets the window close so the
            // installer can run.
            UpdateService.LaunchInstaller(path);
            InstallRequested?.Invoke();
        }
        catch (OperationCanceledException)
        {
            // A cancelled download is reported only in the status text, with no dialog.
            UpdateStatusText = "Download cancelado.";
        }
        catch (Exception ex)
        {
            UpdateStatusText = "Falha ao baixar: " + ex.Message;
            System.Windows.MessageBox.Show(
                $"Não foi possível baixar a atualização:\n{ex.Message}\n\nVocê também pode baixar em {ServerConnection.EffectiveBaseUrl}",
                "Peldetec Studio", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Busy flag and token source are reset on every path, including the early returns
            // after the download.
            UpdateBusy = false;
            _updateCts?.Dispose();
            _updateCts = null;
        }
    }

    [RelayCommand]
    private void DismissUpdate() => UpdateAvailable = false;


    /// <summary>Pedido de instalação: a janela fecha para o installer rodar.</summary>
    public event Action? InstallRequested;
    /// <summary>
    /// Raised near the end of LoadProjectIntoUi, after output settings have been applied.
    /// </summary>
    public event Action? OutputSettingsChanged;
    public event Action<bool>? OutputActivationChanged;
    public event Action<MonitorInfo>? IdentifyRequested;


    /// <summary>
    /// SyncJoin loads a project received from a sync master. It skips fixing the project mode, a
    /// new document id, the stream migration, monitor and audio device choice, auto-opening
    /// outputs, and layout and session restore.
    /// </summary>
    private void LoadProjectIntoUi(Project project, string? path, LoadMode mode = LoadMode.Normal)
    {
        var joining = mode == LoadMode.SyncJoin;
        // Joining uses StopNow instead of Stop; either way, the decks and composition are emptied
        // before any item is replaced.
        if (joining) Switcher.StopNow();
        else Switcher.Stop();
        Switcher.Preview.Unload();
        Composition.Reset();
        // Each old view model is reset before the collection is cleared, because none of them is
        // reachable afterward.
        foreach (var old in Items) old.ResetRuntime(null);
        Items.Clear();
        Project = project;
        ProjectPath = path;
        var (cw, ch) = project.Settings.Output.CanvasSize;
        // The canvas event and hardware status refresh run only when Set returns true; the
        // hardware text depends on canvas size through the 8192 rule.
        if (CompositeCanvas.Set(cw, ch))
        {
            CanvasChanged?.Invoke();
            RefreshVideoHardware();
        }
        // Na entrada em rede o projeto não é fixado de novo.
        if (!joining) ProjectMode.Fix(project.Settings);
        // Composition data is normalized against the ids of the items actually in the project
        // before it is loaded.
        if (project.Settings.Composition is { } comp)
            CompositionRules.Normalize(comp, project.Items.Select(i => i.Id).ToHashSet());
        Composition.Load(project.Settings.Composition);

        foreach (var item in project.Items)
        {
            var vm = new MediaItemViewModel(item);
            Items.Add(vm);
            // Probing is fire-and-forget; ProbeAsync catches its own exceptions and always clears
            // IsProbing.
            if (NeedsProbe(item)) _ = ProbeAsync(vm);
        }

        var s = project.Settings;
        // Doc novo ANTES de qualquer outro state change gerar mensagem de sync
        if (!joining) SyncDocId = Guid.NewGuid();
        // Encoding streams move from app settings into a project that has none configured. They
        // are cloned into the project, cleared from app settings and saved, so they end up in one
        // place only.
        if (!joining && !s.Encoding.HasConfiguredStream
            && AppSettings.Encoding.HasConfiguredStream)
        {
            s.Encoding = CloneEncoding(AppSettings.Encoding);
            AppSettings.Encoding.Streams.Clear();
            SettingsService.Save(AppSettings);
        }
        Encoding.OnProjectChanged();
        GridView = s.GridView;
        if (!joining)
        {
            // Sem monitor salvo, usa o primeiro NÃO principal e só sem
            // segundo monitor cai no primário.
            SelectedMonitor = Monitors.FirstOrDefault(m => m.DeviceName == s.Output.MonitorDeviceName)
                ?? Monitors.FirstOrDefault(m => !m.IsPrimary)
                ?? Monitors.FirstOrDefault();
        }
        OutputTopmost = s.Output.Topmost;
        AutoOpenOutput = s.Output.AutoOpen;
        Aux.LoadFrom(s.Aux);
        LoadExtraAuxOutputs(s.ExtraAux);
        ClearTestCards();
        _ledNdiError = null;
        RebuildLayouts();
        // Output auxiliar: liga o marcado para abrir junto com o projeto.
        // SyncJoin nunca liga saída automaticamente: ação manual do operador.
        if (!joining) foreach (var a in AuxOutputs) if (a.AutoOpen && !a.IsActive) a.IsActive = true;
        OnPropertyChanged(nameof(CompositionEnabled));
        WaitScreenMode = s.Output.WaitScreen;
        WaitScreenImagePath = s.Output.WaitScreenImagePath;
        // A saved device name that is no longer present, or a null one, falls back to the first
        // available audio device.
        if (!joining)
            SelectedAudioDevice = AudioDevices.Contains(s.Audio.DeviceName ?? "")
                ? s.Audio.DeviceName : AudioDevices.FirstOrDefault();
        Volume = s.Audio.Volume;
        Mute = s.Audio.Mute;
        FadeMs = s.Transition.FadeMs;
        DefaultTransition = s.Transition.Default;
        DoubleClickTakes = s.Transition.DoubleClickTakes;
        PreviewAutoPlay = s.Transition.PreviewAutoPlay;
        RestartOnTake = s.Transition.RestartOnTake;
        Switcher.ApplySettings(s.Transition, s.Audio);
        Mixer.Load(s.Mixer);
        Mixer.SetMasterDevice(SelectedAudioDevice);
        OutputFrameRate = s.Output.FrameRateChoice;
        UpdateWaitScreen();
        // The flag and saved mark are cleared after all settings are applied, and again after the
        // session restore below, so a freshly loaded project starts clean.
        IsDirty = false;
        OnPropertyChanged(nameof(WindowTitle));
        OutputSettingsChanged?.Invoke();
        RefreshCanvasChoices();
        NoteSaved();

        // Joining ends here with history reset; outputs, layout and session stay under the
        // operator's control.
        if (joining)
        {
            ResetHistory();
            StatusText = "Projeto do master carregado: " + project.Name;
            return;
        }

        // Output opens automatically only when AutoOpen is set, it is not already active, and
        // ConfirmOutputFit agrees.
        if (AutoOpenOutput && !IsOutputActive && ConfirmOutputFit())
            IsOutputActive = true;
        if (s.Layout is { } layout) ApplyLayout?.Invoke(layout);
        RestoreSession(s.Session);
        IsDirty = false;
        NoteSaved();
        ResetHistory();
        OnPropertyChanged(nameof(WindowTitle));
        StatusText = path == null ? "Novo projeto." : "Projeto aberto: " + path;

        // Sync is told about the new project only after loading completes and the new document id
        // is in place.
        Sync?.NoteLocalChange();
    }

    // ===== comandos de projeto =====

    [RelayCommand]
    public void NewProject()
    {
        var dlg = new NewProjectDialog { Owner = Application.Current?.MainWindow };
        // A cancelled dialog or a null Mode leaves the current project untouched.
        if (dlg.ShowDialog() != true || dlg.Mode is not { } mode) return;
        NewProjectIn(mode);
    }

    /// <summary>Cria um projeto novo já no modo escolhido.</summary>
    public void NewProjectIn(string mode)
    {
        // Unsaved changes are resolved first. A cancel at the sync question returns before
        // anything is loaded, so the current project stays intact.
        if (!ConfirmDiscard()) return;
        // Arquivo novo recebe uma cópia do padrão.
        var settings = Clone(AppSettings.Defaults);
        // Streams do padrão não entram no projeto novo.
        settings.Encoding = settings.Encoding.WithoutStreams();
        ProjectMode.Start(settings, mode);
        if (!ConfirmLinkFeatures(settings)) return;
        LoadProjectIntoUi(new Project { Settings = settings }, null);
        DeleteRecovery();
        StatusText = ProjectModeText.Created(mode);
    }

    /// <summary>Pergunta da sincronia antes de abrir o projeto.
    /// True = prossegue; false = operador cancelou, aborta.</summary>
    private bool ConfirmLinkFeatures(ProjectSettings settings)
    {
        // A null question means sync has nothing to ask, and the open proceeds.
        var question = Sync?.OpenProjectQuestion(settings);
        return question == null || MessageBox.Show(question, "Sincronia",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
    }

    [RelayCommand]
    public void OpenProject()
    {
        // OpenProjectFile does not ask about unsaved changes, so this command asks before showing
        // the file dialog.
        if (!ConfirmDiscard()) return;
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Projeto Peldetec Studio (*.ralvano)|*.ralvano",
            Title = "Abrir projeto"
        };
        if (dlg.ShowDialog() != true) return;
        OpenProjectFile(dlg.FileName);
    }

    /// <summary>Abre um projeto por caminho (lista de recentes e botões).</summary>
    public void OpenProjectFile(string path)
    {
        try
        {
            // The file is parsed before the sync question; a load error lands in the dialog below
            // and the current project remains loaded.
            var project = ProjectSerializer.Load(path);
            if (!ConfirmLinkFeatures(project.Settings)) return;
            LoadProjectIntoUi(project, path);
            DeleteRecovery();
            // The path enters the recent list only after a successful load.
            SettingsService.AddRecent(AppSettings, path);
            SettingsService.Save(AppSettings);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Não foi possível abrir o projeto:\n" + ex.Message,
                "Peldetec Studio", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    public void SaveProject()
    {
        // An untitled project goes through Save As, which sets ProjectPath on success.
        if (ProjectPath == null) { SaveProjectAs(); return; }
        SaveTo(ProjectPath);
    }

    [RelayCommand]
    public void SaveProjectAs()
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Projeto Peldetec Studio (*.ralvano)|*.ralvano",
            Title = "Salvar projeto",
            FileName = (Project.Name is "" or "Novo projeto" ? "evento" : Project.Name) + ".ralvano"
        };
        if (dlg.ShowDialog() != true) return;
        // The name comes from the chosen file name without its extension, and it is set before
        // SaveTo so it is written into the file.
        Project.Name = Path.GetFileNameWithoutExtension(dlg.FileName);
        SaveTo(dlg.FileName);
    }

    /// <summary>quiet: autosave — falha não abre diálogo modal, só aparece
    /// na barra de status.</summary>
    private bool SaveTo(string path, bool quiet = false)
    {
        try
        {
            CollectSettings();
            ProjectSerializer.Save(Project, path);
            ProjectPath = path;
            IsDirty = false;
            NoteSaved();
            DeleteRecovery();
            OnPropertyChanged(nameof(WindowTitle));
            SettingsService.AddRecent(AppSettings, path);
            // A clone is stored, so later edits to the open project do not change the defaults.
            AppSettings.Defaults = Clone(Project.Settings);
            SettingsService.Save(AppSettings);
            if (!quiet) StatusText = "Projeto salvo: " + path;
            return true;
        }
        catch (Exception ex)
        {
            if (quiet) StatusText = ProjectHistoryText.AutoSaveFailed(ex.Message);
            else MessageBox.Show("Não foi possível salvar:\n" + ex.Message,
                "Peldetec Studio", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    // ===== layout via callbacks da janela =====

    public Func<LayoutState>? CaptureLayout { get; set; }
    public Action<LayoutState>? ApplyLayout { get; set; }

    // ===== sessão (restauração ao reabrir) =====

    private SessionState CaptureSession() => new()
    {
        PreviewId = Switcher.Preview.Item?.Model.Id,
        PreviewPositionMs = Switcher.Preview.PositionMs,
        PreviewPlaying = Switcher.Preview.IsPlaying,
        ProgramId = Switcher.IsProgramIdle ? null : Switcher.Program.Item?.Model.Id,
        ProgramPositionMs = Switcher.Program.PositionMs,
        ProgramPaused = !Switcher.Program.IsPlaying,
        SelectedId = SelectedItem?.Model.Id,
        OutputActive = IsOutputActive,
        AuxActive = Aux.IsActive,
        ExtraAuxActive = ActiveExtraAuxIds(),
        // Com uma única aba o identificador não é gravado; com várias
        // abas preserva-se a ativa.
        CompositionLayerId = Composition.Enabled ? Composition.SelectedLayerId : null,
        CompositionColumnId = Composition.Enabled ? Composition.SelectedColumnId : null,
        CompositionOnAir = Composition.CaptureOnAir(),
        CompositionTabId = Composition.Enabled && Composition.Model is { } t
                              && CompositionTabs.Count(t) > 1
                              ? Composition.TabId : null
    };

    /// <summary>
    /// Passing composition as false skips restoring tabs, cells and On Air, but still restores
    /// selection and outputs. Every step runs inside the try, so a failure only sets the status
    /// text.
    /// </summary>
    private void RestoreSession(SessionState? session, bool composition = true)
    {
        if (session == null) return;
        // Falha na restauração não pode derrubar a abertura do projeto.
        try
        {
        if (Composition.Enabled)
        {
            // On Air: a sessão é restaurada pelas células, não pelos decks.
            if (composition)
            {
                if (session.CompositionTabId is { } tabId) Composition.SelectTab(tabId);
                Composition.Select(session.CompositionLayerId, session.CompositionColumnId);
                // On Air de volta no estado salvo.
                if (AppSettings.CompositionRestoreOnAir
                    && session.CompositionOnAir is { Count: > 0 } onAir)
                    Composition.RestoreOnAir(onAir);
            }
        }
        else
        {
            // The program deck is rebuilt by loading the item into preview and cutting, then
            // pausing and seeking. This must happen before the preview item is loaded, because Cut
            // takes whatever is in preview. Missing items are skipped.
            if (FindItem(session.ProgramId) is { IsMissing: false } prog)
            {
                Switcher.LoadPreview(prog);
                Switcher.Cut();
                if (session.ProgramPaused) Switcher.Pause(Switcher.Program);
                if (session.ProgramPositionMs > 0 && Switcher.Program.CanSeek)
                    Switcher.Seek(Switcher.Program, session.ProgramPositionMs);
            }
            if (FindItem(session.PreviewId) is { IsMissing: false } prev)
            {
                Switcher.LoadPreview(prev);
                // The preview is paused before seeking and played afterwards, so the seek happens
                // on a stopped deck.
                if (!session.PreviewPlaying) Switcher.Preview.Pause();
                if (session.PreviewPositionMs > 0 && Switcher.Preview.CanSeek)
                    Switcher.Preview.Seek(session.PreviewPositionMs);
                if (session.PreviewPlaying) Switcher.Preview.Play();
            }
        }
        if (FindItem(session.SelectedId) is { } sel) SelectedItem = sel;
        if (session.OutputActive && !IsOutputActive && ConfirmOutputFit())
            IsOutputActive = true;
        if (session.AuxActive && !Aux.IsActive) Aux.IsActive = true;
        // Extra aux outputs are matched by id; outputs without an id are never reactivated.
        foreach (var extra in AuxOutputs)
            if (extra.Id is { } extraId
                && session.ExtraAuxActive?.Contains(extraId) == true
                && !extra.IsActive)
                extra.IsActive = true;
        }
        catch (Exception ex) { StatusText = "Não foi possível restaurar os decks: " + ex.Message; }
    }

    /// <summary>Grava a sessão no projeto aberto sem tocar em "sujo" nem na
    /// pilha de histórico. Mantém o arquivo coerente com o estado real sem
    /// poluir o Ctrl+Z.</summary>
    public void SaveSessionQuietly()
    {
        // Runs only for a project that has a path and an existing file. Session and layout are
        // refreshed, but other fields are written as they are in the model, without
        // CollectSettings.
        if (ProjectPath == null || !File.Exists(ProjectPath)) return;
        try
        {
            Project.Settings.Session = CaptureSession();
            if (CaptureLayout != null) Project.Settings.Layout = CaptureLayout();
            ProjectSerializer.Save(Project, ProjectPath);
        }
        catch { /* sessão é conveniência, nunca trava o fechamento */ }
    }

    // ===== settings ←→ UI =====

    /// <summary>Escreve o estado atual da UI em Project.Settings (antes de salvar).</summary>
    public void CollectSettings()
    {
        var s = Project.Settings;
        // Pending composition edits are committed first. Normalize returns true when it changed
        // the model, and only then are listeners notified.
        Composition.CommitPending();
        if (s.Composition is { } comp
            && CompositionRules.Normalize(comp, Items.Select(i => i.Model.Id).ToHashSet()))
            Composition.ModelChanged();
        s.Session = CaptureSession();
        if (CaptureLayout != null) s.Layout = CaptureLayout();
        s.GridView = GridView;
        s.Output.MonitorDeviceName = SelectedMonitor?.DeviceName;
        s.Output.Topmost = OutputTopmost;
        s.Output.AutoOpen = AutoOpenOutput;
        s.Output.WaitScreen = WaitScreenMode;
        s.Output.WaitScreenImagePath = WaitScreenImagePath;
        s.Output.FrameRateChoice = OutputFrameRate;
        CollectAuxOutputs(s);
        s.Audio.DeviceName = SelectedAudioDevice;
        s.Audio.Volume = Volume;
        s.Audio.Mute = Mute;
        s.Transition.FadeMs = FadeMs;
        s.Transition.Default = DefaultTransition;
        s.Transition.DoubleClickTakes = DoubleClickTakes;
        s.Transition.PreviewAutoPlay = PreviewAutoPlay;
        s.Transition.RestartOnTake = RestartOnTake;
    }

    /// <summary>
    /// Returns true when the caller may replace the current state. When Save As is cancelled,
    /// IsDirty stays true, so the caller is stopped.
    /// </summary>
    public bool ConfirmDiscard()
    {
        // Edição pendente da composição entra antes de checar alterações.
        Composition.CommitPending();
        if (!IsDirty) return true;
        var r = MessageBox.Show("O projeto tem alterações não salvas. Salvar antes de continuar?",
            "Peldetec Studio", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (r == MessageBoxResult.Cancel) return false;
        // The Yes path returns true only when the save succeeded and cleared the dirty flag.
        if (r == MessageBoxResult.Yes) { SaveProject(); return !IsDirty; }
        return true;
    }

    /// <summary>
    /// This is where user edits become dirty; changes applied from sync are ignored so they are not
    /// echoed back to the network.
    /// </summary>
    public void MarkDirty()
    {
        if (ApplyingSync) return; // mudança que veio da sincronia não volta à rede
        IsDirty = true;
        _autoSavePending = true;   // só autosavar depois de mudança real do usuário
        OnPropertyChanged(nameof(WindowTitle));
        Sync?.NoteLocalChange();
        NoteHistoryChange();
    }

    // ===== arquivos =====

    [RelayCommand]
    public void AddFiles()
    {
        // A null result means the dialog was cancelled.
        var files = PickMediaFiles();
        if (files != null) AddPaths(files);
    }

    public string[]? PickMediaFiles()
    {
        // The filter offers media files, audio only, or all files.
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Multiselect = true,
            Title = "Adicionar vídeos, imagens e áudio",
            Filter = "Vídeos, imagens e áudio|" + string.Join(";", MediaExtensions.Select(e => "*" + e))
                     + "|Áudio|" + string.Join(";", MediaItem.AudioExtensions.Select(e => "*" + e))
                     + "|Todos os arquivos|*.*"
        };
        return dlg.ShowDialog() == true ? dlg.FileNames : null;
    }

    public void AddPaths(IEnumerable<string> paths)
    {
        // Com composição ativa, os itens novos entram na grade.
        var grid = CompositionEnabled;
        var @new = AddPathsReturning(paths, grid);
        if (!grid || @new.Count == 0) return;
        CompositionUi.PlaceNewItems(@new);
        ApplyRuntimePolicyAll();
    }

    /// <summary>Importa e devolve os itens criados. <paramref name="intoGrid"/>
    /// marca o que entrou na composição.</summary>
    public List<MediaItemViewModel> AddPathsReturning(IEnumerable<string> paths, bool intoGrid = false)
    {
        var result = new List<MediaItemViewModel>();
        // While importing into the grid, ids of newly created models are collected here. The
        // finally clears it even on failure, so later imports do not add to it.
        if (intoGrid) _incomingGridItems = [];
        try { AddPathsInto(paths, result); }
        finally { _incomingGridItems = null; }
        return result;
    }

    /// <summary>
    /// A directory is expanded to its own files only, filtered to media and sorted
    /// case-insensitively, through a nested call. That call keeps its own counter, so a folder of 3
    /// files reports 3 from the inner call while the outer count stays 0.
    /// </summary>
    private void AddPathsInto(IEnumerable<string> paths, List<MediaItemViewModel> result)
    {
        int added = 0;
        foreach (var path in paths)
        {
            if (Directory.Exists(path))
            {
                // Diretório: importa os arquivos suportados em ordem alfabética
                AddPathsInto(Directory.EnumerateFiles(path).Where(IsMediaFile).OrderBy(p => p, StringComparer.OrdinalIgnoreCase), result);
                continue;
            }
            // Missing or unsupported paths are skipped silently.
            if (!File.Exists(path) || !IsMediaFile(path)) continue;
            var model = MediaItem.FromFile(path);
            _incomingGridItems?.Add(model.Id);
            Project.Items.Add(model);
            var vm = new MediaItemViewModel(model);
            Items.Add(vm);
            _ = ProbeAsync(vm);
            result.Add(vm);
            added++;
        }
        if (added > 0)
        {
            MarkDirty();
            StatusText = $"{added} arquivo(s) adicionado(s).";
            // Selection moves to the last item only when nothing is selected yet.
            SelectedItem ??= Items.LastOrDefault();
        }
    }

    /// <summary>
    /// The extension is lowercased before lookup, so .MP4 and .mp4 match the same entry.
    /// </summary>
    public static bool IsMediaFile(string path) =>
        MediaExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    /// <summary>Adiciona e seleciona uma entrada ao vivo.</summary>
    public MediaItemViewModel AddLiveInput(MediaItem item, bool place = true)
    {
        Project.Items.Add(item);
        var vm = new MediaItemViewModel(item);
        Items.Add(vm);
        SelectedItem = vm;
        MarkDirty();
        // Input ao vivo entra direto na composição, como o resto.
        if (CompositionEnabled && place)
            CompositionUi.PlaceNewItems(new[] { vm });
        return vm;
    }

    /// <summary>
    /// On success, the model gets the probed metadata and the error is cleared. On failure, the
    /// message is kept and only the file size is attempted. The view model and input formats are
    /// refreshed either way.
    /// </summary>
    private async Task ProbeAsync(MediaItemViewModel vm)
    {
        vm.IsProbing = true;
        try
        {
            var info = await _probe.ProbeAsync(vm.Path);
            vm.Model.Duration = info.Duration;
            vm.Model.Width = info.Width;
            vm.Model.Height = info.Height;
            vm.Model.Fps = info.Fps;
            vm.Model.Codec = info.Codec;
            vm.Model.SizeBytes = info.SizeBytes;
            vm.Model.ThumbnailPath = info.ThumbnailPath;
            vm.Error = null;
        }
        catch (Exception ex)
        {
            vm.Error = ex.Message;
            // A file that cannot be read here just keeps its previous size.
            try { vm.Model.SizeBytes = new FileInfo(vm.Path).Length; } catch { }
        }
        finally
        {
            vm.IsProbing = false;
            vm.RefreshFromModel();
            RefreshInputFormats();
        }
    }

    /// <summary>Troca o nome exibido na lista, sem mexer no arquivo em disco.</summary>
    public void RenameItem(MediaItemViewModel item, string newName)
    {
        // The name is trimmed; an empty or unchanged name returns without marking dirty.
        newName = newName.Trim();
        if (newName.Length == 0 || newName == item.Name) return;
        item.Model.Name = newName;
        item.Name = newName;
        RefreshNextTexts();
        // Nome do item é o que prefixa o grupo de timers vinculado
        if (item.Model.IsComposite) SyncTimers();
        MarkDirty();
    }

    /// <summary>Contrai/expande todos os itens na lista.</summary>
    public void SetAllCollapsed(bool collapsed)
    {
        // Marks dirty even when no item actually changed state.
        foreach (var i in Items) i.IsCollapsed = collapsed;
        MarkDirty();
    }

    /// <summary>Re-cria os grupos de timers a partir das composições presentes.</summary>
    public void SyncTimers()
    {
        // If the active timer survives the rebuild it stays active; otherwise the first timer
        // becomes active, or none when no timers remain.
        TimerHub.Sync(Items.Select(i => i.Model));
        if (ActiveTimer == null || !Timers.Contains(ActiveTimer))
            ActiveTimer = Timers.FirstOrDefault();
    }

    [RelayCommand]
    public void RemoveSelected()
    {
        if (SelectedItem == null) return;
        var vm = SelectedItem;
        // A célula referencia o ID: remover um input em uso pede confirmação.
        if (Project.Settings.Composition is { } ct
            && CompositionEdits.CellsUsing(ct, vm.Model.Id) is { Count: > 0 } cells
            && MessageBox.Show(CompositionText.RemoveUsedInput(cells.Count),
                "Peldetec Studio", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // An item on air or in preview is taken off its deck before removal.
        if (vm.IsProgram) Switcher.Stop();
        if (vm.IsPreview) Switcher.Preview.Unload();
        var i = Items.IndexOf(vm);
        Items.Remove(vm);
        Project.Items.Remove(vm.Model);
        // Selection moves to the item now at the same index, or to the new last item. For example,
        // removing index 4 of 5 leaves 4 items and selects index min(4,3)=3; an empty list selects
        // nothing.
        SelectedItem = Items.Count == 0 ? null : Items[Math.Min(i, Items.Count - 1)];
        MarkDirty();
    }
}
