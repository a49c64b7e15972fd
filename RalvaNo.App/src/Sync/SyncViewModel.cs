/*
 * Runs the master/slave pairing from the UI side and links the sync engine to the main view model
 * on both computers. Start builds the engine and publisher, and the engine then calls back through
 * the ISyncHost methods here. Each status or role callback copies the engine's status into Status,
 * which re-notifies every derived display property. Role changes switch the main view model
 * between follower mode, with the applier running, and normal mode, with the publisher running on
 * the master. Incoming projection, live, event and preference data reach the applier only while
 * this computer is the slave. Two dispatcher timers refresh local resources and send slave reports
 * while linked.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalvaNo.App.Services;
using RalvaNo.App.ViewModels;
using RalvaNo.App.Views;
using RalvaNo.Media;
using RalvaNo.Media.Compose;
using RalvaNo.Core.Models;
using RalvaNo.Core.Sync;

namespace RalvaNo.App.Sync;

/// Estado e ações do emparelhamento master/slave. Funciona dos dois lados:
/// no master publica o projeto, a mídia e o estado ao vivo; no slave aplica o que chega e a
/// tela fica somente leitura (`FollowerMode`) até ele virar master.
public sealed partial class SyncViewModel : ObservableObject, ISyncHost
{
    /// <summary>
    /// Main view model that both roles read and drive: its switcher, composition, encoding, items
    /// and status text.
    /// </summary>
    private readonly MainViewModel _main;
    private readonly AppSettings _appSettings;
    private readonly Dispatcher _dispatcher;
    private readonly SyncApplier _applier;
    /// <summary>
    /// Created with the object and handed to the engine in Start, so app lines and engine lines
    /// share one log; disposed in Shutdown.
    /// </summary>
    private readonly SyncFileLog _log = new();
    /// <summary>
    /// Calls RefreshLocalResources every 5 s at Background priority on the UI dispatcher; started
    /// by EnterSlave and EnterMaster, stopped by LeaveLink and Shutdown.
    /// </summary>
    private readonly DispatcherTimer _resourcesTimer;
    /// <summary>
    /// Calls ReportSlaveState every second; it has the same start and stop points as the resources
    /// timer, so it only ticks while linked.
    /// </summary>
    private readonly DispatcherTimer _reportTimer;
    /// <summary>
    /// Set once the operator confirms closing a connected master, so a later ConfirmQuit returns
    /// true without asking again.
    /// </summary>
    private bool _quitConfirmed;

    /// Estado da sincronia; ao mudar, notifica todas as propriedades derivadas dele.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Role), nameof(IsSlave), nameof(IsMaster), nameof(PartnerName), nameof(PartnerHost),
        nameof(IsDualMaster), nameof(BadgeText), nameof(BadgeLevel), nameof(HasBadge), nameof(CanTakeStream), nameof(RoleText),
        nameof(LinkDetail), nameof(SlaveDetail), nameof(StateLine), nameof(CopyText), nameof(CopyFraction), nameof(CanTakeOver),
        nameof(TakeOverWaitText), nameof(ConflictText), nameof(HasConflicts), nameof(IsLinked), nameof(Peers), nameof(PeerRows),
        nameof(HasNoPeers), nameof(ThisComputer))]
    private SyncStatus _status = new();
    /// <summary>
    /// Set by OnConsentRequested and cleared by AnswerConsent, by LeaveLink, or by OnStatusChanged
    /// once the status no longer has a ConsentPeer.
    /// </summary>
    [ObservableProperty] private string? _consentText;
    [ObservableProperty] private string? _takeoverNotice;          // aviso discreto: este computador assumiu

    /// <summary>
    /// Replaced as a whole by each RefreshLocalResources result, which is also handed to the
    /// engine.
    /// </summary>
    public LocalResources LocalResources { get; private set; } = new();
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ChecklistSummary), nameof(ChecklistReady), nameof(HasLinkChecklist))]
    private IReadOnlyList<ChecklistRow> _linkChecklist = Array.Empty<ChecklistRow>();
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ChecklistSummary), nameof(ChecklistReady))]
    private IReadOnlyList<ChecklistRow> _localChecklist = Array.Empty<ChecklistRow>();

    /// <summary>
    /// Raw items behind LocalChecklist, kept so ReportSlaveState can send the same list to the
    /// master in the slave report.
    /// </summary>
    private List<ChecklistItem> _localItems = new();

    [ObservableProperty] private string _connectAddress = string.Empty;
    /// <summary>
    /// Filled only on the slave from live states owned by another node, and emptied when a live
    /// state has no owner or after StartStreams runs.
    /// </summary>
    private List<int> _masterStreams = new();                 // slots que o master estava transmitindo

    /// <summary>
    /// Settings is a clone of the saved sync settings, so edits in the sync tab stay out of
    /// _appSettings until ApplySettings. The engine is not created here; Start does that.
    /// </summary>
    public SyncViewModel(MainViewModel main, AppSettings settings, Dispatcher dispatcher)
    {
        _main = main;
        _appSettings = settings;
        _dispatcher = dispatcher;
        Settings = SyncJson.Clone(settings.Sync);
        _applier = new SyncApplier(main, this, dispatcher);

        _resourcesTimer = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = TimeSpan.FromSeconds(5) };
        _resourcesTimer.Tick += (_, _) => RefreshLocalResources();
        _reportTimer = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = TimeSpan.FromSeconds(1) };
        _reportTimer.Tick += (_, _) => ReportSlaveState();

        // Local composition events go out only from the master, and not while ApplyingSync is set,
        // so changes made while applying incoming sync data are not published again.
        main.Composition.EventRaised += ev =>
        {
            if (Role == SyncRole.Master && !_main.ApplyingSync)
                Publisher?.PublishCompositionEvent(ev);
        };
    }

    public SyncEngine? Engine { get; private set; }
    public SyncPublisher? Publisher { get; private set; }
    public SyncSettings Settings { get; }

    public event Action? ShowTabRequested;
    public event Action? ConflictsRequested;

    // ---- Estado de exibição ----

    public string ChecklistSummary
    {
        get
        {
            // Link rows come first, then local rows; SyncChecklist.Summary builds the text from
            // the combined items.
            var all = LinkChecklist.Concat(LocalChecklist).Select(r => r.Item);
            return SyncChecklist.Summary(all);
        }
    }

    /// Pronto para colocar no ar: nenhuma linha pendente.
    public bool ChecklistReady
    {
        get
        {
            // Two empty lists give no match for Any, so an empty checklist counts as ready.
            var all = LinkChecklist.Concat(LocalChecklist);
            // `Error` and `Warning` rows block readiness. Any other state counts as ready.
            return !all.Any(r => r.Item.State is ChecklistState.Error or ChecklistState.Warning);
        }
    }

    public bool HasLinkChecklist => LinkChecklist.Count > 0;

    public SyncRole Role => Status.Role;
    public bool IsSlave => Status.Role == SyncRole.Slave;
    public bool IsMaster => Status.Role == SyncRole.Master;
    /// <summary>
    /// A standalone computer still counts as linked while an automatic rejoin is pending, so the UI
    /// keeps showing the link while the engine looks for the old partner.
    /// </summary>
    public bool IsLinked => Status.Role != SyncRole.Standalone || Status.AutoRejoinPending;

    /// <summary>
    /// A null or empty name falls back to a generic label; BadgeText, RoleText and the dialogs all
    /// use this value.
    /// </summary>
    public string PartnerName => string.IsNullOrEmpty(Status.PartnerName) ? "outro computador" : Status.PartnerName;
    /// Só o endereço, sem porta.
    public string PartnerHost => Status.PartnerAddress.Split(':')[0];
    public bool IsDualMaster => Status.Phase == SyncPhase.DualMaster;

    /// Relógio do master.
    public double MasterNow => Engine?.MasterNow ?? 0;
    public bool HasMasterClock => Engine?.HasMasterClock ?? false;

    public IReadOnlyList<DiscoveredPeer> Peers => Status.Peers;

    /// Computadores na mesma rede: cada um com a lista de funções que falta
    /// para este projeto, para o botão CONECTAR não ser cego a uma app antiga.
    public IReadOnlyList<SyncPeerRow> PeerRows
    {
        get
        {
            // Rebuilt on every read from the current project's required features and each peer's
            // advertised features; NoteLocalChange raises the change after project edits.
            var required = SyncFeatures.Required(_main.Project.Settings);
            return Status.Peers.Select(p => new SyncPeerRow(p, SyncFeatures.PeerLacks(required, p.Features))).ToList();
        }
    }
    public bool HasNoPeers => Status.Peers.Count == 0;

    /// Linha de gravação: gravando, erro de gravação ou a preferência de gravar junto com o master.
    public string RecordLine
    {
        get
        {
            // Checked in order, so a record error shows only when not recording and the preference
            // text only when there is neither. ReportSlaveState re-notifies it every second.
            if (_main.Encoding.IsRecording) return "● Gravando junto com o master (cópia de segurança)";
            if (_main.Encoding.RecordError is { } err) return "Gravação: " + err;
            return Settings.RecordWithMaster ? "Grava junto quando o master gravar" : "Não grava junto com o master";
        }
    }

    /// <summary>
    /// A blank setting shows the engine's default media folder; ProjectCopyPath and OpenMediaFolder
    /// use the same fallback.
    /// </summary>
    public string MediaFolderText => string.IsNullOrWhiteSpace(Settings.MediaFolder) ? SyncEngine.DefaultMediaFolder() : Settings.MediaFolder;
    public string RecordFolderText => string.IsNullOrWhiteSpace(Settings.RecordFolder) ? "Pasta de gravação do projeto" : Settings.RecordFolder;
    public string SearchFoldersText
    {
        get => string.Join(Environment.NewLine, Settings.SearchFolders);
        set
        {
            // Splitting on '\n' and trimming also drops the '\r' of Windows line ends.
            // "A\r\n\r\nB" becomes "A\r", "\r", "B", trims to "A", "", "B", and blank entries are
            // removed to give ["A", "B"].
            Settings.SearchFolders = value.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            OnPropertyChanged(nameof(SearchFoldersText));
        }
    }

    public void SetMediaFolder(string folder) { Settings.MediaFolder = folder; OnPropertyChanged(nameof(MediaFolderText)); }
    public void SetRecordFolder(string folder) { Settings.RecordFolder = folder; OnPropertyChanged(nameof(RecordFolderText)); }
    public void AddSearchFolder(string folder)
    {
        // The duplicate check ignores case; a duplicate leaves the list unchanged and raises no
        // notification.
        if (Settings.SearchFolders.Contains(folder, StringComparer.OrdinalIgnoreCase)) return;
        Settings.SearchFolders.Add(folder);
        OnPropertyChanged(nameof(SearchFoldersText));
    }

    /// Transmissão: pode assumir quando o outro computador transmite ou transmitia.
    public bool CanTakeStream => Status.Role != SyncRole.Standalone
        && !_main.Encoding.IsStreaming
        && (Status.PartnerStreaming || (Status.Promoted && _masterStreams.Count > 0));

    /// Selo do emparelhamento: papel deste computador e, no master, o que há a avisar sobre o slave.
    public string? BadgeText
    {
        get
        {
            // For a master, the first matching check wins, from most severe down: two masters,
            // disconnected, slave not recording (only if the master records and RecordWithMaster
            // is set), conflicts, then files pending. A promoted master with a takeover time skips
            // all these checks.
            var st = Status;
            switch (st.Role)
            {
                case SyncRole.Slave:
                    return "● SLAVE de " + PartnerName;
                case SyncRole.Master when st.Promoted && st.PromotedAtUtc is { } at:
                    return $"● MASTER (assumiu às {at.ToLocalTime():HH:mm})";
                case SyncRole.Master:
                    if (IsDualMaster)
                        return "⚠ DOIS MASTERS";
                    if (!st.Connected)
                        return "⚠ SLAVE DESCONECTADO";
                    if (st.Slave is { } sl)
                    {
                        if (_main.Encoding.IsRecording && !sl.Recording && Settings.RecordWithMaster)
                            return "⚠ SLAVE NÃO ESTÁ GRAVANDO";
                        if (sl.Conflicts > 0)
                            return $"⚠ SLAVE: {sl.Conflicts} conflito(s)";
                        if (sl.FilesPending > 0)
                            return $"● MASTER · slave copiando {sl.FilesPending}" +
                                   (sl.BytesPerSec > 0 ? " · " + SyncText.Speed(sl.BytesPerSec) : "");
                    }
                    return "● MASTER · slave: " + PartnerName + " ✓";
                default:
                    // A standalone computer shows a badge only while linking, while waiting for
                    // consent, or while an automatic rejoin has a partner name; otherwise null
                    // hides the badge.
                    return st.Phase is SyncPhase.Linking or SyncPhase.AwaitingConsent
                        ? "… conectando"
                        : st.AutoRejoinPending && st.PartnerName.Length > 0
                            ? "… procurando " + st.PartnerName
                            : null;
            }
        }
    }

    public bool HasBadge => BadgeText is not null;
    /// <summary>
    /// Level 0 when there is no badge or it doesn't start with ⚠. Level 2 for two masters or a
    /// disconnected slave, level 1 for other warnings: "⚠ SLAVE: 2 conflito(s)" gives 1.
    /// </summary>
    public int BadgeLevel => BadgeText?.StartsWith('⚠') != true ? 0
        : (IsDualMaster || BadgeText.Contains("DESCONECTADO")) ? 2 : 1;

    /// Papel deste computador em uma linha.
    public string RoleText => Status.Role switch
    {
        SyncRole.Master when Status.Promoted && Status.PromotedAtUtc is { } at
            => $"MASTER (assumiu às {at.ToLocalTime():HH:mm})" + (Status.Connected ? " · slave: " + PartnerName : ""),
        SyncRole.Master => Status.Connected ? "MASTER · slave: " + PartnerName : "MASTER · aguardando o slave " + PartnerName + "…",
        SyncRole.Slave => "SLAVE de " + PartnerName,
        _ => Status.Phase switch
        {
            SyncPhase.Linking => "Conectando…",
            SyncPhase.AwaitingConsent => "Aguardando permissão no master…",
            _ => Status.AutoRejoinPending ? "Independente · procurando " + PartnerName + "…" : "Independente (sem ligação)",
        },
    };

    /// Segunda linha do cartão "Sincronia": host da conexão, plataforma, app e qualidade do relógio.
    public string LinkDetail
    {
        get
        {
            // Empty while disconnected. Otherwise the host, platform and app are always shown, and
            // the parts below are added only when known.
            var st = Status;
            if (!st.Connected)
                return string.Empty;
            var d = $"{PartnerHost} · {st.PartnerPlatform} {st.PartnerApp}";
            // A NaN or infinite RTT is left out, so no latency part appears.
            if (double.IsFinite(st.RttMs))
                d += $" · latência {st.RttMs:0.0} ms";
            if (st.ClockQuality.Length > 0)
                d += " · relógio " + st.ClockQuality;
            return d;
        }
    }

    /// <summary>
    /// Status line for the connected computer's card: the sync state first, then the optional
    /// latency, clock and composition parts, joined with " · ".
    /// </summary>
    public string StateLine
    {
        get
        {
            var p = Status;
            if (!p.Connected)
                return "Sem ligação com o master: assumindo em instantes se ele não voltar…";

            // The first part depends on the phase. Syncing with files pending gives "syncing" and
            // Swapping gives "asking to take over". Any other case, including Syncing with nothing
            // pending, reports synced, marked when blocking conflicts exist.
            var parts = new List<string>
            {
                p.Phase == SyncPhase.Syncing && p.FilesPending > 0
                    ? "Sincronizando…"
                    : p.Phase == SyncPhase.Swapping
                        ? "Pedindo para assumir…"
                        : p.BlockingConflicts > 0 ? "Sincronizado (com conflitos)" : "Sincronizado ✓"
            };
            if (double.IsFinite(p.RttMs))
                parts.Add($"latência {p.RttMs:0.0} ms");
            if (p.ClockQuality.Length > 0)
                parts.Add("relógio: " + p.ClockQuality);

            // Shown as an absolute value in whole milliseconds, with ⚠ only once the applier has
            // been off for at least 3000 ms: -42.6 gives "composição 43 ms".
            if (_applier.CompositionErrorMs is { } errComp)
                parts.Add((_applier.CompositionOffForMs >= 3000 ? "⚠ " : "") + $"composição {Math.Abs(errComp):0} ms");
            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// The master's view of the slave report: media, inputs and recording always, and program
    /// error, composition, record error and warnings only when present.
    /// </summary>
    public string? SlaveDetail
    {
        get
        {
            // Null on every role except a master that has received a slave report.
            if (Status.Role != SyncRole.Master || Status.Slave is not { } s)
                return null;
            var parts = new List<string>
            {
                s.FilesPending > 0
                    ? $"copiando {s.FilesPending} arquivo(s)" +
                      (SyncText.CopySpeed(s.BytesPending, s.BytesPerSec) is { } cs ? " a " + cs : "")
                    : "mídia ✓",
                s.Conflicts > 0 ? $"{s.Conflicts} conflito(s)" : "entradas ✓",
                s.Recording ? "gravando ✓" : "não está gravando"
            };
            // A program error under 1 ms either way is left out.
            if (Math.Abs(s.ProgramErrorMs) >= 1)
                parts.Add($"programa {s.ProgramErrorMs:0} ms");

            if (s.CompositionErrorMs is { } errComp)
                parts.Add($"composição {Math.Abs(errComp):0} ms");
            if (s.RecordError is not null)
                parts.Add("gravação: " + s.RecordError);
            if (s.Warnings is { } warnings) parts.AddRange(warnings);   // o que o operador precisa agir

            return "Slave: " + string.Join(" · ", parts);
        }
    }

    /// Linha da cópia da mídia do projeto ao slave ("Copiando mídia: faltam X de Y (Z) · velocidade");
    /// null quando não há cópia a mostrar.
    public string? CopyText
    {
        get
        {
            // Null when nothing is pending, including zero or negative counts.
            if (Status.FilesPending <= 0) return null;
            var t = $"Copiando mídia: faltam {Status.FilesPending} de {Status.FilesTotal} ({SyncText.Size(Status.BytesPending)})";
            var s = SyncText.CopySpeed(Status.BytesPending, Status.BytesPerSec);
            return t + (s is null ? "" : " · " + s);
        }
    }

    /// Fração 0–1 da cópia registrada (bytes já entregues sobre o total), 0 sem cópia.
    public double CopyFraction
    {
        get
        {
            // The total is the sum of the sizes of all transfers in the status. With transfers of
            // 300 and 700 bytes and 250 pending, it gives 750/1000 = 0.75. The clamp keeps the
            // result in 0–1 if the pending count is larger than the total.
            long total = Status.Transfers.Sum(t => t.Size);
            return total > 0 ? Math.Clamp((total - Status.BytesPending) / (double)total, 0, 1) : 0;
        }
    }

    /// "Assumir como master" no slave só fica liberado com a cópia terminada ou sem ligação com o master.
    public bool CanTakeOver => Status.Role != SyncRole.Slave || !Status.Connected || !Status.CopyingMedia;
    public string? TakeOverWaitText => CanTakeOver
        ? null
        : "\"Assumir como master\" fica liberado quando a cópia da mídia terminar. Se o master cair, este computador assume sozinho.";

    public bool HasConflicts => Status.Conflicts.Count > 0;

    /// Linha do sino: entrada sem equivalente neste computador é bloqueadora; NDI ainda não visto é só aviso.
    public string? ConflictText => Status.BlockingConflicts switch
    {
        > 0 => $"⚠ {Status.BlockingConflicts} entrada(s) sem equivalente neste computador: aparecem como SEM INPUT DEFINIDO.",
        _ when Status.Conflicts.Count > 0 => $"{Status.Conflicts.Count} aviso(s) de entrada (NDI ainda não visto)",
        _ => null,
    };

    public string ThisComputer
    {
        get
        {
            // Falls back to the OS machine name, "?" for no addresses and "-" for no port.
            var name = Status.MachineName.Length > 0 ? Status.MachineName : Environment.MachineName;
            var ips = Status.LocalAddresses.Count > 0 ? string.Join(", ", Status.LocalAddresses) : "?";
            var port = Status.Port > 0 ? Status.Port.ToString() : "-";
            return $"{name} · IPs: {ips} · porta {port}";
        }
    }

    /// <summary>
    /// Returns early when disabled by the environment variable or when an engine already exists, so
    /// repeated calls create only one engine.
    /// </summary>
    public void Start()
    {
        // RALVANO_DISABLE_SYNC=1 não liga a sincronia.
        if (Environment.GetEnvironmentVariable("RALVANO_DISABLE_SYNC") == "1")
            return;
        if (Engine is not null) return;
        var identity = new SyncIdentity
        {
            MachineName = Environment.MachineName,
            Platform = "Windows",
            App = AppPaths.AppVersion,
            // RALVANO_DEV_SYNC_LEGACY=1 emula um computador mais antigo nos testes de QA
            Features = Environment.GetEnvironmentVariable("RALVANO_DEV_SYNC_LEGACY") == "1" ? null : SyncFeatures.Supported
        };
        // The engine gets its own clone of the saved sync settings, not the Settings being edited;
        // ApplySettings later pushes edits through UpdateSettings.
        var engine = new SyncEngine(this, SyncJson.Clone(_appSettings.Sync), new SyncStore(AppPaths.SyncStorePath), identity, _log);
        Engine = engine;
        Publisher = new SyncPublisher(_main, engine, _dispatcher);
        // The on-air flag and required features are set before engine.Start, and Status is copied
        // only after it.
        engine.SetOnAirProvider(() => _main.OnAirFlag);
        engine.SetRequiredFeatures(SyncFeatures.Required(_main.Project.Settings));
        engine.Start();
        Status = engine.Status;
        // When the engine will rejoin as slave, the status bar shows the partner being searched
        // for.
        if (engine.WillRejoinAsSlave)
            _main.StatusText = "Procurando o master " + Status.PartnerName + "…";
    }

    public bool WillRejoinAsSlave => Engine?.WillRejoinAsSlave == true;

    /// <summary>
    /// Timers, applier and publisher stop before the engine is disposed, and Engine is set to null;
    /// the log is disposed last.
    /// </summary>
    public void Shutdown()
    {
        _resourcesTimer.Stop();
        _reportTimer.Stop();
        _applier.Stop();
        Publisher?.Stop();
        Engine?.Dispose();
        Engine = null;
        _log.Dispose();
    }

    public void Log(string line) => _log.Write("[app] " + line);

    /// <summary>
    /// Queues the action on the UI dispatcher without waiting, so the engine can hand work to the
    /// UI thread from any thread.
    /// </summary>
    public void Post(Action action) => _dispatcher.BeginInvoke(action);

    public void OnRoleChanged(SyncRole role, RoleChangeReason reason)
    {
        // Status is refreshed before the role methods run, so PartnerName and Role already show
        // the new state; RefreshBadges does nothing unless this computer is now the slave.
        if (Engine is { } e) Status = e.Status;
        switch (role)
        {
            case SyncRole.Master: EnterMaster(reason); break;
            case SyncRole.Slave: EnterSlave(reason); break;
            default: LeaveLink(reason); break;
        }
        RefreshBadges();
    }

    public void OnStatusChanged()
    {
        if (Engine is not { } e) return;
        Status = e.Status;
        // Item badges are refreshed on every status change only on the slave, because copy
        // progress changes with each update.
        if (Status.Role == SyncRole.Slave) RefreshBadges();
        // A consent prompt left on screen is cleared once the engine no longer has a consent peer.
        if (ConsentText is not null && Status.ConsentPeer is null)
            ConsentText = null;
    }

    /// <summary>
    /// Like the other Apply methods below, it drops the input unless this computer is currently the
    /// slave.
    /// </summary>
    public void ApplyProjection(ProjectionUpdate update)
    {
        if (Role != SyncRole.Slave) return;
        _applier.ApplyProjection(update);
    }

    public void ApplyLive(LiveState live)
    {
        // Live states with At ≤ 0 are ignored.
        if (Role != SyncRole.Slave || live.At <= 0) return;
        // A live state owned by another node records its streams; one owned by this node leaves
        // the list unchanged; one with no owner clears it.
        if (live.StreamOwner is { } owner && owner != Status.NodeId)
            _masterStreams = live.LiveStreams.ToList();
        else if (live.StreamOwner is null)
            _masterStreams = new List<int>();
        // The master's wall-clock offset (0 without an engine) is shared by TimerViewModel and
        // ProgramClock so local clocks follow the master; EnterMaster and LeaveLink reset it to
        // zero.
        TimerViewModel.WallOffset = TimeSpan.FromMilliseconds(Engine?.MasterWallOffsetMs ?? 0);
        ProgramClock.WallOffset = TimerViewModel.WallOffset;
        _applier.ApplyLive(live);
    }

    public void ApplyEvent(SyncEvent ev, double lateMs)
    {
        if (Role != SyncRole.Slave) return;
        _applier.ApplyEvent(ev, lateMs);
    }

    public void ApplyCompositionEvent(CompositionEventBody ev, double lateMs)
    {
        if (Role != SyncRole.Slave) return;
        _applier.ApplyCompositionEvent(ev, lateMs);
    }

    public void ApplyOperatorPrefs(OperatorPrefsBody prefs)
    {
        if (Role != SyncRole.Slave) return;
        _applier.ApplyOperatorPrefs(prefs);
    }

    public void PublishNow() => Publisher?.PublishNow();

    public void OnSwapRequested(Guid requestId)
    {
        // Termina as transições em curso e publica o estado antes de aceitar a troca.
        _main.Switcher.FinishTransitionNow();
        _main.Composition.FinishTransitionsNow();
        // Publishing after the transitions end and before AcceptSwap sends the partner the settled
        // state before the roles change.
        Publisher?.PublishNow();
        Engine?.AcceptSwap(requestId);
    }

    public async void OnStreamStopRequested(Guid requestId)
    {
        // Slots are captured before stopping, because stopped streams no longer report IsLive or
        // IsReconnecting.
        var slots = _main.Encoding.Streams.Where(s => s.IsLive || s.IsReconnecting).Select(s => s.Index).ToList();
        try
        {
            await _main.Encoding.StopAllStreamsAsync();
        }
        catch
        {
        }
        // A failed stop is swallowed, so the engine still receives StreamsStopped with the
        // captured slots.
        Engine?.StreamsStopped(requestId, slots);
        _main.StatusText = "Transmissão passada para " + PartnerName + ".";
    }

    /// <summary>
    /// An empty slot list falls back to _masterStreams; StartStreams then falls back to every
    /// enabled, configured stream if that is empty too.
    /// </summary>
    public void OnStreamHandoverReady(List<int> slots) => StartStreams(slots.Count == 0 ? _masterStreams : slots);

    public void OnStreamHandoverFailed(string message)
    {
        _main.StatusText = message;
        MessageBox.Show(message, "Assumir transmissão", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// Shows the prompt text and flashes the main window when one exists; the answer comes back
    /// through AnswerConsent.
    /// </summary>
    public void OnConsentRequested(string peerName, string address)
    {
        ConsentText = $"🔗 {peerName} ({address}) quer se conectar como SLAVE deste computador. O projeto dele será substituído por este e ele passa a espelhar tudo.";
        if (Application.Current?.MainWindow is { } win) FlashWindow.Flash(win);
    }

    // --------------------------------------------------------------------

    private void EnterSlave(RoleChangeReason reason)
    {
        // Publishing stops and the applier is reset before follower mode is turned on for the
        // switcher and composition; output checks go non-interactive, and both timers start so
        // reports flow to the master.
        TakeoverNotice = null;
        Publisher?.Stop();
        _applier.Reset();
        _main.Switcher.FollowerMode = true;
        _main.Composition.FollowerMode = true;
        _main.InteractiveOutputChecks = false;
        _main.StatusText = $"SLAVE de {PartnerName}: este computador espelha o master. Os comandos ficam no master.";
        Log($"este computador agora é SLAVE de {PartnerName} ({reason})");
        RefreshLocalResources();
        _resourcesTimer.Start();
        _reportTimer.Start();
        OnPropertyChanged(nameof(IsSlave));
    }

    /// <summary>
    /// The applier stops before automation resumes, and clocks return to local time before the
    /// publisher starts.
    /// </summary>
    private void EnterMaster(RoleChangeReason reason)
    {
        _applier.Stop();
        _main.Switcher.ResumeAutomation();
        _main.InteractiveOutputChecks = true;
        TimerViewModel.WallOffset = TimeSpan.Zero;
        ProgramClock.WallOffset = TimeSpan.Zero;
        Publisher?.Start();
        _main.Composition.ResumeAutomation();
        _resourcesTimer.Start();
        _reportTimer.Start();
        // Failover and a closed partner leave a takeover notice and flash the window; Forced and
        // Swap only set the status text; other reasons just clear the notice.
        switch (reason)
        {
            case RoleChangeReason.Failover:
            case RoleChangeReason.PartnerClosed:
                var why = reason == RoleChangeReason.PartnerClosed ? "foi fechado" : "parou de responder";
                TakeoverNotice = $"O MASTER {PartnerName} {why} às {DateTime.Now:HH:mm:ss} — este computador assumiu como MASTER. Troque a entrada no switcher de vídeo.";
                _main.StatusText = "Este computador assumiu como MASTER.";
                if (Application.Current?.MainWindow is { } win) FlashWindow.Flash(win);
                break;
            case RoleChangeReason.Forced:
            case RoleChangeReason.Swap:
                TakeoverNotice = null;
                _main.StatusText = "Este computador agora é o MASTER. Troque a entrada no switcher de vídeo.";
                break;
            default:
                TakeoverNotice = null;
                break;
        }
        Log($"este computador agora é MASTER ({reason})");
    }

    private void LeaveLink(RoleChangeReason reason)
    {
        _applier.Stop();
        Publisher?.Stop();
        _main.Switcher.ResumeAutomation();
        _main.Composition.ResumeAutomation();
        _main.InteractiveOutputChecks = true;
        TimerViewModel.WallOffset = TimeSpan.Zero;
        ProgramClock.WallOffset = TimeSpan.Zero;
        TakeoverNotice = null;
        ConsentText = null;
        _resourcesTimer.Stop();
        _reportTimer.Stop();
        // Clears the sync badge on every item, since RefreshBadges only updates them on the slave.
        foreach (var item in _main.Items)
            item.SyncBadge = null;
        // The status text changes only for a plain disconnect.
        if (reason == RoleChangeReason.Disconnected)
            _main.StatusText = "Sincronia desligada: este computador está independente.";
        Log($"este computador está independente ({reason})");
    }

    [RelayCommand]
    public void RefreshChecklist()
    {
        // The local items are built first and kept in _localItems for the slave report.
        _localItems = SyncChecklist.Local(ChecklistInput());
        LocalChecklist = _localItems.Select(i => new ChecklistRow(i)).ToList();
        // The link checklist gets the count of composition items still copying, or 0 when that
        // count is null off the slave.
        LinkChecklist = SyncChecklist.Link(Status, AppPaths.AppVersion, CompositionFilesPending() ?? 0).Select(i => new ChecklistRow(i)).ToList();
    }

    /// Itens da composição do projeto cuja mídia ainda está copiando. Só no slave.
    private int? CompositionFilesPending()
    {
        // Null unless this computer is the slave and the project has a composition.
        if (Role != SyncRole.Slave || _main.Project.Settings.Composition is not { } c) return null;
        // Gathers item ids from every cell of every layer into a set, then counts project items in
        // that set whose media is still copying.
        var ids = c.Layers.SelectMany(l => l.Cells).Select(cell => cell.ItemId).ToHashSet();
        return _main.Items.Count(i => ids.Contains(i.Model.Id) && SyncApplier.IsStillCopying(i.Model));
    }

    [RelayCommand] private void CheckAgain()
    {
        RefreshLocalResources();
        RefreshChecklist();
    }

    /// Retrato deste computador para a checklist.
    private ChecklistLocal ChecklistInput()
    {
        // Builds the checklist input from the encoder settings; RecordKbps below adds the video
        // record bitrate to the audio bitrate.
        var enc = _main.Encoding.Settings;
        // No slave, a pasta de gravação escolhida na sincronia, se houver; senão a do encoder.
        var recordFolder = Role == SyncRole.Slave && !string.IsNullOrWhiteSpace(Settings.RecordFolder)
            ? Settings.RecordFolder
            : _main.Encoding.RecordFolder;
        // An encoder width of 0 means encoding at program size, and any encoder other than X264
        // counts as hardware.
        return new ChecklistLocal
        {
            Role = Role,
            OutputActive = _main.IsOutputActive,
            CanvasWidth = (int)_main.CanvasWidth,
            CanvasHeight = (int)_main.CanvasHeight,
            MonitorWidth = _main.SelectedMonitor?.Width ?? 0,
            MonitorHeight = _main.SelectedMonitor?.Height ?? 0,
            AudioDevice = _main.SelectedAudioDevice,
            LicenseOk = _main.LicenseState is RalvaNo.Core.Licensing.LicenseState.Valid or RalvaNo.Core.Licensing.LicenseState.Trial,
            LicenseText = _main.LicenseText,
            FreeDiskBytes = FreeSpace(recordFolder),
            RecordKbps = enc.RecordBitrateKbps + enc.AudioBitrateKbps,
            EncodeAtProgramSize = enc.Width == 0,
            RecordWithMaster = Settings.RecordWithMaster,
            StreamsConfigured = _main.Encoding.Streams.Count(s => s.Config.Enabled && s.Config.IsConfigured),
            EncodeWidth = enc.Width,
            EncodeHeight = enc.Height,
            HardwareEncoder = enc.Encoder != VideoEncoder.X264,
            LedLayout = _main.LedNdi ? null : _main.LedLayout,   // saída só por NDI não conta contra o LED
            LedNdi = _main.LedNdi,
            Outputs = _main.ChecklistOutputs()
        };
    }

    /// <summary>
    /// Returns -1 when the path has no root or when any step throws; a relative folder is resolved
    /// against the current directory by GetFullPath.
    /// </summary>
    private static long FreeSpace(string folder)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(folder));
            return root is { Length: > 0 } ? new DriveInfo(root).AvailableFreeSpace : -1;
        }
        catch
        {
            return -1;
        }
    }

    private void ReportSlaveState()
    {
        // The record line and stream button are re-notified on every tick, and the checklist is
        // refreshed on any linked role; everything below runs only for the slave with an engine.
        OnPropertyChanged(nameof(RecordLine));
        OnPropertyChanged(nameof(CanTakeStream));
        if (Role != SyncRole.Standalone)
            RefreshChecklist();
        if (Role != SyncRole.Slave || Engine is not { } engine) return;

        var warnings = new List<string>();
        if (_main.CanvasMismatch && _main.IsOutputActive)
            warnings.Add("monitor do LED com outra resolução (imagem encaixada)");
        if (_main.SelectedAudioDevice == null)
            warnings.Add("sem saída de áudio");

        // Erro do programa: posição local contra a do master projetada para agora.
        double programError = 0;
        // Compares only when both the master's program and the local composite are running with
        // timing; otherwise the error stays 0.
        if (_applier.LastLive?.Program is { Idle: false } liveProgram &&
            _main.Switcher.Program.Composite is { HasTiming: true } liveComposite)
        {
            // Expected position is the master's sampled position plus master time elapsed since
            // the sample, with negative elapsed time clamped to 0. PositionMs 10000 sampled at
            // 5000, MasterNow 5400 and a local 10420 give +20 ms.
            var expected = liveProgram.PositionMs +
                           (liveProgram.Playing ? Math.Max(0, MasterNow - liveProgram.SampledAt) : 0);
            programError = liveComposite.LivePositionMs - expected;
        }

        // Read once here; it goes into the report even when the composition warnings below are
        // skipped.
        var errComp = _applier.CompositionErrorMs;
        if (_main.Composition.Enabled && _applier.LastLive?.Composition is { } lc)
        {
            // Layer numbers in the warnings are 1-based.
            for (int i = 0; i < lc.Layers.Count; i++)
            {
                if (lc.Layers[i].ItemId is not { } id) continue;
                var item = _main.ItemWithId(id);
                if (item is not null && SyncApplier.IsStillCopying(item.Model))
                    warnings.Add($"camada {i + 1}: mídia ainda copiando");
            }
            // Só acusa composição fora do master depois de 3 s contínuos.
            if (errComp is { } e && _applier.CompositionOffForMs >= 3000)
                warnings.Add($"composição {e:0} ms fora do master há mais de 3 s");
        }

        engine.ReportSlaveState(new SyncEngine.SlaveReport
        {
            Checklist = _localItems,
            Recording = _main.Encoding.IsRecording,
            RecordError = _main.Encoding.RecordError,
            ProgramErrorMs = programError,
            Warnings = warnings.Count > 0 ? warnings : null,
            CompositionErrorMs = errComp,
            CompositionFilesPending = CompositionFilesPending()
        });
    }

    /// Mede as fontes (devices do NDI demoram um pouco a aparecer) e atualiza o que o
    /// relatório da conexão manda.
    public void RefreshLocalResources(Action? done = null)
    {
        // The done callback runs only after the new snapshot is stored and passed to the engine.
        LocalSources.Gather(_dispatcher, r =>
        {
            LocalResources = r;
            Engine?.SetLocalResources(r);
            done?.Invoke();
        });
    }

    public void NoteLocalChange()
    {
        // Required features are recomputed on every local change; the master then publishes, the
        // slave schedules a save, and a standalone computer does neither.
        Engine?.SetRequiredFeatures(SyncFeatures.Required(_main.Project.Settings));
        OnPropertyChanged(nameof(PeerRows));
        if (Role == SyncRole.Master)
            Publisher?.NoteLocalChange();
        else if (Role == SyncRole.Slave)
            _applier.ScheduleSave();
    }

    /// Aviso antes de o master abrir um projeto que o slave não suporta; null se não há o que avisar.
    public string? OpenProjectQuestion(ProjectSettings proposed)
    {
        // Null unless this is a connected master with an engine; otherwise the text names the
        // partner, its app and the missing features.
        if (Role != SyncRole.Master || !Status.Connected || Engine is null)
            return null;
        var lacks = SyncFeatures.Missing(SyncFeatures.Required(proposed), Status.PartnerFeatures);
        return lacks.Count == 0 ? null : SyncFeatures.OpenUnlinksText(PartnerName, Status.PartnerApp, lacks);
    }

    public void OverlayChanged(MediaItemViewModel item)
    {
        // Só o master publica a troca de overlay.
        if (Role != SyncRole.Master || _main.ApplyingSync) return;
        // The event carries the cue cause, item id, on/off state and current fade length, so the
        // slave can repeat the same fade.
        Publisher?.PublishEvent(new SyncEvent { Kind = SyncEventKind.Overlay, Cause = _main.Switcher.CueCause, ItemId = item.Model.Id, On = item.IsOverlay, DurationMs = _main.FadeMs });
    }

    public string ProjectCopyPath(string name)
    {
        // Uses the same blank-setting fallback to the engine's default media folder as
        // MediaFolderText.
        var folder = string.IsNullOrWhiteSpace(Settings.MediaFolder) ? SyncEngine.DefaultMediaFolder() : Settings.MediaFolder;
        var safe = PortablePath.SafeName(string.IsNullOrEmpty(name) ? "Projeto" : name, 40);
        // An empty name becomes "Projeto", giving `<media folder>/Projeto/Projeto.ralvano`. The name
        // is cut to 40 characters by `SafeName`.
        return Path.Combine(folder, safe, safe + ".ralvano");
    }

    public void RefreshBadges()
    {
        if (Role != SyncRole.Slave) return;
        // Per item the badge is chosen in order: copying, then no input, then mapped to a local
        // device; an item with none of these gets no badge.
        var transfers = Status.Transfers;
        foreach (var item in _main.Items)
        {
            Status.ItemStates.TryGetValue(item.Model.Id, out var st);
            string? badge = null;
            int level = 0;
            if (st?.Copying == true)
            {
                // Matches the item's copy to an unfinished transfer by remote path.
                var transfer = transfers.FirstOrDefault(x => x.RemotePath == st.CopyingPath && !x.Done);
                // A failed transfer gives level 2. An active transfer with a known size shows an
                // integer percent (Received 512 of 2048 gives 25%); anything else shows as queued.
                if (transfer?.Error is not null) { badge = "FALHA NA CÓPIA"; level = 2; }
                else if (transfer is { Active: true, Size: > 0 }) badge = $"COPIANDO {transfer.Received * 100 / transfer.Size}%";
                else badge = "NA FILA";
            }
            else if (st?.NoInput == true) { badge = "SEM INPUT DEFINIDO"; level = 1; }
            else if (st?.MappedTo is { } mapped) { badge = "→ " + DeviceLabel(mapped); }
            // Item properties are written only when the value differs.
            if (item.SyncBadge != badge) item.SyncBadge = badge;
            if (item.SyncBadgeLevel != level) item.SyncBadgeLevel = level;
        }
    }

    /// URL do binding local mapeado para o item do master: "tela 720×480", nome limpo ou URL.
    public static string DeviceLabel(string url)
    {
        // Screens show their video_size. Other URLs use the unescaped name parameter when
        // non-empty, then the parser's device name, then the raw URL.
        var d = DeviceUrl.Parse(url);
        if (DeviceUrl.IsScreen(url))
            return "tela " + d.Get("video_size");
        var name = d.Get("name");
        if (name is { Length: > 0 })
            return Uri.UnescapeDataString(name);
        return d.DeviceName("") ?? url;
    }

    // ---- Ações ----

    [RelayCommand]
    private void Connect(DiscoveredPeer? peer)
    {
        // Joins by node id only when the main view model allows discarding the current project and
        // the dialog is confirmed.
        if (peer is null || !ConfirmJoin(peer.MachineName)) return;
        Engine?.ConnectAsSlave(peer.NodeId);
    }

    [RelayCommand]
    private void ConnectByAddress()
    {
        // The typed address is trimmed, and a blank one is ignored.
        var address = ConnectAddress.Trim();
        if (address.Length == 0 || !ConfirmJoin(address)) return;
        Engine?.ConnectAsSlave(address);
    }

    /// <summary>
    /// Short-circuits: if discarding the project is refused, the confirmation dialog never opens.
    /// </summary>
    private bool ConfirmJoin(string name) => _main.ConfirmDiscard() &&
        ConfirmStopWindow.Ask(
            "CONECTAR COMO SLAVE",
            "Este computador vai espelhar " + name + ": o projeto daqui será substituído pelo do master.",
            "A tela fica escurecida e somente leitura; os comandos ficam no master. Se o master cair, este computador assume sozinho.",
            "CONECTAR COMO SLAVE",
            "Cancelar");

    [RelayCommand]
    private void Disconnect()
    {
        if (!ConfirmStopWindow.Ask(
                "DESCONECTAR?",
                "Este computador e " + PartnerName + " ficam independentes.",
                "Nenhum dos dois volta a se conectar sozinho. Para ligar de novo, use \"Conectar como SLAVE\" no computador que vai espelhar.",
                "DESCONECTAR",
                "Cancelar"))
            return;
        Engine?.Disconnect();
    }

    [RelayCommand]
    private void TakeOver()
    {
        if (!ConfirmStopWindow.Ask(
                "ASSUMIR COMO MASTER?",
                "Este computador passa a ser o MASTER e " + PartnerName + " vira SLAVE.",
                "Troque a entrada no switcher de vídeo para este computador. Se o outro não responder em 2 segundos, este assume mesmo assim.",
                "ASSUMIR COMO MASTER",
                "Cancelar"))
            return;
        // The engine decides what happens if the partner doesn't answer; this only starts the
        // request.
        TakeOverNow();
    }

    /// Assume o comando sem confirmação.
    public void TakeOverNow() => Engine?.TakeOverAsMaster();

    [RelayCommand]
    private void KeepThisAsMaster()
    {
        if (!ConfirmStopWindow.Ask(
                "MANTER ESTE COMO MASTER?",
                PartnerName + " vira SLAVE e passa a espelhar este computador.",
                "Antes, confira que o switcher de vídeo está na entrada deste computador.",
                "MANTER ESTE",
                "Cancelar"))
            return;
        Engine?.KeepThisAsMaster();
    }

    // ---- Transmissão ----

    [RelayCommand]
    private void TakeStream()
    {
        // While connected, the stream is handed over through the engine; when disconnected, it
        // starts here from the master's last slots after a stronger warning.
        if (Status.Connected)
        {
            if (!ConfirmStopWindow.Ask(
                    "ASSUMIR A TRANSMISSÃO?",
                    PartnerName + " para a transmissão e ela começa neste computador.",
                    "Quem está assistindo pode ver um corte de alguns segundos.",
                    "ASSUMIR TRANSMISSÃO",
                    "Cancelar"))
                return;
            Engine?.RequestStreamHandover();
            _main.StatusText = "Pedindo a transmissão a " + PartnerName + "…";
        }
        else
        {
            if (!ConfirmStopWindow.Ask(
                    "ASSUMIR A TRANSMISSÃO?",
                    PartnerName + " não responde, mas pode ainda estar transmitindo (se só a rede entre os dois caiu).",
                    "Confira antes: transmitir dos dois computadores com a mesma chave derruba os dois.",
                    "TRANSMITIR DAQUI",
                    "Cancelar"))
                return;
            TakeStreamNow();
        }
    }

    /// Assume a transmissão sem pedir confirmação.
    public void TakeStreamNow()
    {
        // Same split as TakeStream, without dialogs.
        if (Status.Connected)
            Engine?.RequestStreamHandover();
        else
            StartStreams(_masterStreams);     // master sumiu: o que ele transmitia por último
    }

    /// <summary>
    /// Runs as async void, so callers don't wait for the streams to start.
    /// </summary>
    private async void StartStreams(List<int> slots)
    {
        // An empty slot list means every enabled, configured stream.
        var list = slots.Count > 0 ? slots : _main.Encoding.Streams
            .Where(s => s.Config.Enabled && s.Config.IsConfigured).Select(s => s.Index).ToList();
        // Out-of-range indexes are skipped, and each stream is started in turn, waiting for each
        // before the next.
        foreach (var index in list)
            if (index >= 0 && index < _main.Encoding.Streams.Count)
                await _main.Encoding.Streams[index].StartAsync(false);
        // The master's stream list is cleared after the attempt whether or not any stream started;
        // the status text comes from IsStreaming.
        _masterStreams = new List<int>();
        _main.StatusText = _main.Encoding.IsStreaming
            ? "Transmissão assumida por este computador."
            : "A transmissão não iniciou: veja o status do stream.";
        OnPropertyChanged(nameof(CanTakeStream));
    }

    [RelayCommand]
    private void AnswerConsent(string allow)
    {
        ConsentText = null;
        // Only the exact strings "1" or "true" allow; anything else refuses.
        Engine?.AnswerConsent(allow == "1" || allow == "true");
    }

    [RelayCommand]
    private void DismissTakeoverNotice()
    {
        TakeoverNotice = null;
    }


    [RelayCommand] private void ShowTab() => ShowTabRequested?.Invoke();
    [RelayCommand] private void OpenConflicts() => ConflictsRequested?.Invoke();

    public void Resolve(SyncConflict conflict, BindingChoice choice, string? local, bool applyToAll)
        => Engine?.ResolveConflict(conflict.Ref, choice, local, applyToAll);

    public bool FineCorrection
    {
        get => _appSettings.SyncFineCorrection;
        // Unlike Settings, it is written to the app settings and saved at once; setting the same
        // value does nothing.
        set { if (_appSettings.SyncFineCorrection == value) return; _appSettings.SyncFineCorrection = value; OnPropertyChanged(); SettingsService.Save(_appSettings); }
    }

    [RelayCommand]
    private void ApplySettings()
    {
        // A negative on-air transfer limit is raised to 0 before saving.
        Settings.TransferLimitOnAirMBps = Math.Max(0, Settings.TransferLimitOnAirMBps);
        // The stored settings and the engine each get their own clone, so later edits in the UI
        // reach neither until the next apply.
        _appSettings.Sync = SyncJson.Clone(Settings);
        SettingsService.Save(_appSettings);
        Engine?.UpdateSettings(SyncJson.Clone(Settings));
        // Turning sync on with no engine running starts it; Start still honours the disable
        // variable.
        if (Settings.Enabled && Engine is null)
            Start();
        _main.StatusText = "Configurações da sincronia salvas.";
    }

    [RelayCommand]
    private void OpenLog()
    {
        var path = SyncFileLog.PathOn(DateTime.Now);
        try
        {
            // Opens today's log file if it exists, otherwise the logs folder; failures to open are
            // ignored.
            Process.Start(new ProcessStartInfo(File.Exists(path) ? path : AppPaths.LogsDir) { UseShellExecute = true });
        }
        catch
        {
        }
    }

    [RelayCommand]
    private void OpenMediaFolder()
    {
        var path = string.IsNullOrWhiteSpace(Settings.MediaFolder) ? SyncEngine.DefaultMediaFolder() : Settings.MediaFolder;
        try
        {
            // The folder is created first so the shell has something to open; failures are
            // ignored.
            Directory.CreateDirectory(path);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch
        {
        }
    }

    public bool ConfirmQuit()
    {
        // Asks only on a connected master that hasn't confirmed yet; every other case allows
        // quitting.
        if (Role != SyncRole.Master || !Status.Connected || _quitConfirmed) return true;
        // A cancel stores false, so the question is asked again on the next attempt.
        _quitConfirmed = ConfirmStopWindow.Ask(
            "FECHAR O MASTER?",
            "O slave " + PartnerName + " assume como MASTER assim que este fechar.",
            "Troque a entrada no switcher de vídeo para o outro computador.",
            "FECHAR",
            "Cancelar");
        return _quitConfirmed;
    }
}
