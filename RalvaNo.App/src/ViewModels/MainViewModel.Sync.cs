using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using RalvaNo.App.Composite;
using RalvaNo.App.Services;
using RalvaNo.App.Sync;
using RalvaNo.Core.Models;
using RalvaNo.Core.Playback;
using RalvaNo.Core.Projects;
using RalvaNo.Core.Sync;
using RalvaNo.Media.Audio;
using RalvaNo.Media.Compose;
using RalvaNo.Media.Gpu;
using RalvaNo.Media.Streaming;

namespace RalvaNo.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, ICompositionHost, ILed3DSource, IAdvancedOutputHost
{
    /// <summary>Multi-Output da aba NDI/Saídas: aplica assinaturas/formatos/origens já normalizados
    /// e refaz o que a troca exige (telas, saídas). Devolve a recusa, ou null se aplicou.</summary>
    string? IAdvancedOutputHost.ApplyScreens(IReadOnlyList<OutputScreenModel> screens)
    {
        // Máquina escrava: é o master que manda nas saídas; a aba mostra, editar não dá.
        if (IsSyncSlave) return "SLAVE: as saídas acompanham o master (" + Sync.PartnerName + ").";
        // Saídas com fatias ou NDI exigem o recurso correspondente; sem ele, são recusadas.
        var needs = SyncFeatures.Required(Project.Settings);
        // Aux outputs with no entry in the incoming list keep their current keys; they are counted
        // so slices or NDI already on them still need the feature.
        var forScreens = AuxOutputs.Where(a => screens.All(s => s.Id != OutputScreenId.Aux(a.Id)))
                                   .Select(a => a.ScreenKeys).ToList();
        bool anySlices = screens.Any(s => s.Keys.HasSlices) || forScreens.Any(k => k.HasSlices);
        bool anyNdi = screens.Any(s => s.Keys.IsNdi) || forScreens.Any(k => k.IsNdi);
        string? refusal;
        // The assignment inside the condition only runs when the feature is used but not yet
        // required by the settings; a null refusal lets the apply go on.
        if (anySlices && !needs.Contains("OutputSlices") && (refusal = RefuseOutputFeature("OutputSlices")) is not null) return refusal;
        if (anyNdi && !needs.Contains("NdiOutput") && (refusal = RefuseOutputFeature("NdiOutput")) is not null) return refusal;
        // NDI é envio sobre a rede: PRECISA do runtime da NewTek (ndi.video/tools) — pedimos
        // nas telas NDI, antes de ligar.
        foreach (var screen in screens.Where(s => s.Keys.IsNdi))
        {
            // NDI is checked only for outputs that are on and not yet sending NDI, so a switch to
            // NDI on an idle output is never refused for the missing runtime.
            bool ndiOn = screen.Id.IsLed ? IsOutputActive && !LedNdi
                : (AuxOutputs.FirstOrDefault(a => OutputScreenId.Aux(a.Id) == screen.Id) is { } owner
                   && owner.IsActive && !owner.IsNdi);
            if (ndiOn && !NdiRuntimeAvailable())
                return screen.Title + " por NDI: Instale o NDI Runtime (ndi.video/tools) para usar fontes NDI.";
        }
        // Saved before the screens are written, because the LED screen's keys can flip LedNdi.
        var ndiWas = LedNdi;
        foreach (var screen in screens)
            if (screen.Id.IsLed)
                screen.Keys.WriteTo(Project.Settings.Output);
            else if (AuxOutputs.FirstOrDefault(a => OutputScreenId.Aux(a.Id) == screen.Id) is { } o)
                o.ApplyScreen(screen.Keys, screen.Program);
        // A stale NDI error from the previous transport is cleared only when the LED transport
        // actually changed.
        if (LedNdi != ndiWas) _ledNdiError = null;
        AuxOutputChanged();
        // Must run after the keys are written, so masks and framings read the new signature,
        // aspect and origin.
        RebuildLayouts();       // assinatura / aspecto / origem mudaram → máscaras e framings
        OutputScreensChanged();
        return null;
    }

