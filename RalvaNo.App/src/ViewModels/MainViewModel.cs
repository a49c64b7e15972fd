using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalvaNo.App.Composite;
using RalvaNo.App.Services;
using RalvaNo.Core.Licensing;
using RalvaNo.Core.Models;
using RalvaNo.Media.Probe;

namespace RalvaNo.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, ICompositionHost, ILed3DSource, IAdvancedOutputHost
{
    private bool _canvasUiUpdating;

    [ObservableProperty] private CanvasChoice _selectedCanvasChoice = null!;
    [ObservableProperty] private bool _isCustomCanvas;
    [ObservableProperty] private bool _canvasMismatch;

    private RalvaNo.Core.Models.CompositionSettings? _policyGrid;
    private bool _policyGridSet;
    private HashSet<Guid>? _incomingGridItems;

    private DispatcherTimer? _pendingConversionTimer;
    private readonly Dispatcher _dispatcher;
    private readonly MediaProbe _probe;
    private readonly LicenseManager _license;
    private readonly DispatcherTimer _licenseTimer;
    private readonly DispatcherTimer _updateTimer;
    private readonly LiveThumbnails _thumbnails;
    private readonly DispatcherTimer _meters;
    private readonly DispatcherTimer _recordBlink;
    [ObservableProperty] private bool _recordWarningDim;
    private readonly DispatcherTimer _formats;
    private readonly SystemUsageSampler _usage;
    [ObservableProperty] private float _programPeak;
    [ObservableProperty] private float _selectedPeak;
    [ObservableProperty] private bool _soloSelected;
    private DispatcherTimer? _soloVolumeSave;
    [ObservableProperty] private float _soloPeak;
    [ObservableProperty] private string? _soloError;
    private DispatcherTimer? _overlayFade;
    private double _overlayLastStepMs;
    [ObservableProperty] private TimerViewModel? _activeTimer;

    public const int MaxAuxOutputs = 4;

    [ObservableProperty] private RalvaNo.Core.Models.Project _project = null!;
    [ObservableProperty] private string? _projectPath;
    [ObservableProperty] private bool _isDirty;
    [ObservableProperty] private MediaItemViewModel? _selectedItem;
    [ObservableProperty] private bool _gridView;
    [ObservableProperty] private MonitorInfo? _selectedMonitor;
    [ObservableProperty] private string? _selectedAudioDevice;
    [ObservableProperty] private bool _mute;
    [ObservableProperty] private bool _autoOpenOutput;
    [ObservableProperty] private bool _isOutputActive;
    [ObservableProperty] private string? _waitScreenImagePath;
    [ObservableProperty] private LicenseState _licenseState;
    [ObservableProperty] private bool _licenseWarning;
    [ObservableProperty] private bool _licenseCritical;
    private UpdateInfo? _update;
    private CancellationTokenSource? _updateCts;
    [ObservableProperty] private bool _updateAvailable;
    [ObservableProperty] private bool _updateBusy;
    [ObservableProperty] private double _updateProgress;