    /// <summary>Congela o quadro atual da entrada: salva como PNG na mesma pasta da fonte e o
    /// insere na lista logo abaixo (como importado).</summary>
    public void CreateImageFrom(MediaItemViewModel item)
    {
        var runtime = item.Runtime;
        if (runtime is null || !InputSnapshot.TryRender(runtime, out var pixels, out var w, out var h, out var stride))
        {
            // There was no runtime, or it gave no frame to render.
            StatusText = $"{item.Name}: sem imagem agora para criar a foto (mande o input para o preview e pause no ponto).";
            return;
        }
        // The folder comes before the try, so the failure message can name it.
        var folder = SnapshotFolder(item);
        // Em segundos da posição atual; sem tempo (ou composto) o nome não leva tempo.
        double? at = runtime.HasTiming && !item.Model.IsComposite ? runtime.PositionMs / 1000.0 : null;
        string file;
        try
        {
            Directory.CreateDirectory(folder);
            // File.Exists is passed so that Unique can pick a name that does not overwrite an
            // earlier snapshot.
            file = InputSnapshotName.Unique(folder, InputSnapshotName.For(item.Name, at), File.Exists);
            InputSnapshot.SavePng(pixels, w, h, stride, file);
        }
        catch (Exception ex) { StatusText = $"Não foi possível salvar a imagem em {folder}: {ex.Message}"; return; }

        // The count is taken first; only a growth after AddPaths shows the import worked, and the
        // new item is then the last one.
        int index = Items.Count;
        AddPaths([file]);                       // importa como qualquer imagem
        if (Items.Count > index)
        {
            var newItem = Items[^1];
            // The index is looked up after the import, because AddPaths only appended at the end.
            MoveItem(newItem, Items.IndexOf(item) + 1);   // logo abaixo da fonte
            SelectedItem = newItem;
        }
        StatusText = $"Imagem criada de {item.Name}: {file}";
    }

    /// <summary>Pasta da fonte (se é arquivo); senão a do projeto; senão Minhas Imagens.</summary>
    private string SnapshotFolder(MediaItemViewModel item)
    {
        try
        {
            // A file that is missing, or a source that is not a file, falls through to the project
            // folder.
            if (item.Model.Kind == MediaKind.File && !item.IsMissing)
            {
                var dir = Path.GetDirectoryName(item.Path);
                if (!string.IsNullOrEmpty(dir)) return dir;
            }
            // A path with no directory part gives null or empty, and this branch is skipped.
            if (ProjectPath is not null && Path.GetDirectoryName(ProjectPath) is { Length: > 0 } pdir)
                return pdir;
        }
        catch { }
        // Also the fallback when a path call throws, because the empty catch swallows the error.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Peldetec Studio");
    }
    #region Sync (Con-Stage)

    /// <summary>Estado da sincronização do Perform (Istmo + Con-Stage).</summary>
    public SyncViewModel Sync { get; private set; }

    /// <summary>Um documento vindo do par está sendo aplicado.</summary>
    public bool ApplyingSync { get; set; }

    /// <summary>Leitura rápida do estado "no ar" para as threads de tick.</summary>
    public bool OnAirFlag => _onAirFlag;
    private void UpdateOnAirFlag()
    {
        // Any active output, recording, stream or virtual camera reader counts as on air.
        _onAirFlag = IsOutputActive || AnyAuxOutputActive() || Encoding.IsRecording || Encoding.IsStreaming || VirtualCameraInUse;
        RefreshVirtualCameraStatus();
        RefreshDisplaySync();
        PowerService.SetLive(_onAirFlag);            // mantém o PC acordado na tomada durante o show
        ChildProcessJob.SetLive(_onAirFlag);         // igualmente nos processos filhos
    }

    public MediaItemViewModel? ItemWithId(Guid? id)
        => id is { } g ? Items.FirstOrDefault(i => i.Model.Id == g) : null;

    /// <summary>Seleciona o item sem marcar a seleção como ação do usuário.</summary>
    public void SetSelectionQuietly(MediaItemViewModel? item)
    {
        // The flag is reset in finally, so an exception in the selection handlers cannot leave
        // later selections quiet.
        _quietSelection = true;
        try { SelectedItem = item; }
        finally { _quietSelection = false; }
    }

    /// <summary>Sonda faltante (item chegou pelo doc sem miniatura ou duração).</summary>
    private static bool NeedsProbe(MediaItem m)
        => m.IsFileBacked && !SyncSlate.IsSlate(m.Path)
           && (m.ThumbnailPath is null || !File.Exists(m.ThumbnailPath) || m.Duration == TimeSpan.Zero);

    /// <summary>Primeira carga (Join): adota o projeto do par e alinha o canvas ao dele.</summary>
    public void SyncLoadProject(Project project, Guid docId, string path)
    {
        // While this is set, other code can tell that the changes come from the partner and not
        // from the user.
        ApplyingSync = true;
        try
        {
            // Canvas é compartilhado no Perform (fonte única = o projeto do par).
            var (pw, ph) = project.Settings.Output.CanvasSize;
            LoadProjectIntoUi(project, path, LoadMode.SyncJoin);
            SyncDocId = docId;
            // The canvas is rebuilt only when the size differs, with rescale: false because the
            // partner's document already holds positions for its size.
            if ((int)CompositeCanvas.Width != pw || (int)CompositeCanvas.Height != ph)
                ApplyCanvas(pw, ph, rescale: false);
        }
        finally { ApplyingSync = false; }
        // Runs after ApplyingSync is cleared, so the reset is not itself seen as part of the sync.
        ScheduleHistoryReset();
    }

    /// <summary>Aplica o documento vindo do par, mesclando as configurações com as locais.
    /// A ordem do documento do par é a fonte única da ordem da playlist.</summary>
    public void SyncApply(DocApplyPlan plan, long? programPositionMs)
    {
        ApplyingSync = true;
        try
        {
            // Settings are merged through SyncFieldPolicy, so fields kept per machine survive the
            // partner's document.
            ApplyDocPlan(plan, programPositionMs,
                s => SyncFieldPolicy.Merge(Project.Settings, s, Sync.Status.PartnerLegacy));
        }
        finally { ApplyingSync = false; }
        ScheduleHistoryReset();   // undo do slave sobre snapshot antigo fundiria o doc do par
    }

    /// <summary>Aplica um <see cref="DocApplyPlan"/> (remove → reordena → atualiza → configurações).</summary>
    private void ApplyDocPlan(DocApplyPlan plan, long? programPositionMs, Func<ProjectSettings?, ProjectSettings?> settings)
    {
        // 1) Removidos: tira antes de mexer em ordem — o que está no ar para, o Preview descarrega.
        foreach (var id in plan.Removed)
        {
            if (ItemWithId(id) is not { } victim) continue;
            // An idle program deck is not stopped, because nothing is on air.
            if (Switcher.Program.Item == victim && !Switcher.IsProgramIdle) Switcher.StopNow();
            if (Switcher.Preview.Item == victim) Switcher.Preview.Unload();
            if (SelectedItem == victim) SetSelectionQuietly(null);
            // Removed from both the view list and the model list, so the two stay in step.
            Items.Remove(victim);
            Project.Items.Remove(victim.Model);
        }
        // 2) Ordem do documento: insere os novos e move os existentes para a posição vinda.
        if (plan.OrderChanged)
        {
            // The document's grid is exposed during the inserts, because new items may need it
            // before the settings are applied in step 4.
            _policyGrid = plan.Settings?.Composition;        // grid do doc durante a inserção
            _policyGridSet = plan.Settings is not null;
            for (int i = 0; i < plan.Items.Count; i++)
            {
                var model = plan.Items[i];
                int cur = IndexOfItem(model.Id);
                if (cur < 0)                                    // item novo
                {
                    var vm = new MediaItemViewModel(model);
                    // Math.Min guards an index past the end while the list is still shorter than
                    // the plan.
                    Items.Insert(Math.Min(i, Items.Count), vm);
                    if (NeedsProbe(model)) ProbeAsync(vm);
                }
                else if (cur != i) Items.Move(cur, i);
            }
            // The temporary grid is cleared once insertion is done.
            _policyGrid = null; _policyGridSet = false;
            // The model list is rebuilt in view order, so saved projects follow the partner's
            // order.
            Project.Items.Clear();
            Project.Items.AddRange(Items.Select(x => x.Model));   // ordem coerente
        }
        // 3) Estado por item.
        foreach (var ch in plan.Changed)
            if (ItemWithId(ch.Item.Id) is { } item) SyncUpdate(item, ch, programPositionMs);
        // 4) Configuração global
        (int w, int h)? newCanvas = null;
        if (plan.Settings is { } s)
            newCanvas = ApplySharedSettings(settings(s), plan.SettingsSections);
        if (plan.Name.Length > 0 && plan.Name != Project.Name) { Project.Name = plan.Name; OnPropertyChanged(nameof(WindowTitle)); }
        RefreshNextTexts(); SyncTimers(); RefreshOverlays(); Switcher.RefreshDeckAudio(); RefreshInputFormats();
        // The canvas is applied last, after items and settings are settled.
        if (newCanvas is { } c) ApplyCanvas(c.w, c.h, rescale: false);
    }