    public const string ReducedOutputText = "GPU desligada: saída em resolução reduzida";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SuggestedFrameRateText), nameof(SuggestedFrameRateToolTip))]
    private FrameRateChoice? _suggestedFrameRate;
    [ObservableProperty] private int _cpuLevel;
    [ObservableProperty] private int _gpuLevel;
    [ObservableProperty] private string? _usageToolTip;
    private DispatcherTimer? _historyTimer;
    private bool _historyResetPending;
    private DispatcherTimer? _autoSaveTimer;
    private bool _autoSavePending;
    [ObservableProperty] private bool _preview3D;
    [ObservableProperty] private bool _program3D;

    private const int FailoverLookSeconds = 5;

    private NdiOutputScreen? _ledNdiScreen;
    private string? _ledNdiError;
    private bool _ledWindowShown;
    private DispatcherTimer? _outputsTimer;
    private int _failoverCountdown;
    private bool _failoverBusy;
    private string? _failoverPartnerHost;
    private Dictionary<OutputScreenId, ScreenTestCard>? _identifyCards;
    private DispatcherTimer? _identifyTimer;
    private TestCardFrames? _programCard;
    private bool _identifying;
    private bool _programTestCard;
    private bool _syncWasSlave;
    [ObservableProperty] private ScreenLayout? _ledLayout;
    [ObservableProperty] private ScreenTestCard? _ledTestCard;
    [ObservableProperty] private bool _testCardOnAir;
    private volatile bool _onAirFlag;
    private bool _quietSelection;
    private RalvaNo.Media.Streaming.VirtualCamera? _virtualCamera;
    private int _displaySyncTicks;

    public double CanvasWidth => CompositeCanvas.Width;
    public double CanvasHeight => CompositeCanvas.Height;
    public string CanvasLabel => $"{(int)CompositeCanvas.Width} × {(int)CompositeCanvas.Height}";

    public event Action? CanvasChanged;

    private void RefreshCanvasChoices()
    {
        // Guard flag raised while the choice list and custom fields are rewritten, so the property
        // handlers can tell programmatic changes from operator picks; the finally clears it even
        // if a lookup throws.
        _canvasUiUpdating = true;
        try
        {
            var w = (int)CompositeCanvas.Width;
            var h = (int)CompositeCanvas.Height;
            CanvasChoices.Clear();
            foreach (var (label, wh, hh) in StandardCanvases)
                CanvasChoices.Add(new CanvasChoice(label, wh, hh, false));
            if (SelectedMonitor is { Width: > 0, Height: > 0 } mon)
            {
                // The monitor size goes through the same normalization as the canvas, so the "same
                // as LED monitor" entry is compared and offered in canvas terms and not raw
                // monitor pixels.
                var (mw, mh) = CompositeCanvas.Normalize(mon.Width, mon.Height);
                if (!CanvasChoices.Any(c => c.Width == mw && c.Height == mh))
                    CanvasChoices.Add(new CanvasChoice($"Igual ao monitor do LED ({mw} × {mh})", mw, mh, false));
            }
            // The current project size is always present in the list, so the First() lookup below
            // cannot fail when the custom entry is not selected.
            if (!CanvasChoices.Any(c => c.Width == w && c.Height == h))
                CanvasChoices.Add(new CanvasChoice($"{w} × {h} (este projeto)", w, h, false));
            var custom = new CanvasChoice("Personalizada…", 0, 0, true);
            CanvasChoices.Add(custom);
            // The custom entry has a 0 × 0 size and is matched only by IsCustomCanvas, never by
            // dimensions.
            SelectedCanvasChoice = IsCustomCanvas
                ? custom
                : CanvasChoices.First(c => c.Width == w && c.Height == h);
            CustomCanvasWidth = w.ToString();
            CustomCanvasHeight = h.ToString();
        }
        finally { _canvasUiUpdating = false; }
        // These calls run after the flag is cleared, so the info text and bound canvas properties
        // update as normal changes.
        UpdateCanvasInfo();
        OnPropertyChanged(nameof(CanvasWidth));
        OnPropertyChanged(nameof(CanvasHeight));
        OnPropertyChanged(nameof(CanvasLabel));
    }

    /// <summary>"A imagem cabe no monitor? senão, vai cortar como?" — e avisa o que precisa ser avisado.</summary>
    private void UpdateCanvasInfo()
    {
        var w = (int)CompositeCanvas.Width;
        var h = (int)CompositeCanvas.Height;
        if (LedNdi)
        {
            // Saída por NDI: não há janela nem monitor. Mostra o tamanho, as fatias e o aviso do NDI.
            var (lw, lh) = LedNdiSize;
            CanvasMismatch = false;
            var ndi = $"Saída do LED por NDI '{LedNdiNameInUse}': {lw} × {lh}";
            // The slice count is shown only when a layout exists; "1 fatia" is singular, so 3
            // slices read " · 3 fatias".
            var fitCount = LedLayout?.Slices.Count is int k
                ? (k == 1 ? " · 1 fatia" : $" · {k} fatias") : "";
            var warn = OutputScreenKeys.NdiWarning(lw, lh, OutputFrameRate.Fps);
            CanvasInfoText = ndi + fitCount + (warn != null ? " · " + warn : "");
            return;
        }
        // Without a usable monitor width there is nothing to compare, so the mismatch mark and
        // text are cleared and not left stale.
        if (SelectedMonitor is not { Width: > 0 } mon)
        {
            CanvasMismatch = false;
            CanvasInfoText = "";
            return;
        }
        // The cut value from Describe is not used here; only the warning flag and the text reach
        // the UI.
        var (mismatch, _, info) = OutputFit.Describe(
            w, h, LedLayout, mon.Width, mon.Height, "Monitor do LED");
        CanvasMismatch = mismatch;
        CanvasInfoText = info;
    }

    [RelayCommand]
    private void ApplyCustomCanvas()
    {
        // A conta vale como no resto do app ("10000/2" é 5000), nos dois campos.
        if (!MathField.TryEval(CustomCanvasWidth, out var width) ||
            !MathField.TryEval(CustomCanvasHeight, out var height) ||
            width <= 0 || height <= 0)
        {
            StatusText = (
                $"Resolução inválida: use largura e altura em pixels " +
                "(256 a 16384; contas como 10000/2 valem).");
            return;
        }
        if (RequestCanvas(width, height))
            IsCustomCanvas = false;   // confirmada: vale como qualquer resolução da lista
        // This runs on success and on refusal alike, so the fields always show the canvas that is
        // actually in force.
        RefreshCanvasChoices();       // reescreve os campos com o que realmente mudou (ou não)
    }

    /// <summary>
    /// Motivo para recusar a resolução pedida, ou null se ela pode ser usada: os limites do
    /// canvas, o recurso exigido acima de 8192 px e se a placa de vídeo aceita a imagem.
    /// </summary>
    internal string? CanvasRefusal(int width, int height)
    {
        // Validation runs on the raw request, and normalization comes after it, so all later
        // checks and comparisons use the size the canvas would really get.
        var local = CompositeCanvas.Validate(width, height);
        if (local != null) return local;
        var (w, h) = CompositeCanvas.Normalize(width, height);
        // The feature check above 8192 px is skipped when the normalized size equals the current
        // canvas, so a project already that large is never refused its own size.
        if ((w > 8192 || h > 8192) &&
            (w != (int)CompositeCanvas.Width || h != (int)CompositeCanvas.Height))
        {
            var onOld = RefuseOutputFeature("Canvas16384");
            if (onOld != null) return onOld;
        }
        if (CompositeCanvas.NeedsGpuCheck(w, h))
        {
            var gpu = RalvaNo.Media.Gpu.GpuDevice.Current;
            // A device already marked failed skips the allocation test, and a null device makes
            // the comparison false, so in both cases the size is not refused here.
            if (gpu is not { IsFailed: true } && gpu?.CanAllocate(w, h) == false)
                return $"A placa de vídeo não aceita uma imagem de {w} × {h}.";
        }
        return null;
    }

    /// <summary>
    /// Muda a resolução do composto depois de confirmar, reescalando o que já foi montado para o
    /// tamanho novo (o que ocupava a tela inteira continua ocupando; o resto mantém a proporção).
    /// Não muda durante a gravação ou as transmissões.
    /// </summary>
    public bool RequestCanvas(int width, int height)
    {
        // A refusal is shown in the status bar and in a dialog, and the list is rebuilt so the
        // selection goes back to the current size.
        if (CanvasRefusal(width, height) is { } refusal)
        {
            StatusText = refusal;   // a mudança não acontece, e a lista volta atrás
            System.Windows.MessageBox.Show(refusal, "Resolução do projeto",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            RefreshCanvasChoices();
            return false;
        }
        var (w, h) = CompositeCanvas.Normalize(width, height);
        // Asking for the current normalized size counts as success with no rescale and no dialog.
        if (w == (int)CompositeCanvas.Width && h == (int)CompositeCanvas.Height)
        {
            RefreshCanvasChoices();   // a lista volta para a que já está valendo
            return true;
        }
        // The recording and streaming check comes after the equality test, so reselecting the
        // current size still works while encoding.
        if (Encoding.IsRecording || Encoding.IsStreaming)
        {
            MessageBox.Show(
                "Pare a gravação e as transmissões para mudar a resolução do projeto.",
                "Resolução do projeto", MessageBoxButton.OK, MessageBoxImage.Information);
            RefreshCanvasChoices();
            return false;
        }
        var question =
            $"Mudar a resolução do projeto para {w} × {h}?\n\n" +
            "As camadas dos inputs virtuais e os ajustes dos inputs (\"Ajustar…\") são reescalados " +
            "para a nova resolução: o que ocupava a tela inteira continua ocupando, o resto " +
            "mantém a proporção. O que está no PREVIEW e no PROGRAM é recarregado.";
        // Saída ativa num monitor de outro tamanho: avisa que a imagem será encaixada.
        if (IsOutputActive && !LedNdi && LedLayout == null &&
            SelectedMonitor is { } outMon &&
            (outMon.Width != w || outMon.Height != h))
        {
            question += $"\n\nO monitor do LED tem {outMon.Width} × {outMon.Height}" +
                        ": a imagem será encaixada mantendo a proporção (com faixas pretas).";
        }
        if (HasAnySlices())
        {
            question += "\n\nAs fatias da Saída avançada acompanham: as áreas de entrada são " +
                        "reescaladas, as posições na tela não mudam.";
        }
        if (w > 8192 || h > 8192)
            question += "\n\nAcima de 8192 px o projeto só abre corretamente na versão 1.5 ou mais nova.";
        if (MessageBox.Show(
                question, "Resolução do projeto",
                MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
        {
            RefreshCanvasChoices();
            return false;
        }
        // The fit the operator just confirmed is stored, so ConfirmOutputFit will not ask again
        // for this size on this monitor.
        if (IsOutputActive && SelectedMonitor is { } fitMon)
            _acceptedOutputFits.Add(FitKey(w, h, fitMon));   // já confirmada para este monitor
        // ApplyCanvas comes before MarkDirty so the project is only marked changed after the
        // rescale and rebuild have run.
        ApplyCanvas(w, h, rescale: true);
        MarkDirty();
        StatusText = $"Resolução do projeto: {w} × {h}.";
        return true;
    }

    public void ApplyCanvas(int width, int height, bool rescale)
    {
        var (w, h) = CompositeCanvas.Normalize(width, height);
        if (rescale)
        {
            // Aux outputs are collected into the settings before the rescale and reloaded after
            // it, so their slices are rescaled along with the project.
            CollectAuxOutputs(Project.Settings);
            // The rescale uses the old size from CompositeCanvas, so it must run before Set
            // changes it; for example, 1920 × 1080 to 3840 × 2160 doubles the positions.
            CanvasRescale.Apply(Project, CompositeCanvas.Width, CompositeCanvas.Height, w, h);
            ReloadAuxScreens();
        }
        // The size is written to the settings even when Set reports no change, so the saved
        // project always matches the canvas.
        Project.Settings.Output.CanvasSize = (w, h);
        if (CompositeCanvas.Set(w, h))
            RebuildForCanvas();
        RefreshCanvasChoices();   // os campos; e a marcação, se o monitor de saída virou igual
        RebuildLayouts();         // o referencial da posição depende da resolução do projeto
    }

    private bool HasAnySlices()
    {
        var slices = Project.Settings.Output.Slices;
        if (slices is { Count: > 0 }) return true;
        return AuxOutputs.Any(a => a.HasSlices);
    }

    /// <summary>Reabre o que estava em exibição no tamanho novo: os players e texturas da
    /// resolução antiga não servem mais.</summary>
    private void RebuildForCanvas()
    {
        // The session is captured with all outputs marked off, so the restore brings back what was
        // playing without reopening output windows.
        var session = CaptureSession();
        session.OutputActive = false;
        session.AuxActive = false;
        session.ExtraAuxActive = null;
        // The playing list is taken before StopNow and ResetRuntime, which would otherwise clear
        // those flags.
        var wasPlaying = Items
            .Where(i => i.IsInputPlaying || i.IsOverlay).ToList();
        Switcher.StopNow();
        Switcher.Preview.Unload();
        foreach (var item in Items)
        {
            item.ResetRuntime(_dispatcher);
            // Only items that were playing and got a new runtime resume; an item whose runtime was
            // not recreated stays stopped.
            if (wasPlaying.Contains(item) && item.Runtime != null)
            {
                item.IsInputPlaying = true;
                item.Runtime.Resume();
            }
        }
        SyncTimers();
        RefreshOverlays();             // os containers redesenham na resolução nova
        UpdateWaitScreen();            // e a imagem de aguardando volta, no tamanho novo do canvas
        RestoreSession(session, false);
        // The grid runtimes are rebuilt after the session restore, and the CanvasChanged event is
        // raised last, so its listeners see the finished state.
        Composition.RebuildRuntimes();  // as camadas da grade refazem os runtimes
        RefreshInputFormats();
        RefreshVideoHardware();
        CanvasChanged?.Invoke();       // as telas da saída avançada refazem o composto
    }

    private string FitKey(int w, int h, MonitorInfo m)
    {
        // With a layout, the key depends on its design size, which falls back to the monitor size,
        // and on its hash, not on the project size; the same layout on the same monitor therefore
        // asks only once at any canvas size.
        if (LedLayout is { } calib)
        {
            // O encaixe de um layout depende do tamanho para o qual ele foi desenhado e do
            // próprio layout (hash).
            var hash = LayoutHash(calib);
            return $"S{calib.DesignWidth ?? m.Width}x{calib.DesignHeight ?? m.Height}#{hash:X8}@{m.DeviceName}:{m.Width}x{m.Height}";
        }
        // Example of a plain key: "1920x1080@" plus the device name plus ":3840x2160".
        return $"{w}x{h}@{m.DeviceName}:{m.Width}x{m.Height}";
    }

    /// <summary>
    /// Antes de LEVAR o composto à saída: diz se a resolução do projeto bate com o monitor do
    /// LED e avisa (uma vez por combinação: a mesma tela não repete o aviso toda hora).
    /// </summary>
    public bool ConfirmOutputFit()
    {
        UpdateCanvasInfo();   // a faixa da aba acompanha automaticamente
        if (LedNdi) return true;   // a saída é VÍDEO NDI, não um monitor: as dimensões não importam
        if (SelectedMonitor is not { Width: > 0 } mon) return true;
        var w = (int)CompositeCanvas.Width;
        var h = (int)CompositeCanvas.Height;
        var info = OutputFit.Describe(w, h, LedLayout, mon.Width, mon.Height, "Monitor do LED");
        // Item1 is the mismatch flag from Describe; when the image fits, there is nothing to
        // confirm.
        if (!info.Item1) return true;
        var key = FitKey(w, h, mon);
        // When interactive checks are off, the output goes ahead without asking and nothing is
        // recorded.
        if (_acceptedOutputFits.Contains(key) || !InteractiveOutputChecks) return true;
        var ok = MessageBox.Show(
            LedLayout == null
                ? $"A resolução do projeto ({w} × {h}) é diferente da do monitor de saída " +
                  $"({mon.Width} × {mon.Height}).\n\nA imagem será encaixada mantendo a proporção " +
                  "(com faixas pretas)."
                : "As fatias da saída do LED foram desenhadas para outra tela.\n\n" + info.Item3 + ".",
            "Saída do LED", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK;
        if (ok) _acceptedOutputFits.Add(key);   // OK "vale para essa resolução do monitor": a
        return ok;                              // próxima vez que for projetar não pergunta de novo
    }

    // ---- Motor de composição (Modo ProLume).
    public CompositionMode.CompositionEngine Composition { get; }
    /// <summary>VM da ABA COMPOSIÇÃO; null enquanto não foi criada.</summary>
    public CompositionViewModel? CompositionUi { get; internal set; }
    public bool CompositionEnabled => Composition.Enabled;

    /// <summary>"Apagar a grade": tira do projeto as camadas, as colunas e as células do Modo
    /// ProLume, depois de CONFIRMAR.</summary>
    [RelayCommand]
    public void ClearCompositionGrid()
    {
        // Nada a apagar, ou o modo está ligado; no SLAVE a grade é só o espelho do master.
        if (Project.Settings.Composition == null || Composition.Enabled) return;
        // A slave only shows who the master is; the grid on this machine is not touched.
        if (Sync.IsSlave)
        {
            StatusText = "SLAVE: a grade acompanha o master (" + Sync.PartnerName + ").";
            return;
        }
        if (!RalvaNo.App.Views.ConfirmStopWindow.Ask("APAGAR A GRADE?",
                "As camadas, as colunas e as células do Modo ProLume saem deste projeto. " +
                "Os inputs continuam na lista.",
                "Projetos com grade, mesmo desligada, só sincronizam com computadores na 1.5+",
                "Apagar a grade",
                "Cancelar"))
            return;
        // The settings are cleared first and the engine is loaded with null, so the runtime policy
        // that follows sees no grid.
        Project.Settings.Composition = null;
        Composition.Load(null);
        ApplyRuntimePolicyAll();
        MarkDirty();
        OnPropertyChanged(nameof(CompositionEnabled));
        StatusText = "Grade do Modo ProLume apagada.";
    }

    CompositionMode.ICompositionEngine ICompositionHost.Engine => Composition;
    bool ICompositionHost.IsSlave => Sync?.IsSlave ?? false;
}