    private int IndexOfItem(Guid id)
    {
        for (int i = 0; i < Items.Count; i++) if (Items[i].Model.Id == id) return i;
        return -1;
    }

    /// <summary>Aplica o diff de um item (por flags):
    /// **FONTE** (kind/path/camadas → recria o runtime e recarrega onde toca);
    /// **CAMADAS** (propriedades → invalida os runtimes do item);
    /// **GEOMETRIA** (ApplyGeometry sem resetar conteúdo);
    /// **TRIM** (clip → ResetCycle em quem toca agora);
    /// **NOME** (nome/collapse).</summary>
    private void SyncUpdate(MediaItemViewModel item, ItemUpdate u, long? programPositionMs)
    {
        // The model is changed in place; the view is refreshed afterwards through
        // RefreshFromModel.
        var m = item.Model;
        var ch = u.Item;
        if (u.Change.HasFlag(ItemChange.Structure))
        {
            // 1) adota kind/path/Layers + metadados e clip do outro lado
            m.Kind = ch.Kind; m.Path = ch.Path; m.Layers = ch.Layers;
            CopyMeta(ch, m);
            CopyClip(ch, m);
            m.Geometry = ch.Geometry;
            item.RefreshFromModel();
            item.Loop = m.Loop; item.IsCollapsed = m.Collapsed;
            // 2) se toca agora: troca o conteúdo preservando a posição (a do master, se o doc trouxe).
            bool live = Switcher.Program.Item == item && !Switcher.IsProgramIdle;
            bool prev = Switcher.Preview.Item == item;
            // Read before ResetRuntime, because the reset can stop the deck.
            bool wasPlaying = Switcher.Program.IsPlaying;
            // The master's position from the document wins; otherwise the current composite
            // position is kept.
            long? p = programPositionMs ?? Switcher.Program.Composite?.LivePositionMs;
            item.LazyRuntime = WantsLazyRuntime(item, GridItemIds());
            // Done after LazyRuntime is set, so the new runtime is built with the right laziness.
            item.ResetRuntime(_dispatcher);
            // Overlay ativo: o runtime novo volta a tocar.
            if (item.IsOverlay && item.Runtime is not null)
            {
                item.IsInputPlaying = true;
                item.Runtime.Resume();
            }
            // Has to run after the reset, or the program would reload the old runtime.
            if (live) Switcher.ReloadProgramSource(p, wasPlaying);   // após o reset
            if (prev) Switcher.LoadPreview(item);
            Composition.ItemSourceChanged(item.Model.Id);   // casas que mostram: re-amarra ao runtime novo
            if (NeedsProbe(m)) ProbeAsync(item);
        }
        else
        {
            if (u.Change.HasFlag(ItemChange.LayerProps))
            {
                // Diff campo a campo das camadas em comum.
                for (int i = 0; i < Math.Min(m.Layers.Count, ch.Layers.Count); i++)
                    foreach (var lp in LayerProperties)
                        lp.SetValue(m.Layers[i], lp.GetValue(ch.Layers[i]));
                if (item.Runtime is { } zr)
                    foreach (var l in zr.Layers) zr.Invalidate(l);
                // Compostos que exibem o item também redesenham.
                foreach (var rt in Composition.RuntimesOf(item.Model.Id))
                    foreach (var l in rt.Layers) rt.Invalidate(l);
            }
            if (u.Change.HasFlag(ItemChange.Geometry))
            {
                m.Geometry = ch.Geometry;
                // The geometry changes while playing, without reloading the content.
                if (item.Runtime is { } gr) InputRuntimes.ApplyGeometry(gr, m);   // na hora, sem resetar conteúdo
                Composition.ItemGeometryChanged(item.Model.Id);
            }
            if (u.Change.HasFlag(ItemChange.Clip))
            {
                CopyClip(ch, m);
                item.Loop = m.Loop; ApplyTrim(item);
                // The trim has changed, so the decks restart their cycle with the new in and out
                // points.
                if (Switcher.Program.Item == item) Switcher.Program.ResetCycle();
                if (Switcher.Preview.Item == item) Switcher.Preview.ResetCycle();
            }
            if (u.Change.HasFlag(ItemChange.Meta))
            {
                CopyMeta(ch, m);
                item.IsCollapsed = m.Collapsed;
            }
            item.RefreshFromModel();
        }
    }

    /// <summary>NÃO inclui Path/Kind (são da fonte: caminho = escolha de cada máquina) —
    /// sincronizar EDIÇÕES, não identidade.</summary>
    private static void CopyMeta(MediaItem from, MediaItem to)
    {
        // Only editable metadata is copied; Path and Kind stay with each machine.
        to.Name = from.Name; to.Collapsed = from.Collapsed;
        to.Duration = from.Duration; to.SizeBytes = from.SizeBytes;
        to.Width = from.Width; to.Height = from.Height;
        to.Fps = from.Fps; to.Codec = from.Codec;
    }

    private static void CopyClip(MediaItem from, MediaItem to)
    {
        // Also carries the follow-on item and its transition, so auto-advance stays the same on
        // both machines.
        to.Loop = from.Loop; to.InPoint = from.InPoint; to.OutPoint = from.OutPoint;
        to.FadeInMs = from.FadeInMs; to.FadeOutMs = from.FadeOutMs;
        to.NextId = from.NextId; to.NextTransition = from.NextTransition; to.NextAfterSeconds = from.NextAfterSeconds;
    }

    /// <summary>Aplica as configurações compartilhadas do documento mesclado e atualiza a UI viva.
    /// Só as seções que vieram no documento são adotadas; as demais ficam as locais.
    /// Retorna o novo canvas, ou null se não mudou.</summary>
    private (int w, int h)? ApplySharedSettings(ProjectSettings s, IReadOnlyCollection<string> sections)
    {
        // Sections the document left out fall back to the local values before the settings are
        // replaced.
        var olds = Project.Settings;
        if (!sections.Contains("Output")) s.Output = olds.Output;
        if (!sections.Contains("Aux")) s.Aux = olds.Aux;
        if (!sections.Contains("ExtraAux")) s.ExtraAux = olds.ExtraAux;
        if (!sections.Contains("Encoding")) s.Encoding = olds.Encoding;
        if (!sections.Contains("Audio")) s.Audio = olds.Audio;
        if (!sections.Contains("Transition")) s.Transition = olds.Transition;
        if (!sections.Contains("Mixer")) s.Mixer = olds.Mixer;
        if (!sections.Contains("Composition")) s.Composition = olds.Composition;
        if (!sections.Contains("Led3D")) s.Led3D = olds.Led3D;
        Project.Settings = s;
        // Grid references are checked against the item ids currently present.
        if (s.Composition is { } cmp) CompositionRules.Normalize(cmp, Items.Select(i => i.Model.Id).ToHashSet());
        // Só um doc com a seção Composition recarrega o grid; senão apenas re-amarra.
        bool compReloaded = sections.Contains("Composition");
        if (compReloaded) Composition.Load(s.Composition);
        else Composition.Rebind(s.Composition);
        if (compReloaded)
            ApplyRuntimePolicyAll();
        // Escalares da UI refletem o doc.
        if (GridView != s.GridView) GridView = s.GridView;
        if (OutputTopmost != s.Output.Topmost) OutputTopmost = s.Output.Topmost;
        if (WaitScreenMode != s.Output.WaitScreen) WaitScreenMode = s.Output.WaitScreen;
        if (WaitScreenImagePath != s.Output.WaitScreenImagePath) WaitScreenImagePath = s.Output.WaitScreenImagePath;
        if (OutputFrameRate != s.Output.FrameRateChoice) OutputFrameRate = s.Output.FrameRateChoice;
        if (Volume != s.Audio.Volume) Volume = s.Audio.Volume;
        if (Mute != s.Audio.Mute) Mute = s.Audio.Mute;
        if (FadeMs != s.Transition.FadeMs) FadeMs = s.Transition.FadeMs;
        if (DefaultTransition != s.Transition.Default) DefaultTransition = s.Transition.Default;
        if (DoubleClickTakes != s.Transition.DoubleClickTakes) DoubleClickTakes = s.Transition.DoubleClickTakes;
        if (PreviewAutoPlay != s.Transition.PreviewAutoPlay) PreviewAutoPlay = s.Transition.PreviewAutoPlay;
        if (RestartOnTake != s.Transition.RestartOnTake) RestartOnTake = s.Transition.RestartOnTake;
        Switcher.ApplySettings(s.Transition, s.Audio);                       // volumes/soma/buses
        if (sections.Contains("Aux")) Aux.LoadFrom(s.Aux);           // LoadFrom recria cada runtime
        if (sections.Contains("ExtraAux")) LoadExtraAuxOutputs(s.ExtraAux);
        RebuildLayouts();
        if (sections.Contains("Mixer"))
        {
            Mixer.Load(s.Mixer);
            // The master device is set again after Load, because the output device is chosen on
            // each machine.
            Mixer.SetMasterDevice(SelectedAudioDevice);                       // device de som escolhido neste PC
        }
        if (sections.Contains("Encoding")) Encoding.OnProjectChanged();
        UpdateWaitScreen();
        var (cw, ch) = s.Output.CanvasSize;
        var (pw, ph) = olds.Output.CanvasSize;
        // Null is returned only when neither the setting nor the live canvas differs from the new
        // size.
        if (cw == pw && ch == ph && cw == (int)CompositeCanvas.Width && ch == (int)CompositeCanvas.Height) return null;
        return (cw, ch);
    }
    #endregion
    /// <summary>Liga/desliga o overlay de um item e, com atraso, avança a opacidade do overlay
    /// na mesma proporção do fade.</summary>
    public void ApplyOverlay(MediaItemViewModel item, bool on, double lateMs)
    {
        if (item.IsOverlay != on) item.IsOverlay = on;
        if (lateMs <= 0) return;
        var vm = _overlays.FirstOrDefault(o => o.Item == item);
        if (vm is null) return;
        // A minimum of 16 ms keeps a zero or tiny FadeMs from dividing by zero. Example: 100 ms
        // late on a 500 ms fade gives 0.2.
        double step = lateMs / Math.Max(16, FadeMs);   // fração do fade já decorrida
        // The result stays within 0 and 1.
        vm.Opacity = on ? Math.Min(1, vm.Opacity + step) : Math.Max(0, vm.Opacity - step);
    }
    #region Câmera virtual

    /// <summary>Driver da câmera virtual veio no pacote ou está instalado neste computador.</summary>
    public bool VirtualCameraAvailable => VirtualCameraDriver.IsBundled || _virtualCameraInstalled;

    /// <summary>Veio no pacote mas ainda não está instalado: mostra o botão de instalar.</summary>
    public bool VirtualCameraNeedsInstall => VirtualCameraDriver.IsBundled && !_virtualCameraInstalled;

    /// <summary>Liga/desliga a câmera virtual. A escolha é do perfil local.</summary>
    public bool VirtualCameraOn
    {
        get => AppSettings.VirtualCamera;
        set
        {
            if (AppSettings.VirtualCamera == value) return;
            AppSettings.VirtualCamera = value;
            OnPropertyChanged(nameof(VirtualCameraOn));
            SettingsService.Save(AppSettings);
            ApplyVirtualCamera();
        }
    }

    public string VirtualCameraStatus => _virtualCameraState;

    /// <summary>Casa a escolha + driver instalado com a câmera: cria ou fecha a dona.</summary>
    private void ApplyVirtualCamera()
    {
        // The camera is created only when the user wants it and the driver is installed.
        bool wanted = AppSettings.VirtualCamera && _virtualCameraInstalled;
        if (wanted && _virtualCamera is null)
        {
            _virtualCamera = new VirtualCamera(Switcher.ProgramCompositor);
        }
        if (!wanted && _virtualCamera is not null)
        {
            // When it is no longer wanted it is disposed, so outside programs stop seeing the
            // feed.
            _virtualCamera.Dispose();
            _virtualCamera = null;
        }
        RefreshVirtualCameraStatus();
    }

    /// <summary>Algum outro programa está lendo a câmera virtual agora.</summary>
    private bool VirtualCameraInUse => _virtualCamera?.InUse ?? false;

    private void RefreshVirtualCameraStatus()
    {
        string state;
        if (!_virtualCameraInstalled)
            state = VirtualCameraDriver.IsBundled
                ? "O driver da câmera não está instalado neste computador."
                : "";
        else if (_virtualCamera is null)
            state = "Desligada. Ligada, os outros programas veem a câmera “Peldetec Studio”.";
        else if (_virtualCamera.InUse)
        {
            var (w, h) = _virtualCamera.Size;
            state = w > 0 ? $"Em uso por outro programa · {w} × {h}" : "Em uso por outro programa";
        }
        else
            state = "Ligada · escolha a câmera “Peldetec Studio” no Zoom, Teams ou Meet.";

        // An unchanged text raises no notification, so the panel stays quiet while this is called
        // from the on-air update.
        if (state == _virtualCameraState) return;     // sem mudança: painel quieto
        _virtualCameraState = state;
        OnPropertyChanged(nameof(VirtualCameraStatus));
    }
    #endregion

    #region Sincronia com o VSync da saída

    /// <summary>Liga/desliga o travamento do compositor ao VSync da saída.</summary>
    public bool SyncToDisplay
    {
        get => AppSettings.SyncToDisplay;
        set
        {
            if (AppSettings.SyncToDisplay == value) return;
            AppSettings.SyncToDisplay = value;
            RalvaNo.Media.Compose.ProgramCompositor.LockToDisplay = value;
            OnPropertyChanged(nameof(SyncToDisplay));
            SettingsService.Save(AppSettings);
            _displaySyncTicks = 0;
            RefreshDisplaySync();
        }
    }

    /// <summary>Descrição da sincronia com a tela (vazio se desligada).</summary>
    public string DisplaySyncText => _displaySyncText;

    private void RefreshDisplaySync()
    {
        // Recalculates only once every 21 calls; the setter zeroes the counter so a toggle shows
        // at once.
        if (_displaySyncTicks-- > 0) return;
        _displaySyncTicks = 20;
        string text;
        if (!AppSettings.SyncToDisplay) text = "";
        else
        {
            var vbl = Switcher.ProgramCompositor.VBlank;
            text = vbl is null
                ? "Vale com a saída do LED ligada e desenhada pela placa de vídeo."
                : RalvaNo.Core.Models.DisplaySync.Describe(Switcher.ProgramCompositor.Fps, vbl.RefreshHz);
        }
        if (text == _displaySyncText) return;
        _displaySyncText = text;
        OnPropertyChanged(nameof(DisplaySyncText));
    }
    #endregion

    [RelayCommand]
    private void InstallVirtualCamera()
    {
        if (!VirtualCameraDriver.RunElevated("--install-vcam"))
            StatusText = "Câmera virtual: a instalação do driver não foi concluída (é preciso permitir como administrador).";
        // Read again after the attempt, whatever the return value said.
        _virtualCameraInstalled = VirtualCameraDriver.IsInstalled;
        OnPropertyChanged(nameof(VirtualCameraAvailable));
        OnPropertyChanged(nameof(VirtualCameraNeedsInstall));
        if (_virtualCameraInstalled)
            StatusText = "Câmera virtual instalada: os outros programas veem “Peldetec Studio”.";
        ApplyVirtualCamera();
    }

    /// <summary>Cópia do projeto (master do par): grava no caminho indicado;
    /// falha de disco não interrompe a sincronização (o show não morre por causa de cópia).</summary>
    public void SyncSaveQuietly(string path)
    {
        // An empty list is never saved, so an empty document cannot overwrite the master's copy.
        if (Project.Items.Count == 0) return;   // lista vazia num show em curso = suspeita
        try
        {
            // Garante a pasta de destino antes de gravar.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            // The live settings are gathered into the project before it is serialized.
            CollectSettings();
            ProjectSerializer.Save(Project, path);
            // A cópia passa a ser o projeto atual e entra nos recentes.
            if (ProjectPath != path || AppSettings.LastProjectPath != path)
            {
                SettingsService.AddRecent(AppSettings, path);
                SettingsService.Save(AppSettings);
            }
            ProjectPath = path;
            // Cleared only after a successful save; on failure the dirty state stays as it was.
            IsDirty = false;
            OnPropertyChanged(nameof(WindowTitle));
        }
        catch (Exception ex) { StatusText = "Não foi possível guardar a cópia do projeto do master: " + ex.Message; }
    }
}
