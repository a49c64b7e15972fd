/*
 * Runs the whole two-computer sync on one background thread that owns every piece of state. UI
 * calls, socket callbacks and worker threads only put actions on a blocking queue; Loop drains it
 * and calls Tick on a fixed interval for pings, failover, redial, deadlines, Live resends, file
 * copies, deferred saves and status posts. A control connection passes a Hello/Auth handshake, and
 * then consent, an explicit link or RoleResolver decides which side is master. The master sends a
 * full snapshot first and then diffs, Live state, events and operator preferences. The slave
 * projects what it receives onto local media and pulls missing files over separate short-lived
 * file connections. A term counter orders role changes so that messages from an older term are
 * dropped.
 */
using System.Collections.Concurrent;
using RalvaNo.Core.Models;

namespace RalvaNo.Core.Sync;

// -----------------------------------------------------------------------------
// O núcleo da sincronia. Uma thread dona de todo o estado: a UI e os sockets só
// enfileiram ações, nunca mexem no estado. Assim não há corrida entre "aceitar a
// conexão" e os botões, nem entre o papel mudar e os projetos que já estão chegando.
// -----------------------------------------------------------------------------
public sealed class SyncEngine : IDisposable
{
    /// <summary>
    /// Host callbacks are always wrapped in _host.Post instead of being called directly from the
    /// sync thread, so host code never runs inside the state-owning loop.
    /// </summary>
    readonly ISyncHost _host;
    /// <summary>
    /// The only path by which other threads reach the state. Actions run one at a time, in the
    /// order added, on _thread; once CompleteAdding is called, Enqueue silently drops new ones.
    /// </summary>
    readonly BlockingCollection<Action> _queue = new();
    readonly SyncStore _store;
    /// <summary>
    /// Loaded from the store in the constructor and written back into the store's data by
    /// SaveStore; OnTransferDone adds each copied file to it.
    /// </summary>
    readonly FileIndex _files = new();
    /// <summary>
    /// Fed one sample per Pong from the control connection and reset in AdoptControl, so offsets
    /// measured against an earlier link never mix with the current one.
    /// </summary>
    readonly ClockSync _clockSync = new();
    /// <summary>
    /// Loaded from the partner record's Projections and copied back to it in SetRole, Reproject and
    /// SaveStore; it is also exposed as OutboundMap and consulted by ResolveServePath.
    /// </summary>
    readonly ProjectionMemory _memory = new();
    readonly SyncIdentity _identity;
    readonly ISyncLog _log;
    readonly IMonotonicClock _clock;
    /// <summary>
    /// Every interval and timeout the loop uses comes from here (SyncTimings.Default unless
    /// injected), apart from the fixed 3000 ms dial, 500/300 ms flush, 150 ms status, 200 ms rate
    /// and 2000 ms save values.
    /// </summary>
    readonly SyncTimings _t;
    /// <summary>
    /// Created in the constructor but not started until Start, so construction alone opens no
    /// sockets and runs no loop.
    /// </summary>
    readonly Thread _thread;
    readonly MediaLocator _locator;

    /// <summary>
    /// Volatile because Enqueue, file-copy threads and the Fetch continuation delegate read it from
    /// outside the sync thread.
    /// </summary>
    volatile bool _disposed;
    /// <summary>
    /// Replaced as a whole object by UpdateSettings; the PIN, port and folders are read from
    /// whichever instance is current at the time.
    /// </summary>
    SyncSettings _settings;

    // rede
    BeaconService? _beacon;
    /// <summary>
    /// Stays null when binding the port fails; ListeningPort then reports 0 and that 0 is what goes
    /// out in Hello and beacons.
    /// </summary>
    SyncListener? _listener;
    /// <summary>
    /// Kept so every status snapshot can keep showing the bind failure until the listener starts
    /// successfully.
    /// </summary>
    string? _listenError;
    /// <summary>
    /// Keyed by NodeId; each beacon replaces the entry, and Tick removes entries that have not been
    /// heard for a while.
    /// </summary>
    readonly Dictionary<Guid, DiscoveredPeer> _peers = new();

    // papel e mandato
    SyncRole _role = SyncRole.Standalone;
    /// <summary>
    /// Finer-grained progress inside a role; several paths set it right after SetRole, because
    /// SetRole itself leaves the phase alone.
    /// </summary>
    SyncPhase _phase = SyncPhase.Idle;
    /// <summary>
    /// Mandate counter. Every master decision raises it, and control messages carrying a lower term
    /// are dropped as stale. Connection threads read it through the Term delegate with
    /// Interlocked.Read.
    /// </summary>
    long _term;
    /// <summary>
    /// True after this node became master by failover or because the partner closed; it goes to
    /// peers in Hello and RoleView so the resolver can weigh it.
    /// </summary>
    bool _promoted;
    DateTimeOffset? _promotedAt;

    // o outro computador
    SyncConnection? _control;
    /// <summary>
    /// The remembered partner record from the store; it outlives individual connections and is what
    /// auto-rejoin dials.
    /// </summary>
    PartnerRecord? _partner;
    /// <summary>
    /// Time of the last Ping sent on the control link; Tick sends the next one after
    /// PingIntervalMs.
    /// </summary>
    double _lastPingAt;
    /// <summary>
    /// -1 means the link is not known to be down. Otherwise it holds the monotonic time the partner
    /// was last heard, and the failover and rejoin delay are measured from it.
    /// </summary>
    double _linkDownSince = -1;
    /// <summary>
    /// Earliest time Tick may auto-dial again; BackOffRedial and OnClosed move it forward.
    /// </summary>
    double _nextDialAt;
    /// <summary>
    /// -1 means there is no feature-refusal backoff; it is cleared by AdoptControl and
    /// SetRequiredFeatures.
    /// </summary>
    double _redialBackoffUntil = -1;
    /// <summary>
    /// Allows one dial thread at a time; it is reset only inside the actions the dial thread
    /// enqueues, so a second Dial call is ignored until the first one settles.
    /// </summary>
    bool _dialing;
    /// <summary>
    /// Set when the operator or the peer unlinks, or when a rejoin finds no master; it stops
    /// auto-dial. Only an explicit LinkAsSlave dial clears it.
    /// </summary>
    bool _rejoinSuppressed;
    /// <summary>
    /// Features the local project needs; a peer lacking any of them is refused, and a connected
    /// slave lacking a newly required one gets unlinked.
    /// </summary>
    List<string> _requiredFeatures = [];
    /// <summary>
    /// Remembers which refusal combinations were already logged, so repeated redials do not flood
    /// the log.
    /// </summary>
    readonly HashSet<string> _featureRefusalsLogged = new(StringComparer.Ordinal);
    /// <summary>
    /// Counts every refusal, including the ones not logged; tests read it through Volatile.Read.
    /// </summary>
    int _featureRefusals;
    /// <summary>
    /// Operator-facing text copied into each status snapshot; null hides it.
    /// </summary>
    string? _message;

    // o que espera o aceite do operador
    (SyncConnection Conn, HelloBody Hello)? _consent;
    /// <summary>
    /// When Tick passes this time with the request still pending, the connection is rejected as
    /// unanswered.
    /// </summary>
    double _consentUntil;

    // pedido de troca de papel em andamento
    Guid? _swapRequest;
    /// <summary>
    /// When it passes, Tick forces the swap instead of waiting any longer.
    /// </summary>
    double _swapDeadline;

    // pedido para trazer a transmissão a este computador
    Guid? _handoverRequest;
    double _handoverDeadline;
    /// <summary>
    /// True when the partner is known to be streaming. Live's StreamOwner sets it on the slave, and
    /// a completed handover clears it.
    /// </summary>
    bool _partnerStreaming;

    // master: o que mandar
    SyncDocument? _latestDoc;
    LiveState? _latestLive;
    /// <summary>
    /// Baseline for diffs. Null means nothing has been sent on this link, so the next publish must
    /// be a full snapshot.
    /// </summary>
    SyncDocument? _lastSentDoc;
    bool _needSnapshot;
    /// <summary>
    /// Starts empty so the first Live after a snapshot always counts as changed.
    /// </summary>
    string _lastLiveSig = "";
    double _lastLiveSentAt;
    /// <summary>
    /// Raised by each PublishEvent and stamped on every Live, so the slave can tell which events a
    /// Live already reflects.
    /// </summary>
    long _eventSeq;

    // master: sequência dos eventos de composição
    long _compositionSeq;

    // master: o que o slave está fazendo
    SlaveStatusBody? _slaveStatus;

    // slave: o que chegou
    OperatorPrefsBody? _latestPrefs;
    /// <summary>
    /// JSON of the last preferences sent. Despite its section it is used on the master by SendPrefs
    /// to skip identical resends; PublishDocument clears it so a new snapshot carries the
    /// preferences again.
    /// </summary>
    string? _lastSentPrefsJson;
    /// <summary>
    /// The master's document as last received; patches are applied to it in place. Null means a
    /// snapshot is needed before any patch can apply.
    /// </summary>
    SyncDocument? _mirror;
    LiveState? _mirrorLive;
    /// <summary>
    /// DocId of the document the host currently has. OnSnapshot compares against it to choose a
    /// full replace rather than an update, and PublishDocument also sets it.
    /// </summary>
    Guid? _appliedDocId;
    /// <summary>
    /// Last projection result; status reads its conflicts and item states, and BuildSlaveStatus
    /// reads its blocking conflicts.
    /// </summary>
    ProjectionResult? _projection;
    /// <summary>
    /// Serialized items plus settings of the last projection handed to the host; a non-forced
    /// reprojection that produces the same string is not posted again.
    /// </summary>
    string _projectionSig = "";
    /// <summary>
    /// Defaults to never on air until SetOnAirProvider replaces it; ServeFiles calls it from file
    /// threads to decide the throttle.
    /// </summary>
    Func<bool> _isOnAir = () => false;

    // o que o resolutor pode usar NESTE computador (bancos, fontes, DLLs)
    LocalResources _localResources = new();

    // arquivos
    readonly List<TransferInfo> _transfers = [];
    /// <summary>
    /// Consecutive failures per remote path; reset on success. CopyingMedia and the retry delay
    /// depend on it.
    /// </summary>
    readonly Dictionary<string, int> _transferFailures = new(StringComparer.Ordinal);
    /// <summary>
    /// At most one copy runs at a time; StartNextTransfer starts nothing while this is set.
    /// </summary>
    TransferInfo? _activeTransfer;
    SlaveReport _slaveReport = new();
    /// <summary>
    /// _copiedAt at -1 means CopyRate has taken no sample yet.
    /// </summary>
    double _lastStatusSentAt, _copiedAt = -1;
    long _copiedBytes;
    /// <summary>
    /// Smoothed bytes per second. CopyRate updates it, and PostStatus only reads the last value.
    /// </summary>
    double _copyRate;

    // O que a tela do slave informa para o master.
    public sealed class SlaveReport
    {
        public bool Recording { get; init; }
        public string? RecordError { get; init; }
        public double ProgramErrorMs { get; init; }
        public List<ChecklistItem>? Checklist { get; init; }
        public List<string>? Warnings { get; init; }
        public double? CompositionErrorMs { get; init; }
        public int? CompositionFilesPending { get; init; }
    }

    // publicado
    volatile SyncStatus _status = new();

    // slave: a Live mais nova ainda não entregue à tela
    LiveHolder? _pendingLive;
    /// <summary>
    /// Earliest time a failed copy may be retried, per remote path; a missing entry means it may
    /// run at once.
    /// </summary>
    readonly Dictionary<string, double> _retryAt = new(StringComparer.Ordinal);
    /// <summary>
    /// -1 means no deferred save is scheduled.
    /// </summary>
    double _saveAt = -1;

    // divisão: o master que perdeu o parceiro anota se o projeto mudou desde então
    bool _split;
    string? _splitBaseline;
    bool _changedSinceSplit;
    bool _actedSinceSplit;

    // teste: simula uma partição de rede derrubando as ligações e recusando novas
    double _partitionUntil = -1;
    /// <summary>
    /// When set, LocalStat only reports files under this root.
    /// </summary>
    internal string? OwnFilesRootForTest { get; set; }

    /// <summary>
    /// Per-connection handshake progress, stored in SyncConnection.Tag. A connection whose Tag is
    /// not a Handshake, or whose handshake was refused for features, is treated as unusable.
    /// </summary>
    sealed class Handshake
    {
        /// <summary>
        /// True on the side that opened the TCP connection; the duplicate-link tie-break and
        /// IsPartnerConnection depend on it.
        /// </summary>
        public bool Dialer;
        public HelloIntent LocalIntent;
        public bool HelloSent;
        public HelloBody? Peer;
        public bool AuthOk, AuthSent;
        public bool Done;
        public double StartedAt;
        public bool FeatureRefused;
        /// <summary>
        /// Fresh random value per handshake; both nonces go into the PIN proof.
        /// </summary>
        public string Nonce = "";
    }

    /// <summary>
    /// Reference box that lets PostLive swap in a newer Live after the callback was posted; that
    /// callback reads the box only when it runs.
    /// </summary>
    sealed class LiveHolder { public LiveState Live = new(); }

    /// <summary>
    /// Restores what the last session persisted (file index, last partner, its term and projection
    /// memory) but starts neither the thread nor the network.
    /// </summary>
    public SyncEngine(ISyncHost host, SyncSettings settings, SyncStore store, SyncIdentity identity,
        ISyncLog? log = null, IMonotonicClock? clock = null, SyncTimings? timings = null)
    {
        _host = host;
        _settings = settings;
        _store = store;
        _identity = identity;
        _log = log ?? NullSyncLog.Instance;
        _clock = clock ?? StopwatchClock.Instance;
        _t = timings ?? SyncTimings.Default;

        _files.Load(store.Data.Files);
        _locator = new MediaLocator(_files,
            path => LocalStat(path));
        // The partner is only restored when the store both names a last partner and still has its
        // record; otherwise the engine starts with no partner and term 0.
        if (store.Data.LastPartnerId is { } id && store.Find(id) is { } p)
        {
            _partner = p;
            _term = p.Term;
            _memory.Load(p.Projections);
        }

        // Background thread, so a forgotten Dispose does not keep the process alive.
        _thread = new Thread(Loop) { IsBackground = true, Name = "RalvaNo sync" };
    }

    public Guid NodeId => _store.NodeId;
    public SyncStatus Status => _status;
    public SyncRole Role => _status.Role;

    // O último papel com o parceiro foi slave e o reencontro automático está ligado:
    // ao se reencontrarem, este computador volta a ser slave.
    public bool WillRejoinAsSlave
        => _settings.Enabled && _settings.AutoRejoin && _partner is { } p && p.LastRole == SyncRole.Slave;
    public IOutboundMap OutboundMap => _memory;
    public FileIndex Files => _files;

    /// <summary>
    /// The thread has to run before queued work executes; StartNetwork is queued rather than called
    /// so the network comes up on the owning thread.
    /// </summary>
    public void Start()
    {
        _thread.Start();
        Enqueue(StartNetwork);
    }

    /// <summary>
    /// After disposal actions are dropped. Add throws InvalidOperationException once the queue is
    /// completed, and that race with Dispose is swallowed.
    /// </summary>
    void Enqueue(Action a)
    {
        if (_disposed) return;
        try { _queue.Add(a); }
        catch (InvalidOperationException) { } // já fechada
    }

    // -------------------------------------------------------------------------
    // o laço único
    // -------------------------------------------------------------------------
    void Loop()
    {
        // Time of the next Tick. Between ticks the loop blocks on the queue for the time
        // remaining, so actions run as soon as they arrive and timers still fire.
        var next = _clock.NowMs;
        while (!_disposed)
        {
            // Clamped at 0: when the tick is overdue TryTake only polls, so one more queued action
            // may run before the tick.
            var wait = (int)Math.Max(0, next - _clock.NowMs);
            try
            {
                // After running an action the loop returns to the top without checking the tick,
                // so a burst of actions drains first; the tick then runs late, never twice.
                if (_queue.TryTake(out var a, wait)) { a(); continue; }
            }
            catch (InvalidOperationException) when (_queue.IsAddingCompleted) { break; }
            catch (Exception ex) { _log.Write("erro interno da sincronia: " + ex); }

            // next is set from the actual tick time, not the planned one. With TickMs 50 and a
            // tick that runs at 130 instead of 100, the next is due at 180, so missed ticks are
            // not replayed.
            var now = _clock.NowMs;
            if (now >= next)
            {
                try { Tick(now); } catch (Exception ex) { _log.Write("erro interno da sincronia: " + ex); }
                next = now + _t.TickMs;
            }
        }
    }

    /// <summary>
    /// Log prefix with the current role text and term; reading it touches state, so Log is only
    /// called from the sync thread or from actions queued to it.
    /// </summary>
    string Tag => $"[{SyncText.Role(_role)} t{_term}]";
    void Log(string line) => _log.Write($"{Tag} {line}");

    // -------------------------------------------------------------------------
    // subindo
    // -------------------------------------------------------------------------
    void StartNetwork()
    {
        // With sync disabled nothing is opened; only a status is published.
        if (!_settings.Enabled) { MarkStatus(); return; }

        // O ouvidor primeiro: o beacon anuncia esta porta, e um computador que
        // achasse este mas não conseguisse se conectar nele ficaria preso.
        try
        {
            // The listener invokes OnAccept directly, outside the sync thread; OnAccept only
            // queues work for state changes.
            _listener = new SyncListener(_settings.Port) { OnAccept = OnAccept };
            _listener.Start();
            _listenError = null;
        }
        catch (Exception ex)
        {
            // A bind failure does not stop startup. The beacon still runs, advertises port 0, and
            // the error stays visible in status.
            _listenError = $"A porta TCP {_settings.Port} da sincronia está ocupada ({ex.Message}). " +
                           "Outro Peldetec Studio aberto neste computador?";
            Log(_listenError);
        }

        // Beacon callbacks arrive on the beacon's own thread and are queued, because OnBeacon
        // writes _peers and the partner record.
        _beacon = new BeaconService(_settings.DiscoveryPort, _clock, _log) { OnBeacon = (b, from) => Enqueue(() => OnBeacon(b, from)) };
        _beacon.Start();
        Log($"sincronia ligada: {_identity.MachineName} ({_identity.Platform} {_identity.App}), porta {_listener?.Port}");
        MarkStatus(true);
    }


    /// <summary>
    /// 0 means no listener, either because the bind failed or because sync is disabled.
    /// </summary>
    public int ListeningPort => _listener?.Port ?? 0;


    void OnBeacon(BeaconBody b, string from)
    {
        // Own beacons may come back via broadcast and are skipped by NodeId.
        if (b.NodeId == NodeId) return;
        // A peer is listed as compatible only if its protocol lies within this build's supported
        // range; incompatible peers still appear in the list.
        var compatible = b.Protocol >= SyncProtocol.MinVersion
                      && b.Protocol <= SyncProtocol.Version;
        _peers[b.NodeId] = new DiscoveredPeer
        {
            NodeId = b.NodeId, MachineName = b.MachineName, Platform = b.Platform, App = b.App,
            Address = from, Port = b.Port, Role = b.Role, PartnerId = b.PartnerId,
            Project = b.Project, PinRequired = b.PinRequired, Compatible = compatible, LastSeen = _clock.NowMs,
            Features = b.Features,
        };
        // o parceiro pode ter mudado de endereço: guardar o deste beacon
        if (_partner is { } p && p.NodeId == b.NodeId)
            p.LastAddress = $"{from}:{b.Port}";
        // Not urgent, so the status is only marked dirty and Tick coalesces it within 150 ms.
        MarkStatus();
    }

    // -------------------------------------------------------------------------
    // uma conexão chegou: ler a apresentação sem bloquear a thread de dados
    // -------------------------------------------------------------------------
    void OnAccept(System.Net.Sockets.Socket socket)
    {
        // Blocking read of the first frame with HelloTimeoutMs. It happens on the listener's
        // thread, so a silent client delays only that thread and never the sync loop.
        var fs = new FramedSocket(socket, _clock);
        SyncEnvelope env;
        try { env = fs.ReadMessage(_t.HelloTimeoutMs); }
        catch (Exception ex) { fs.Dispose(); Enqueue(() => Log($"conexão recebida sem apresentação: {ex.Message}")); return; }

        // Anything other than a parseable Hello as the first message closes the socket; the log
        // line is queued because Log reads role and term.
        if (env.Type != "Hello" || env.BodyAs<HelloBody>() is not { } hello)
        { fs.Dispose(); Enqueue(() => Log($"conexão recebida sem apresentação ({env.Type})")); return; }

        // File channels never enter the control handshake or touch _control; ServeFiles does its
        // own partner and PIN checks on a dedicated thread.
        if (hello.Channel == SyncChannel.Files)
        {
            // transferência de arquivo: serve em thread própria, sem entrar no handshake
            new Thread(() => ServeFiles(fs, hello)) { IsBackground = true, Name = "RalvaNo sync files out" }.Start();
            return;
        }

        // The socket is re-wrapped as a control connection; whatever the framed reader already
        // holds (Pending) is handed to Start so those bytes are not lost.
        var conn = new SyncConnection(socket, _clock);
        var pending = fs.Pending();
        // o Hello recebido é tratado na thread dona do estado, que monta a resposta
        Enqueue(() =>
        {
            // The accepting side records Rejoin as its own intent; when the dialer asked to link
            // as slave, TryProceed branches on the peer's intent instead.
            var hs = new Handshake { Dialer = false, LocalIntent = HelloIntent.Rejoin, Nonce = SyncAuth.NewNonce() };
            Wire(conn, hs);
            conn.Start(pending);
            // The already-read Hello is replayed through OnHello, so accepted and dialed
            // connections run through the same handshake code from here on.
            OnHello(conn, hs, hello);
        });
    }

    /// <summary>
    /// Runs before Start so that no message or close can arrive before the callbacks are set. Both
    /// callbacks queue work, so every connection event is handled on the sync thread.
    /// </summary>
    void Wire(SyncConnection conn, Handshake hs)
    {
        // StartedAt is recorded when the handshake begins.
        hs.StartedAt = _clock.NowMs;
        conn.Tag = hs;
        // Read from the connection's threads, hence the atomic 64-bit read instead of a plain
        // field access.
        conn.Term = () => Interlocked.Read(ref _term);
        conn.OnMessage = (c, env, at) => Enqueue(() => OnMessage(c, env, at));
        conn.OnClosed = (c, reason) => Enqueue(() => OnClosed(c, reason));
    }

    // Montado na thread dona do estado: o papel e o mandato propostos dependem de
    // onde este computador está na conversa.
    HelloBody MyHello(Handshake hs, SyncChannel channel)
        => new()
        {
            App = _identity.App,
            Platform = _identity.Platform,
            NodeId = NodeId,
            MachineName = DisplayName,
            Port = ListeningPort,
            Channel = channel,
            Intent = hs.LocalIntent,
            Role = _role,
            Term = _term,
            PartnerId = _partner?.NodeId,
            Promoted = _promoted,
            LastRole = _partner?.LastRole ?? SyncRole.Standalone,
            DocId = _role == SyncRole.Master ? _latestDoc?.DocId : null,
            Changed = ChangedSinceSplit,
            OnAir = _role == SyncRole.Master ? _latestLive?.OnAirKey() : null,
            Nonce = hs.Nonce,
            PinRequired = _settings.Pin.Length > 0,
            UtcOffsetMinutes = (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).TotalMinutes,
            Project = _latestDoc?.Name ?? _mirror?.Name ?? "",
            Features = _identity.Features?.ToList(),
            Requires = _identity.Features is not null && hs.LocalIntent != HelloIntent.LinkAsSlave && _requiredFeatures.Count > 0
                ? _requiredFeatures.ToList()
                : null,
        };

    /// <summary>
    /// A blank MachineName setting falls back to the identity's machine name; otherwise the setting
    /// is trimmed.
    /// </summary>
    string DisplayName => string.IsNullOrWhiteSpace(_settings.MachineName) ? _identity.MachineName : _settings.MachineName.Trim();

    /// <summary>
    /// True if the document differs from the split baseline or if an operator or trigger action
    /// happened during the split.
    /// </summary>
    bool ChangedSinceSplit => _changedSinceSplit || _actedSinceSplit;

    /// <summary>
    /// baselineNow true captures the current document digest. Promote passes false, because a
    /// former slave's _latestDoc need not reflect the show; the first PublishDocument during the
    /// split then sets the baseline.
    /// </summary>
    void StartSplit(bool baselineNow)
    {
        _split = true;
        _splitBaseline = baselineNow ? _latestDoc?.ContentDigest() : null;
        _changedSinceSplit = false;
        _actedSinceSplit = false;
    }

    /// <summary>
    /// Called when a link is adopted outside a dual-master standoff; after that the node reports no
    /// changes.
    /// </summary>
    void EndSplit()
    {
        _split = false;
        _splitBaseline = null;
        _changedSinceSplit = false;
        _actedSinceSplit = false;
    }

    // -------------------------------------------------------------------------
    // conectar por iniciativa própria: "Controlar aquele show" (esta máquina
    // vira slave) e a junção manual por endereço
    // -------------------------------------------------------------------------
    public void ConnectAsSlave(Guid peerId)
    {
        // Runs on the sync thread because _peers is only touched there; an unknown id only sets an
        // operator message.
        Enqueue(() =>
        {
            if (!_peers.TryGetValue(peerId, out var p))
            { _message = "Computador não encontrado na rede."; MarkStatus(true); return; }
            Dial(p.Address, p.Port, HelloIntent.LinkAsSlave);
        });
    }

    public void ConnectAsSlave(string address)
    {
        Enqueue(() =>
        {
            // Splits an optional port off the end: "studio-b:9000" dials studio-b on 9000, while
            // plain "studio-b" uses the configured port. A leading colon (i == 0) is not taken as
            // a port.
            var s = address.Trim();
            var port = _settings.Port;
            var i = s.LastIndexOf(':');
            if (i > 0 && int.TryParse(s[(i + 1)..], out var p)) { port = p; s = s[..i]; }
            // An empty host after trimming is ignored without any message.
            if (s.Length == 0) return;
            Dial(s, port, HelloIntent.LinkAsSlave);
        });
    }

    /// <summary>
    /// Opens the TCP connection on a short-lived thread (3000 ms timeout) and continues the
    /// handshake on the sync thread. Auto-rejoin and explicit linking both come through here.
    /// </summary>
    void Dial(string host, int port, HelloIntent intent)
    {
        // Only one dial at a time. A manual connect pressed during an auto-rejoin dial is ignored,
        // not queued.
        if (_dialing) return;
        if (intent == HelloIntent.LinkAsSlave)
        {
            // A master holding a live slave cannot become someone's slave without unlinking first.
            if (_role == SyncRole.Master && _control is { IsClosed: false })
            { _message = "Este computador é MASTER de outro: desconecte antes de virar slave."; MarkStatus(true); return; }
            // An explicit link overrides an earlier unlink, so auto-rejoin works again after this
            // link.
            _rejoinSuppressed = false; // Controlar e Conectar são a intenção explícita de reatar
            _phase = SyncPhase.Linking;
            _message = $"Conectando a {host}…";
            MarkStatus(true);
        }
        // Set before the thread starts and cleared only by the action the thread queues, on
        // success or on failure.
        _dialing = true;
        new Thread(() =>
        {
            try
            {
                // Blocking connect; only its result crosses back to the sync thread through the
                // queue.
                var conn = SyncConnection.Connect(host, port, 3000, _clock);
                Enqueue(() =>
                {
                    _dialing = false;
                    // The dialer creates its own handshake and sends Hello first; the acceptor
                    // answers from OnHello.
                    var hs = new Handshake { Dialer = true, LocalIntent = intent, Nonce = SyncAuth.NewNonce() };
                    Wire(conn, hs);
                    conn.Start();
                    conn.Send("Hello", MyHello(hs, SyncChannel.Control));
                    hs.HelloSent = true;
                });
            }
            catch (Exception ex)
            {
                Enqueue(() =>
                {
                    _dialing = false;
                    // Only explicit links report the failure. Rejoin dial failures stay silent
                    // because Tick retries them on its schedule.
                    if (intent == HelloIntent.LinkAsSlave)
                    { Log($"não foi possível conectar a {host}:{port}: {ex.Message}"); _phase = _role == SyncRole.Standalone ? SyncPhase.Idle : _phase; _message = $"Não foi possível conectar a {host}:{port} ({ex.Message})."; MarkStatus(true); }
                });
            }
        }) { IsBackground = true, Name = "RalvaNo sync dial" }.Start();
    }
    /// <summary>
    /// Handshake types (Hello, Auth, Pending, Reject, RoleDecision, Pong) are handled on any
    /// connection; everything else must come from the current control connection.
    /// </summary>
    void OnMessage(SyncConnection conn, SyncEnvelope env, double at)
    {
        switch (env.Type)
        {
            case "Hello":
                if (conn.Tag is Handshake hs) OnHello(conn, hs, env.BodyAs<HelloBody>()!);
                break;
            case "Auth":
                if (conn.Tag is Handshake h)
                {
                    // With a local PIN, Auth is accepted only after the peer's Hello arrived and
                    // the proof matches the one computed from the PIN, both nonces and the peer's
                    // NodeId; any mismatch rejects and closes the connection.
                    var proof = env.BodyAs<AuthBody>()?.Proof ?? "";
                    if (_settings.Pin.Length > 0 && (h.Peer is not { } hp
                        || proof != SyncAuth.Proof(_settings.Pin, h.Nonce, hp.Nonce, hp.NodeId)))
                    {
                        Reject(conn, RejectReason.PinMismatch, "Senha da sincronia diferente nos dois computadores.");
                        break;
                    }
                    h.AuthOk = true;
                    TryProceed(conn, h);
                }
                break;
            case "Pending":
                // Pending is the acceptor telling a would-be slave that the operator is being
                // asked; ignored on a closed or feature-refused connection.
                if (!Usable(conn)) break;
                _message = env.BodyAs<PendingBody>()?.Message;
                _phase = SyncPhase.Linking;
                MarkStatus(true);
                break;
            case "Reject":
                var rej = env.BodyAs<RejectBody>();
                // NotPartner from the partner's own connection means the partner does not want
                // this rejoin; redial backs off instead of hammering it.
                if (rej is { Reason: RejectReason.NotPartner } && IsPartnerConnection(conn, conn.Tag as Handshake)) BackOffRedial();
                var h2 = conn.Tag as Handshake;
                // Our side already refused this handshake for features and set the message; the
                // peer's reject must not overwrite it.
                if (h2 is { FeatureRefused: true }) { conn.Close("recusada"); break; }
                _message = rej?.Message ?? "Conexão recusada.";
                Log($"conexão recusada: {_message}");
                // Only a standalone node falls back to Idle; a master or slave keeps its phase
                // when some other connection is refused.
                if (_role == SyncRole.Standalone) _phase = SyncPhase.Idle;
                conn.Close("recusada");
                MarkStatus(true);
                break;
            case "RoleDecision":
                // During a simulated partition a role decision cannot be acted on; the connection
                // is closed instead.
                if (_clock.NowMs < _partitionUntil) { conn.Close("partição de teste"); break; }
                OnRoleDecision(conn, env.BodyAs<RoleDecisionBody>()!);
                break;
            case "Pong":
                if (conn != _control) break;
                var pong = env.BodyAs<PongBody>()!;
                // One clock sample: the Ping send time, the peer's receive and reply times, the
                // local receive time, and both wall clocks in Unix ms.
                _clockSync.Add(pong.T1, pong.T2, pong.T3, at, pong.WallUtcMs, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                break;
            default:
                // O outro computador só manda coisa da sincronia depois de se apresentar.
                if (conn != _control) break;

                // Mensagem de um mandato que já acabou, chegando depois da troca de papel:
                // aplicada no mandato novo sobrescreveria o projeto e o que está no ar.
                var stale = env.Term < _term && env.Type is "Snapshot" or "DocPatch" or "Live"
                    or "Event" or "CompositionEvent" or "OperatorPrefs";
                if (stale) break;
                switch (env.Type)
                {
                    case "Snapshot": if (_role == SyncRole.Slave) OnSnapshot(env.BodyAs<SnapshotBody>()!); break;
                    case "DocPatch": if (_role == SyncRole.Slave) OnDocPatch(env.BodyAs<DocPatchBody>()!); break;
                    case "Live": if (_role == SyncRole.Slave) OnLive(env.BodyAs<LiveState>()!); break;
                    case "Event":
                        if (_role != SyncRole.Slave) break;
                        var ev = env.BodyAs<SyncEvent>()!;
                        // Delay between the master sending and now, on the master's clock: partner
                        // now 10,250 and ev.At 10,200 gives 50 ms. It is clamped at 0 and is 0
                        // until clock samples exist.
                        var late = Math.Max(0, _clockSync.HasSamples ? _clockSync.PartnerNow(_clock.NowMs) - ev.At : 0);
                        Log($"← {ev} atraso={late:0}ms");
                        // Forces the next Live into a new post queued after this event, so a Live
                        // stuffed into the older holder cannot be applied after the event.
                        _pendingLive = null; // o que estava aguardando entrega não pode voltar depois deste evento
                        _host.Post(() => _host.ApplyEvent(ev, late));
                        break;
                    case "CompositionEvent":
                        if (_role != SyncRole.Slave) break;
                        if (env.BodyAs<CompositionEventBody>() is not { } cev) break;
                        var clate = Math.Max(0, _clockSync.HasSamples ? _clockSync.PartnerNow(_clock.NowMs) - cev.At : 0);
                        Log($"← {Describe(cev)} atraso={clate:0}ms");
                        _pendingLive = null;
                        _host.Post(() => _host.ApplyCompositionEvent(cev, clate));
                        break;
                    case "OperatorPrefs":
                        if (_role != SyncRole.Slave) break;
                        if (env.BodyAs<OperatorPrefsBody>() is not { } prefs) break;
                        // Shortcuts only carry over between the same platform, compared
                        // case-insensitively; other preferences always apply.
                        var sameSystem = string.Equals(conn.Peer?.Platform, _identity.Platform, StringComparison.OrdinalIgnoreCase);
                        if (!sameSystem) prefs.Shortcuts = null; // tecla de outro sistema: o slave usaria a do seu
                        Log($"← preferências do operador{(sameSystem ? "" : " (atalhos não: o master é de outro sistema)")}");
                        _host.Post(() => _host.ApplyOperatorPrefs(prefs));
                        break;
                    case "ResyncRequest":
                        // Marks a snapshot as needed and asks the host to republish, so the
                        // following PublishDocument sends the whole project instead of a diff.
                        if (_role == SyncRole.Master) { Log("slave pediu o projeto inteiro de novo"); _needSnapshot = true; _host.Post(_host.PublishNow); }
                        break;
                    case "SlaveStatus":
                        if (_role != SyncRole.Master) break;
                        _slaveStatus = env.BodyAs<SlaveStatusBody>();
                        MarkStatus();
                        break;
                    case "SwapRequest":
                        if (_role != SyncRole.Master) break;
                        var req = env.BodyAs<SwapRequestBody>()!;
                        Log("o slave pediu para assumir como master");
                        _host.Post(() => _host.OnSwapRequested(req.RequestId));
                        break;
                    case "SwapAccept":
                        // Only a slave that asked for the swap acts on an accept; the term is
                        // raised to at least the master's new one before becoming master.
                        if (_role != SyncRole.Slave || _swapRequest is null) break;
                        var acc = env.BodyAs<SwapAcceptBody>()!;
                        _swapRequest = null;
                        // Takes the larger term, so a peer that already moved further is not
                        // undercut.
                        _term = Math.Max(_term, acc.Term);
                        SetRole(SyncRole.Master, RoleChangeReason.Swap);
                        break;
                    case "SwapDecline":
                        // The phase returns to Ready and the master's reason is shown; it is empty
                        // when the body carries none.
                        if (_swapRequest is null) break;
                        _swapRequest = null;
                        _phase = SyncPhase.Ready;
                        _message = $"O master não passou o controle: {env.BodyAs<SwapDeclineBody>()?.Reason}";
                        MarkStatus(true);
                        break;
                    case "StreamHandover":
                        OnStreamHandover(env.BodyAs<StreamHandoverBody>()!);
                        break;
                    case "Bye":
                        // A Bye without a body counts as a full unlink.
                        OnBye(conn, env.BodyAs<ByeBody>()?.Reason ?? ByeReason.Unlink);
                        break;
                }
                break;
        }
    }

    // Apresentação do outro computador: confere a versão, responde e manda a prova da senha.
    void OnHello(SyncConnection conn, Handshake hs, HelloBody peer)
    {
        hs.Peer = peer;
        conn.Peer = peer;

        if (peer.Protocol < SyncProtocol.MinVersion || peer.MinProtocol > SyncProtocol.Version)
        {
            Reject(conn, RejectReason.ProtocolMismatch,
                $"Versões incompatíveis: atualize os dois computadores para a mesma versão do Peldetec Studio (este: {_identity.App}, outro: {peer.App}).");
            return;
        }

        // Responder o HELLO do outro (sem isto o outro nunca termina o handshake)
        if (!hs.HelloSent)
        {
            conn.Send("Hello", MyHello(hs, SyncChannel.Control));
            hs.HelloSent = true;
        }

        // A prova da senha sai assim que os dois se apresentaram
        if (peer.PinRequired || _settings.Pin.Length > 0)
        {
            if (!hs.AuthSent)
            {
                conn.Send("Auth", new AuthBody { Proof = SyncAuth.Proof(_settings.Pin, hs.Nonce, peer.Nonce, NodeId) });
                hs.AuthSent = true;
            }
            // With no local PIN there is nothing to check on this side, so the handshake goes on
            // without waiting for the peer's Auth.
            if (_settings.Pin.Length == 0) hs.AuthOk = true; // sem senha do lado de cá não há do que se defender
        }
        else hs.AuthOk = true;
        TryProceed(conn, hs);
    }

    /// <summary>
    /// Runs after each handshake step and proceeds once the peer's Hello is in, our Hello is sent
    /// and auth passed; Done makes sure the decision happens only once per connection.
    /// </summary>
    void TryProceed(SyncConnection conn, Handshake hs)
    {
        if (hs.Done || hs.Peer is not { } peer || !hs.AuthOk || !hs.HelloSent) return;
        hs.Done = true;

        // The partition check comes after Done is set, so a connection closed here never retries
        // the decision.
        if (_clock.NowMs < _partitionUntil) { conn.Close("partição de teste"); return; }
        if (conn.IsClosed) return;

        // Já há um controle estabelecido com este computador: uma ligação duplicada
        // (os dois lados discaram ao mesmo tempo quando voltaram a se achar). Desempate
        // determinístico: fica a ligação discada pelo NodeId menor, igual nos dois lados.
        if (_control is { IsClosed: false } known && !ReferenceEquals(known, conn)
            && known.Peer?.NodeId == peer.NodeId)
        {
            var knownDialer = ((Handshake)known.Tag!).Dialer ? NodeId : peer.NodeId;
            var thisDialer = hs.Dialer ? NodeId : peer.NodeId;
            if (string.CompareOrdinal(knownDialer.ToString(), thisDialer.ToString()) <= 0)
            { conn.Send("Bye", new ByeBody { Reason = ByeReason.Duplicate }); conn.Close("conexão duplicada"); return; } // perdeu
            // Clearing Tag makes the losing link unusable at once, so messages still in flight on
            // it are ignored.
            known.Tag = null; known.Close("conexão duplicada"); // esta ganhou
        }

        // The peer dialed in to become this node's slave.
        if (!hs.Dialer && peer.Intent == HelloIntent.LinkAsSlave)
        {
            // A slave cannot take a slave of its own.
            if (_role == SyncRole.Slave) { Reject(conn, RejectReason.Busy, $"{DisplayName} já é slave de {_partner?.MachineName}."); return; }
            // A master rejects a second slave, but the same partner reconnecting passes.
            if (_role == SyncRole.Master && _control is { IsClosed: false } && !ReferenceEquals(_control, conn) && _control.Peer?.NodeId != peer.NodeId)
            { Reject(conn, RejectReason.Busy, $"{DisplayName} já tem um slave ({_partner?.MachineName})."); return; }
            // The new slave must support every feature this project requires.
            if (RefusedForFeatures(conn, hs, peer, partnerMustHaveOurs: true, weMustHaveTheirs: false)) return;

            // Parceiro já confiado, ou senha conferida: não precisa do aceite do operador.
            var stored = _store.Find(peer.NodeId);
            // A PIN reaching this point has already been verified in Auth, so it replaces operator
            // consent just like an earlier trust does.
            if (stored is { Trusted: true } || _settings.Pin.Length > 0)
            {
                BecomeMasterOf(conn, peer, RoleChangeReason.Linked);
                return;
            }
            // Otherwise the operator decides; the phase only changes when this node is not already
            // master, so a master does not look blocked.
            _consent = (conn, peer);
            _consentUntil = _clock.NowMs + _t.ConsentTimeoutMs;
            _phase = _role == SyncRole.Master ? _phase : SyncPhase.AwaitingConsent;
            conn.Send("Pending", new PendingBody { Reason = "AwaitingConsent", Message = $"Aguardando permissão em {DisplayName}…" });
            Log($"{peer.MachineName} ({conn.RemoteAddress}) quer se conectar como slave");
            _host.Post(() => _host.OnConsentRequested(peer.MachineName, conn.RemoteAddress));
            MarkStatus(true);
            return;
        }

        // The would-be slave only checks that it can meet the master's requirements and then waits
        // for RoleDecision; refusing here also rejects, so the result needs no handling.
        if (hs.Dialer && hs.LocalIntent == HelloIntent.LinkAsSlave)
        {
            // quem discou para virar slave espera a decisão de papel do outro
            RefusedForFeatures(conn, hs, peer, partnerMustHaveOurs: false, weMustHaveTheirs: true);
            return;
        }

        // Reencontro: só com o último parceiro, confiado nesta máquina, e sem o
        // operador ter desfeito a ligação.
        var was = _store.Find(peer.NodeId);
        if ((was is not { Trusted: true } || _rejoinSuppressed)
            || _store.Data.LastPartnerId != peer.NodeId)
        {
            Reject(conn, RejectReason.NotPartner, $"{DisplayName} não está ligado a este computador: use \"Conectar como SLAVE\".");
            return;
        }
        // Both directions are checked: the peer must have what we require and we must have what it
        // requires.
        if (RefusedForFeatures(conn, hs, peer, partnerMustHaveOurs: true, weMustHaveTheirs: true)) return;
        // Both sides feed the same two views in opposite order and act on the result
        // independently; the master side then sends RoleDecision through BecomeMasterOf.
        var outcome = RoleResolver.Resolve(MyView(hs), PeerView(peer));
        Log($"reencontro com {peer.MachineName}: {outcome}");
        switch (outcome)
        {
            case RoleOutcome.LocalMaster:
                BecomeMasterOf(conn, peer, RoleChangeReason.Rejoin);
                break;
            case RoleOutcome.RemoteMaster:
                // Waits for the peer's RoleDecision with the link adopted, so pings and role
                // messages flow.
                AdoptControl(conn, peer);
                break;
            case RoleOutcome.DualMaster:
                AdoptControl(conn, peer);
                // Adopted but unresolved: AdoptControl keeps the split while in DualMaster, and
                // nothing is published until the operator picks a master with KeepThisAsMaster.
                _phase = SyncPhase.DualMaster;
                _message = $"{DisplayName} e {peer.MachineName} estão os dois como MASTER " +
                           "(a rede entre eles caiu). Escolha qual continua.";
                Log("dois masters com shows diferentes: aguardando a escolha do operador");
                MarkStatus(true);
                break;
            default:
                // Neither side masters; rejoin is suppressed so Tick stops redialing until the
                // operator links explicitly.
                _rejoinSuppressed = true;
                conn.Close("nenhum master");
                _message = $"{peer.MachineName} encontrado, mas nenhum dos dois é master: conecte como slave para ligar de novo.";
                MarkStatus(true);
                break;
        }
    }

    /// <summary>
    /// Same values MyHello sends, shaped for RoleResolver, so both sides resolve from matching
    /// inputs.
    /// </summary>
    RoleView MyView(Handshake hs) => new()
    {
        NodeId = NodeId, Role = _role, Term = _term, Promoted = _promoted,
        LastRole = _partner?.LastRole ?? SyncRole.Standalone,
        DocId = _role == SyncRole.Master ? _latestDoc?.DocId : null,
        Changed = ChangedSinceSplit,
        OnAir = _role == SyncRole.Master ? _latestLive?.OnAirKey() : null,
        Intent = hs.LocalIntent,
    };

    static RoleView PeerView(HelloBody p) => new()
    {
        NodeId = p.NodeId, Role = p.Role, Term = p.Term, Promoted = p.Promoted, LastRole = p.LastRole,
        DocId = p.DocId, Changed = p.Changed, OnAir = p.OnAir, Intent = p.Intent,
    };

    /// <summary>
    /// Returns true after rejecting. A build without a feature list never refuses, so older builds
    /// stay linkable.
    /// </summary>
    bool RefusedForFeatures(SyncConnection conn, Handshake hs, HelloBody peer, bool partnerMustHaveOurs, bool weMustHaveTheirs)
    {
        var mine = _identity.Features;
        if (mine is null) return false;
        // Features this project requires that the peer lacks; the second set is what the peer
        // requires that this build lacks.
        var ours = partnerMustHaveOurs ? SyncFeatures.Missing(_requiredFeatures, peer.Features) : [];
        var theirs = weMustHaveTheirs ? SyncFeatures.Missing(peer.Requires, mine) : [];
        if (ours.Count == 0 && theirs.Count == 0) return false;
        // When both sets are non-empty, the message describes what the partner lacks.
        var message = ours.Count > 0
            ? SyncFeatures.PartnerLacksText(peer.MachineName, peer.App, ours)
            : SyncFeatures.ThisLacksText(peer.MachineName, peer.App, theirs, _identity.App);
        // The key holds the peer and both missing sets, so only a new combination is logged; later
        // identical refusals go out quietly but are still counted.
        var firstTime = _featureRefusalsLogged.Add($"{peer.NodeId}|{string.Join(",", ours)}|{string.Join(",", theirs)}");
        Interlocked.Increment(ref _featureRefusals);
        hs.FeatureRefused = true;
        Reject(conn, RejectReason.ProtocolMismatch, message, quiet: !firstTime);
        _message = message;
        if (_role == SyncRole.Standalone) _phase = SyncPhase.Idle;
        // Refusing the partner itself pushes the next auto-dial out by FeatureRedialMs.
        if (IsPartnerConnection(conn, hs)) BackOffRedial();
        MarkStatus(true);
        return true;
    }

    /// <summary>
    /// Never brings a scheduled dial earlier: Math.Max keeps a later _nextDialAt.
    /// </summary>
    void BackOffRedial()
    {
        _redialBackoffUntil = _clock.NowMs + _t.FeatureRedialMs;
        _nextDialAt = Math.Max(_nextDialAt, _redialBackoffUntil);
    }

    /// <summary>
    /// With the peer's Hello known, it compares NodeIds. Before that, only our own rejoin dial is
    /// assumed to target the partner.
    /// </summary>
    bool IsPartnerConnection(SyncConnection conn, Handshake? hs)
        => conn.Peer is { } peer ? peer.NodeId == _partner?.NodeId : hs is { Dialer: true, LocalIntent: HelloIntent.Rejoin };

    /// <summary>
    /// Test hook; the volatile read matches the Interlocked increments.
    /// </summary>
    internal int FeatureRefusalsForTest => Volatile.Read(ref _featureRefusals);

    // -------------------------------------------------------------------------
    // decidindo quem manda
    // -------------------------------------------------------------------------
    void Reject(SyncConnection conn, RejectReason reason, string message, bool quiet = false)
    {
        if (!quiet) Log($"recusando {conn.Peer?.MachineName ?? conn.RemoteAddress}: {message}");
        if (conn.Tag is Handshake hs && hs.Dialer && _role == SyncRole.Standalone) { _message = message; _phase = SyncPhase.Idle; MarkStatus(true); }
        conn.Send("Reject", new RejectBody { Reason = reason, Message = message });
        conn.Flush(500);
        conn.Close("recusada");
    }

    // O operador respondeu ao pedido de conexão. Se a conexão já caiu, só limpa o pedido.
    public void AnswerConsent(bool allow)
    {
        Enqueue(() =>
        {
            // The connection may have been answered already or timed out in Tick; then there is
            // nothing to do.
            if (_consent is not { } pending) return;
            var (conn, peer) = pending;
            _consent = null;
            // A requester that hung up while the operator decided only clears the prompt.
            if (conn.IsClosed)
            {
                MarkStatus(true);
                return;
            }
            if (!allow) { Reject(conn, RejectReason.Declined, $"{DisplayName} recusou a conexão."); MarkStatus(true); return; }
            BecomeMasterOf(conn, peer, RoleChangeReason.Linked);
        });
    }

    /// <summary>
    /// Makes conn the single control link and refreshes the partner record. A different open link
    /// is closed first so only one control link exists.
    /// </summary>
    void AdoptControl(SyncConnection conn, HelloBody peer)
    {
        if (_control is { } old && !ReferenceEquals(old, conn) && !old.IsClosed) old.Close("substituída");
        _control = conn;
        // In a dual-master standoff the split stays open, since either project may survive.
        if (_phase != SyncPhase.DualMaster) EndSplit();
        _linkDownSince = -1;
        _redialBackoffUntil = -1; // ligação feita: a espera para rediscar acaba
        // Old clock samples belong to the previous link; an immediate Ping produces the first new
        // sample without waiting for PingIntervalMs.
        _clockSync.Reset();
        conn.MarkHeard();
        conn.Send("Ping", new PingBody { T1 = _clock.NowMs });
        _lastPingAt = _clock.NowMs;

        // The address is rebuilt from the socket's remote address plus the peer's advertised
        // listening port, since the remote port of an accepted socket is ephemeral.
        var rec = _store.Partner(peer.NodeId, peer.MachineName, peer.Platform);
        rec.LastAddress = $"{conn.RemoteAddress}:{peer.Port}";
        rec.LastSeenUtc = DateTimeOffset.UtcNow;
        // Projection memory is reloaded only when the partner changes, so a rejoin with the same
        // partner keeps the in-memory entries.
        if (_partner?.NodeId != rec.NodeId) { _partner = rec; _memory.Load(rec.Projections); }
        _store.Data.LastPartnerId = rec.NodeId;
        _message = null;
    }

    /// <summary>
    /// Takes the link, trusts the peer, raises the term above both sides and tells the peer it is
    /// slave, then resets the send state so a full snapshot goes first.
    /// </summary>
    void BecomeMasterOf(SyncConnection conn, HelloBody peer, RoleChangeReason reason)
    {
        AdoptControl(conn, peer);
        _partner!.Trusted = true;
        // Local term 4 and peer term 6 give 7, so the peer's OnRoleDecision (which ignores lower
        // terms) accepts it.
        _term = Math.Max(_term, peer.Term) + 1;

        conn.Send("RoleDecision", new RoleDecisionBody
        { MasterId = NodeId, SlaveId = peer.NodeId, Term = _term, Reason = reason });

        // O slave ainda não sabe nada: primeiro o projeto inteiro.
        _needSnapshot = true;
        _lastSentDoc = null;
        _slaveStatus = null;
        SetRole(SyncRole.Master, reason);
        // Only a rejoin keeps an earlier promoted flag; a fresh link or consent clears it.
        _promoted = reason == RoleChangeReason.Rejoin && _promoted;

        _phase = SyncPhase.Ready;
        Log($"MASTER de {peer.MachineName} ({conn.RemoteAddress}), motivo {reason}");
        // Makes the host publish at once, so the pending snapshot goes out without waiting for the
        // next edit.
        _host.Post(_host.PublishNow);
        MarkStatus(true);
    }


    /// <summary>
    /// A closed connection, one with no handshake (such as a duplicate loser with Tag cleared) and
    /// one refused for features are all unusable.
    /// </summary>
    static bool Usable(SyncConnection conn) => !conn.IsClosed && conn.Tag is Handshake { FeatureRefused: false };


    /// <summary>
    /// Accepted only on a finished, usable handshake, with a term no older than ours, and addressed
    /// to this node.
    /// </summary>
    void OnRoleDecision(SyncConnection conn, RoleDecisionBody d)
    {
        if (!Usable(conn) || conn.Tag is not Handshake { Done: true }) return;
        if (d.Term < _term) return;
        if (d.SlaveId != NodeId) return;

        // Adopting before raising the term restores the partner record, so _partner is set for the
        // lines below.
        if (conn.Peer is { } p) AdoptControl(conn, p);
        _partner!.Trusted = true;
        _term = d.Term;
        _swapRequest = null;
        // Cleared so the first message to apply is the master's snapshot; patches arriving before
        // it fail and trigger a resync.
        _mirror = null; // chega um snapshot do master
        SetRole(SyncRole.Slave, d.Reason);
        _phase = SyncPhase.Syncing;
        Log($"SLAVE de {_partner.MachineName}, motivo {d.Reason}");
        MarkStatus(true);
    }

    /// <summary>
    /// Central role switch: clears the state that belongs to the other role, updates the promoted
    /// flags, persists role, term and projection memory to the partner record at once, and notifies
    /// the host.
    /// </summary>
    void SetRole(SyncRole role, RoleChangeReason reason)
    {
        // Captured before the role changes so the host hears only real changes, plus swap and
        // forced decisions even when the role is the same.
        var changedIntent = role != _role;
        _role = role;
        if (role == SyncRole.Master)
        {
            _mirror = null; _mirrorLive = null; _pendingLive = null;
            // Copies served by the former master are useless now; a copy still running finishes on
            // its own thread and its result is ignored.
            CancelTransfers(); // o papel mudou: a cópia da mídia do outro computador não serve mais
            // Failover and partner-closed mark promotion with a UTC timestamp; a rejoin keeps
            // whatever was there; any other reason clears it.
            if (reason is RoleChangeReason.Failover or RoleChangeReason.PartnerClosed)
            { _promoted = true; _promotedAt = DateTimeOffset.UtcNow; }
            else if (reason != RoleChangeReason.Rejoin) { _promoted = false; _promotedAt = null; }
        }
        else
        {
            _lastSentDoc = null; _needSnapshot = false;
            _promoted = false; _promotedAt = null;
            _slaveStatus = null;
        }
        if (_partner is { } p)
        {
            p.LastRole = role; p.Term = _term;
            p.Projections = _memory.Entries();
            // Saved immediately rather than deferred, so a crash right after a role change still
            // restarts with the right role and term.
            SaveStore();
        }
        MarkStatus(true);
        if (changedIntent || reason is RoleChangeReason.Swap or RoleChangeReason.Forced)
        {
            Log($"papel: {SyncText.Role(role)} ({reason})");
            _host.Post(() => _host.OnRoleChanged(role, reason));
        }
    }

    void OnClosed(SyncConnection conn, string reason)
    {
        // A pending consent whose connection closed is withdrawn, even if it was not the control
        // link.
        if (_consent is { } pending && ReferenceEquals(pending.Conn, conn)) { _consent = null; MarkStatus(true); }

        // Only the control link's closing affects roles; handshakes that failed end here.
        if (!ReferenceEquals(conn, _control)) return;
        _control = null;
        Log($"ligação com {_partner?.MachineName} caiu: {reason}");

        // Counts from the last time the partner was heard, not from the moment of the close: with
        // LastHeard 1,000 and LinkTimeoutMs 3,000, failover comes at 4,000 even if the close is
        // seen at 3,500.
        if (_linkDownSince < 0) _linkDownSince = conn.LastHeard;

        // O master que perde a ligação guarda o estado do projeto para saber, no
        // reencontro, se algo mudou desde então.
        if (_role == SyncRole.Master)
        {
            _phase = SyncPhase.WaitingPartner;
            // A master that loses its slave records the split; an existing split (for example
            // after promotion) keeps its baseline.
            if (!_split) StartSplit(baselineNow: true);
        }
        if (_phase == SyncPhase.DualMaster) _phase = SyncPhase.WaitingPartner;
        // The redial may start now unless a feature backoff is still running.
        _nextDialAt = Math.Max(_clock.NowMs, _redialBackoffUntil);
        MarkStatus(true);
    }

    /// <summary>
    /// Reacts to the peer's farewell reason: a duplicate loser changes nothing, app closing keeps
    /// the partnership, anything else dissolves it.
    /// </summary>
    void OnBye(SyncConnection conn, ByeReason reason)
    {
        Log($"{_partner?.MachineName} encerrou a ligação ({reason})");
        // ligação duplicada que perdeu o desempate: a outra segue
        if (reason == ByeReason.Duplicate) return;
        _control = null;
        conn.Close("encerrada pelo outro computador");

        if (reason == ByeReason.AppClosing) // o app do outro fechou: ele pode voltar
        {
            // A slave whose master closed the app takes over immediately, without waiting for the
            // link timeout; a master just waits for the slave to come back.
            if (_role == SyncRole.Slave) Promote(RoleChangeReason.PartnerClosed);
            else { _phase = SyncPhase.WaitingPartner; _linkDownSince = _clock.NowMs; MarkStatus(true); }
            return;
        }
        // O outro desfez a ligação: este computador fica sozinho.
        _rejoinSuppressed = true;
        _store.Data.LastPartnerId = null;
        SetRole(SyncRole.Standalone, RoleChangeReason.Disconnected);
        _phase = SyncPhase.Idle;
        MarkStatus(true);
    }

    // O slave assume como master porque o master fechou ou parou de responder.
    void Promote(RoleChangeReason reason)
    {
        // Raising the term makes anything the old master still sends count as stale once it
        // reconnects.
        _term++;
        // No baseline here: the first document this node publishes as master becomes the baseline.
        StartSplit(baselineNow: false);
        SetRole(SyncRole.Master, reason);
        _phase = SyncPhase.WaitingPartner;
        _message = reason == RoleChangeReason.PartnerClosed
            ? $"O master ({_partner?.MachineName}) foi fechado — este computador assumiu como MASTER."
            : $"O master ({_partner?.MachineName}) parou de responder — este computador assumiu como MASTER.";
        Log(_message);
        MarkStatus(true);
    }

    /// <summary>
    /// Operator-initiated; nothing is shown afterwards because the message is null.
    /// </summary>
    public void Disconnect() => Enqueue(() => Unlink(reason: "desconectado", message: null));

    /// <summary>
    /// Sends Bye so the peer also goes standalone instead of failing over, then forgets the partner
    /// link and stops auto-rejoin.
    /// </summary>
    void Unlink(string reason, string? message)
    {
        if (_control is { } c)
        {
            // Bye with Unlink makes the peer's OnBye suppress rejoin too; the 500 ms flush lets it
            // go out before the close.
            c.Send("Bye", new ByeBody { Reason = ByeReason.Unlink });
            c.Flush(500);
            c.Close(reason);
        }
        _control = null;
        _rejoinSuppressed = true;
        _store.Data.LastPartnerId = null;
        _swapRequest = null;
        SetRole(SyncRole.Standalone, RoleChangeReason.Disconnected);
        _phase = SyncPhase.Idle;
        _message = message;
        MarkStatus(true);
    }

    /// <summary>
    /// Replaces the required feature list. Order counts: the same features in another order count
    /// as a change, while duplicates are removed first.
    /// </summary>
    public void SetRequiredFeatures(IReadOnlyList<string> features)
    {
        Enqueue(() =>
        {
            var current = features.Distinct().ToList();
            if (current.SequenceEqual(_requiredFeatures)) return;
            _requiredFeatures = current;
            // The requirements changed, so a refusal backoff based on the old list no longer
            // applies; the next auto-dial may happen right away.
            if (_redialBackoffUntil >= 0) { _redialBackoffUntil = -1; _nextDialAt = Math.Min(_nextDialAt, _clock.NowMs); }
            MarkStatus(true);
            // Only a connected master checks its current slave, and only when both builds report
            // features.
            if (_identity.Features is null || _role != SyncRole.Master || _control is not { IsClosed: false } c || c.Peer is not { } peer) return;
            var missing = SyncFeatures.Missing(current, peer.Features);
            if (missing.Count == 0) return;
            var message = SyncFeatures.UnlinkedText(peer.MachineName, peer.App, missing);
            Log(message);
            // The slave no longer meets the project's requirements, so the link is dissolved with
            // an explanation.
            Unlink("recurso que o outro computador não tem", message);
        });
    }

    /// <summary>
    /// Periodic work in a fixed order: beacons, peer expiry, ping and silence detection, failover,
    /// rejoin dialing, deadlines, Live resends, transfers, deferred save and coalesced status.
    /// </summary>
    void Tick(double now)
    {
        // Skipped while no beacon exists (sync disabled).
        if (_beacon is not null && now - _lastBeaconAt >= _t.BeaconIntervalMs) SendBeacon(now);

        // Par sem beacon há tempo demais some da lista: um computador fechado ou mudado de
        // rede não pode continuar aparecendo como opção de ligar.
        foreach (var id in _peers.Values.Where(p => now - p.LastSeen > _t.PeerExpiryMs * 6).Select(p => p.NodeId).ToList())
        { _peers.Remove(id); MarkStatus(); }

        // Ping do controle e detecção de queda por silêncio
        if (_control is { IsClosed: false } c)
        {
            // Ping is sent even when other traffic flows; its Pong feeds the clock sync.
            if (now - _lastPingAt >= _t.PingIntervalMs) { c.Send("Ping", new PingBody { T1 = now }); _lastPingAt = now; }
            // Silence beyond LinkTimeoutMs closes the link; OnClosed then runs through the queue
            // and starts failover or redial.
            if (now - c.LastHeard > _t.LinkTimeoutMs)
            {
                Log($"sem resposta de {_partner?.MachineName} há {now - c.LastHeard:0} ms");
                c.Close("sem resposta");
            }
        }

        // O slave que está sozinho há tempo demais vira master (auto-failover).
        if (_control is null && _role == SyncRole.Slave && _linkDownSince >= 0 && now - _linkDownSince >= _t.LinkTimeoutMs)
            Promote(RoleChangeReason.Failover);

        // Sem ligação e com parceiro confiado: tenta se reencontrar. O NodeId menor
        // disca primeiro; o outro espera um pouco antes de discar também.
        if (_control is null && _settings.Enabled && _partner is { } cand && !_rejoinSuppressed
            && _settings.AutoRejoin
            && !_dialing && now >= _nextDialAt && now >= _partitionUntil
            && _store.Data.LastPartnerId == cand.NodeId && cand.Trusted)
        {
            // A fresh beacon address is preferred over the stored one, so a partner that changed
            // address is still found.
            var addr = _peers.TryGetValue(cand.NodeId, out var seen) ? $"{seen.Address}:{seen.Port}" : cand.LastAddress;
            if (addr.Length > 0)
            {
                var i = addr.LastIndexOf(':');
                if (i > 0 && int.TryParse(addr[(i + 1)..], out var port))
                {
                    // Ordinal string order of the two NodeIds decides who dials first. The lower
                    // one dials every RedialMs; the other also waits RejoinDialDelayMs, so both
                    // rarely dial at once and the duplicate tie-break is rarely needed.
                    var iWouldDial = string.CompareOrdinal(NodeId.ToString(), cand.NodeId.ToString()) < 0;
                    // Rescheduled even when this pass does not dial, so the check repeats at the
                    // same pace.
                    _nextDialAt = now + _t.RedialMs + (iWouldDial ? 0 : _t.RejoinDialDelayMs);
                    // The higher id still dials when the link was never down in this session
                    // (_linkDownSince < 0) or has been down longer than the delay.
                    if (iWouldDial || _linkDownSince < 0 || now - _linkDownSince > _t.RejoinDialDelayMs)
                        Dial(addr[..i], port, HelloIntent.Rejoin);
                }
            }
        }

        // Prazos: aceite do operador, troca de papel e passagem da transmissão.
        if (_consent is { } pc && now > _consentUntil) { _consent = null; Reject(pc.Conn, RejectReason.Declined, "Ninguém respondeu no master."); MarkStatus(true); }
        // An unanswered swap is forced instead of hanging.
        if (_swapRequest is { } sid && now > _swapDeadline) ForceSwap(sid);
        // The host learns that the handover failed; the other side may still be streaming.
        if (_handoverRequest is { } hid && now > _handoverDeadline)
        { _handoverRequest = null; _host.Post(() => _host.OnStreamHandoverFailed("O outro computador não respondeu: a transmissão não foi iniciada aqui.")); }

        // master: a Live vai quando muda ou, parada, a cada intervalo; só depois do projeto inteiro
        if (_role == SyncRole.Master && _control is { IsClosed: false }
            && _latestLive is { } live && _phase != SyncPhase.DualMaster
            && !_needSnapshot && _lastSentDoc is not null)
        {
            var sig = live.Signature();
            // Live with a composition uses its own resend interval; without changes it is still
            // resent at that interval.
            var interval = live.Composition is null ? _t.PositionIntervalMs : _t.CompositionPositionIntervalMs;
            if (sig != _lastLiveSig || now - _lastLiveSentAt >= interval)
                SendLive(live, sig, now);
        }

        // slave: puxar arquivos que faltam
        if (_role == SyncRole.Slave)
        {
            // The slave pulls the next missing file and reports its progress every SlaveStatusMs.
            StartNextTransfer();
            if (_control is { IsClosed: false } cs && now - _lastStatusSentAt >= _t.SlaveStatusMs)
            { cs.Send("SlaveStatus", BuildSlaveStatus()); _lastStatusSentAt = now; MarkStatus(); }
        }

        // Gravação adiada: salva quando o prazo marcado chega.
        if (_saveAt >= 0 && now >= _saveAt) SaveStore();

        // Agrupa mudanças rápidas: no máximo uma publicação do estado a cada 150 ms.
        if (_statusDirty && now - _lastStatusPostAt >= 150) PostStatus(now);
    }

    /// <summary>
    /// Time of the last beacon sent; Tick compares against it.
    /// </summary>
    double _lastBeaconAt;

    /// <summary>
    /// The partner's last address, without the port, is added as an extra beacon target, so
    /// discovery also works where broadcast does not get through.
    /// </summary>
    void SendBeacon(double now)
    {
        _lastBeaconAt = now;
        // O ip do parceiro entra no destino porque algumas redes não entregam broadcast entre máquinas.
        var extra = new List<string>();
        if (_partner is { } p && p.LastAddress is { Length: > 0 } addr)
        {
            var i = addr.LastIndexOf(':');
            extra.Add(i > 0 ? addr[..i] : addr);
        }
        _beacon!.Send(new BeaconBody
        {
            NodeId = NodeId, MachineName = DisplayName, Platform = _identity.Platform, App = _identity.App,
            Port = ListeningPort, Addresses = BeaconService.LocalAddresses(),
            Role = _role, Term = _term, PartnerId = _partner?.NodeId,
            Project = _latestDoc?.Name ?? _mirror?.Name ?? "",
            PinRequired = _settings.Pin.Length > 0, Features = _identity.Features?.ToList(),
        }, extra);
    }

    // -------------------------------------------------------------------------
    // o master publica
    // -------------------------------------------------------------------------
    public void PublishDocument(SyncDocument doc)
    {
        Enqueue(() =>
        {
            // Recorded even when nothing can be sent: Hello, beacons, rejoin views and
            // ResolveServePath all use the latest document.
            _latestDoc = doc;
            _appliedDocId = doc.DocId;
            // During a split, the first digest becomes the baseline and any later different digest
            // counts as a change.
            if (_split && _role == SyncRole.Master)
            {
                var digest = doc.ContentDigest();
                if (_splitBaseline is null) _splitBaseline = digest;
                else if (digest != _splitBaseline) _changedSinceSplit = true;
            }
            // Sending needs master role, an open link and no dual-master standoff; the document is
            // still kept for later.
            if (_role != SyncRole.Master || _control is not { IsClosed: false } ||
                _phase == SyncPhase.DualMaster) return;

            // A full snapshot goes out when one was requested, when nothing was sent yet on this
            // link, or when the document id changed.
            if (_needSnapshot || _lastSentDoc is null || _lastSentDoc.DocId != doc.DocId)
            {
                // Um projeto que chegou novo (outro show, ou o primeiro depois de
                // ligar) não é uma alteração do anterior: manda o projeto
                // inteiro, com a revisão seguindo a que já havia.
                doc.Rev = (_lastSentDoc?.Rev ?? 0) + 1;
                _control.Send("Snapshot", new SnapshotBody { Doc = doc, Live = _latestLive ?? new LiveState() });
                Log($"→ projeto inteiro \"{doc.Name}\" ({doc.Items.Count} inputs, {doc.Files.Count} arquivos) rev {doc.Rev}");
                _lastSentDoc = doc;
                _needSnapshot = false;
                // Live is sent right away so the slave does not wait for the next tick to see what
                // is on air.
                if (_latestLive is { } l) SendLive(l, l.Signature(), _clock.NowMs);
                // As preferências do operador vão junto com o projeto novo.
                _lastSentPrefsJson = null;
                SendPrefs();
                return;
            }

            // A diff against the last sent document. With no changes the revision stays the same
            // and nothing is sent, but the new document becomes the baseline.
            var patch = DocumentDiffer.Diff(_lastSentDoc, doc);
            if (patch is null || patch.IsEmpty) { doc.Rev = _lastSentDoc.Rev; _lastSentDoc = doc; return; }
            // The patch decides the new revision; OnDocPatch on the slave rejects patches whose
            // base does not match its mirror.
            doc.Rev = patch.Rev;
            _control.Send("DocPatch", patch);
            Log($"→ alteração rev {patch.Rev}: {patch.Upsert?.Count ?? 0} inputs, {patch.Remove?.Count ?? 0} removidos" +
                $"{(patch.SettingsSections is { } ss ? ", " + string.Join("/", ss) : "")}");
            _lastSentDoc = doc;
        });
    }

    /// <summary>
    /// Stored and sent at once when possible; otherwise SendPrefs is called again after the next
    /// snapshot.
    /// </summary>
    public void PublishOperatorPrefs(OperatorPrefsBody prefs)
        => Enqueue(() => { _latestPrefs = prefs; SendPrefs(); });

    /// <summary>
    /// Preferences only follow a document, and a JSON identical to the last one sent is skipped.
    /// </summary>
    void SendPrefs()
    {
        if (_latestPrefs is not { } prefs || _role != SyncRole.Master
            || _control is not { IsClosed: false } c || _phase == SyncPhase.DualMaster || _lastSentDoc is null) return;
        var json = SyncJson.SerializeString(prefs);
        if (json == _lastSentPrefsJson) return;
        c.Send("OperatorPrefs", prefs);
        Log("→ preferências do operador");
        _lastSentPrefsJson = json;
    }

    public void PublishLive(LiveState live)
    {
        // Stamps the current event and composition counters and resolves the stream owner: this
        // node if it has live streams, the partner if known to be streaming, else none. The Live
        // is only stored here; Tick sends it.
        Enqueue(() => { live.EventSeq = _eventSeq; if (live.Composition is { } c) c.Seq = _compositionSeq; live.StreamOwner = live.LiveStreams.Count > 0 ? NodeId : _partnerStreaming ? _partner?.NodeId : null; _latestLive = live; });
    }

    /// <summary>
    /// The signature and time are updated even when there is no control link, because Send uses the
    /// null-conditional operator.
    /// </summary>
    void SendLive(LiveState live, string sig, double now)
    {
        _control?.Send("Live", live);
        _lastLiveSig = sig;
        _lastLiveSentAt = now;
    }

    public void PublishEvent(SyncEvent ev)
    {
        Enqueue(() =>
        {
            // The counter rises even when nothing is sent, so sequence numbers stay unique per
            // engine; the slave can order events by it instead of by arrival.
            ev.EventSeq = ++_eventSeq; // a ordem de chegada não salva um evento que demorou no envio
            // An unset time becomes now on this machine's monotonic clock; the slave converts it
            // with the clock sync to compute the delay.
            if (ev.At <= 0) ev.At = _clock.NowMs;
            // Only operator or trigger actions count as acting during a split, not events from
            // other causes.
            if (_split && ev.Cause is SyncEventCause.Operator or SyncEventCause.Trigger) _actedSinceSplit = true;
            if (_role != SyncRole.Master || _control is not { IsClosed: false } c ||
                _phase == SyncPhase.DualMaster || _lastSentDoc is null) return;
            c.Send("Event", ev);
            Log($"→ {ev}");
        });
    }

    public void PublishCompositionEvent(CompositionEventBody ev)
    {
        Enqueue(() =>
        {
            // Same numbering scheme as PublishEvent, in a separate sequence for composition
            // events.
            ev.Seq = ++_compositionSeq; // a ordem de chegada não salva um evento que demorou no envio
            if (ev.At <= 0) ev.At = _clock.NowMs;
            if (_split && ev.Cause is SyncEventCause.Operator or SyncEventCause.Trigger) _actedSinceSplit = true;
            if (_role != SyncRole.Master || _control is not { IsClosed: false } c ||
                _phase == SyncPhase.DualMaster || _lastSentDoc is null) return;
            c.Send("CompositionEvent", ev);
            Log($"→ {Describe(ev)}");
        });
    }

    /// <summary>
    /// Log text for composition events, showing action, layer count, cause and sequence.
    /// </summary>
    static string Describe(CompositionEventBody ev) => $"composição {ev.Action} ({ev.Starts.Count} camada(s)) cause={ev.Cause} seq={ev.Seq}";

    // Relógio deste computador, e o do master traduzido para ele.
    public double Now => _clock.NowMs;

    /// <summary>
    /// Before the first Pong it falls back to the local clock, so callers always get a usable time.
    /// </summary>
    public double MasterNow => _clockSync.HasSamples ? _clockSync.PartnerNow(_clock.NowMs) : _clock.NowMs;
    public bool HasMasterClock => _clockSync.HasSamples;

    // Horário de parede do master menos o do slave (ms): corrige no slave um
    // horário marcado no master pela diferença de relógio.
    public double MasterWallOffsetMs => _clockSync.HasSamples ? _clockSync.WallOffset : 0;
    /// <summary>
    /// Set directly, not queued; file-serving threads call the provider to decide the on-air
    /// throttle.
    /// </summary>
    public void SetOnAirProvider(Func<bool> onAir) => _isOnAir = onAir;

    // -------------------------------------------------------------------------
    // trocas de papel pedidas pelo operador
    // -------------------------------------------------------------------------
    /// <summary>No slave: pede ao master para assumir. Sem ligação, assume na hora.</summary>
    public void TakeOverAsMaster()
    {
        // Ignored unless this node is slave.
        Enqueue(() =>
        {
            if (_role != SyncRole.Slave)
                return;
            // Without a link there is no one to ask, so this node promotes itself at once with a
            // new term.
            if (_control is not { IsClosed: false } conn)
            { Promote(RoleChangeReason.Forced); return; }
            // Refused while media still copies, except for files that failed StuckCopyFailures
            // times or more.
            if (CopyingMedia)
            {
                Log("assumir como master recusado: a mídia ainda está copiando");
                return;
            }
            var id = Guid.NewGuid();
            _swapRequest = id;
            _swapDeadline = _clock.NowMs + _t.SwapTimeoutMs;
            _phase = SyncPhase.Swapping;
            // Proposes the next term; the master's accept carries the term actually used.
            conn.Send("SwapRequest", new SwapRequestBody { RequestId = id, ProposedTerm = _term + 1 });
            Log("pedindo para assumir como master");
            MarkStatus(true);
        });
    }

    /// <summary>No master: o operador aceitou o pedido do slave; este computador passa a slave.</summary>
    public void AcceptSwap(Guid requestId)
    {
        // Only the master with an open link can accept; the swap itself happens through SwapAccept
        // on the other side.
        Enqueue(() =>
        {
            if (_role != SyncRole.Master || _control is not { IsClosed: false } conn) return;
            // Raised before sending, so the new master's term exceeds this one's and content this
            // node sent earlier becomes stale there.
            _term++;
            conn.Send("SwapAccept", new SwapAcceptBody { RequestId = requestId, Term = _term });
            // Read before SetRole, which clears master-only state.
            var streaming = _latestLive is { LiveStreams.Count: > 0 };
            SetRole(SyncRole.Slave, RoleChangeReason.Swap);
            _phase = SyncPhase.Syncing;
            if (streaming) _partnerStreaming = false;
            Log($"controle passado para {_partner?.MachineName}");
        });
    }

    /// <summary>
    /// Sent only when a link exists; otherwise the decline is dropped.
    /// </summary>
    public void DeclineSwap(Guid requestId, string? reason)
        => Enqueue(() => _control?.Send("SwapDecline", new SwapDeclineBody { RequestId = requestId, Reason = reason }));

    /// <summary>
    /// The master did not answer the swap in time. This node takes over with a higher term and, if
    /// the old master is still connected, tells it to become slave and sends it the project.
    /// </summary>
    void ForceSwap(Guid requestId)
    {
        _swapRequest = null;
        Log("o master não respondeu ao pedido: assumindo à força");
        _term++; // o mandato do outro deve ser recusado quando voltar
        // With no known partner the decision is addressed to an empty id, which the peer's
        // OnRoleDecision check on SlaveId will not match.
        _control?.Send("RoleDecision", new RoleDecisionBody
        { MasterId = NodeId, SlaveId = _partner?.NodeId ?? Guid.Empty, Term = _term, Reason = RoleChangeReason.Forced });
        SetRole(SyncRole.Master, RoleChangeReason.Forced);
        // Still connected means Ready; otherwise it waits for the partner like any lone master.
        _phase = _control is { IsClosed: false } ? SyncPhase.Ready : SyncPhase.WaitingPartner;
        // ainda ligado: o outro, agora slave, recebe o projeto inteiro
        if (_control is { IsClosed: false }) { _needSnapshot = true; _host.Post(_host.PublishNow); }
        MarkStatus(true);
    }

    /// <summary>Com dois masters: o operador escolhe este para continuar.</summary>
    public void KeepThisAsMaster()
    {
        Enqueue(() =>
        {
            // Only meaningful with an open link and a known peer; the peer gets a RoleDecision
            // with a raised term.
            if (_control is not { IsClosed: false } conn || conn.Peer is not { } peer) return;
            _term++;
            conn.Send("RoleDecision", new RoleDecisionBody
            { MasterId = NodeId, SlaveId = peer.NodeId, Term = _term, Reason = RoleChangeReason.UserChoice });
            // The other side receives the whole project: a snapshot is forced and the diff
            // baseline dropped.
            _needSnapshot = true; _lastSentDoc = null; // o outro recebe o projeto inteiro
            _phase = SyncPhase.Ready;
            _message = null;
            SetRole(SyncRole.Master, RoleChangeReason.UserChoice);
            _host.Post(_host.PublishNow);
            MarkStatus(true);
        });
    }

    // -------------------------------------------------------------------------
    // trazer a transmissão a este computador: o outro para a dele e avisa quais
    // destinos parou
    // -------------------------------------------------------------------------
    public void RequestStreamHandover()
    {
        // Asks the other computer to stop streaming so this one can start; the answer arrives as a
        // StreamHandover with the same id, and Tick fails the request after HandoverTimeoutMs.
        Enqueue(() =>
        {
            // Without a link it fails at once through the host.
            if (_control is not { IsClosed: false } c)
            { _host.Post(() => _host.OnStreamHandoverFailed("Sem ligação com o outro computador.")); return; }
            var id = Guid.NewGuid();
            _handoverRequest = id;
            _handoverDeadline = _clock.NowMs + _t.HandoverTimeoutMs;
            c.Send("StreamHandover", new StreamHandoverBody { RequestId = id, Phase = HandoverPhase.Request });
            Log("pedindo a transmissão ao outro computador");
        });
    }

    /// <summary>
    /// Reply from the side that stopped streaming, listing which destination slots it stopped, so
    /// the requester can start those.
    /// </summary>
    public void StreamsStopped(Guid requestId, List<int> slots)
    {
        Enqueue(() =>
        {
            _control?.Send("StreamHandover", new StreamHandoverBody { RequestId = requestId, Phase = HandoverPhase.Stopped, Slots = slots });
            Log($"transmissão passada ao outro computador ({slots.Count} destino(s))");
        });
    }

    /// <summary>
    /// Request goes to the host to stop streaming; Stopped and Failed are only accepted for the
    /// request this side currently has open.
    /// </summary>
    void OnStreamHandover(StreamHandoverBody b)
    {
        switch (b.Phase)
        {
            case HandoverPhase.Request:
                _host.Post(() => _host.OnStreamStopRequested(b.RequestId));
                break;
            case HandoverPhase.Stopped when _handoverRequest == b.RequestId:
                _handoverRequest = null;
                // Cleared here so a Live built before the stop does not mark the partner as still
                // streaming.
                _partnerStreaming = false; // o outro já parou de transmitir
                var slots = b.Slots ?? [];
                _host.Post(() => _host.OnStreamHandoverReady(slots));
                break;
            case HandoverPhase.Failed when _handoverRequest == b.RequestId:
                _handoverRequest = null;
                _host.Post(() => _host.OnStreamHandoverFailed(b.Message ?? "O outro computador não parou a transmissão."));
                break;
        }
    }

    // -------------------------------------------------------------------------
    // o slave aplica
    // -------------------------------------------------------------------------
    void OnSnapshot(SnapshotBody s)
    {
        // A different document id means the host must replace everything; the same id only updates
        // in place.
        var first = _appliedDocId != s.Doc.DocId;
        _mirror = s.Doc;
        _mirrorLive = s.Live;
        Log($"← projeto inteiro \"{s.Doc.Name}\" rev {s.Doc.Rev} ({(first ? "carregando" : "atualizando")})");
        // Every item and every settings section is treated as changed, and the projection is
        // always posted, since a snapshot may follow a resync.
        Reproject(replaceAll: first, remoteChanged: s.Doc.Items.Select(i => i.Id).ToHashSet(),
            sections: SyncFieldPolicy.Sections.ToList(), force: true, live: s.Live);
        _appliedDocId = s.Doc.DocId;
        // Posted after the projection, so the host applies the Live to items it already has.
        PostLive(s.Live);
    }

    // Uma alteração que não encaixa na revisão que este computador tem é descartada: pede o projeto inteiro.
    void OnDocPatch(DocPatchBody patch)
    {
        // A patch is applied only to an existing mirror; a missing mirror or a base mismatch asks
        // for the full project, reporting the revision held (0 if none).
        if (_mirror is null || !DocumentPatcher.Apply(_mirror, patch))
        {
            Log($"alteração fora de sequência (tenho rev {_mirror?.Rev}, chegou base {patch.BaseRev}): pedindo o projeto inteiro");
            _control?.Send("ResyncRequest", new ResyncRequestBody { Reason = "RevGap", HaveRev = _mirror?.Rev ?? 0 });
            return;
        }
        // Upserted and removed ids together tell the host which items the master touched.
        var changed = new HashSet<Guid>();
        if (patch.Upsert is not null) foreach (var i in patch.Upsert) changed.Add(i.Id);
        if (patch.Remove is not null) foreach (var id in patch.Remove) changed.Add(id);
        Reproject(replaceAll: false, remoteChanged: changed,
            sections: patch.SettingsSections ?? [], force: true, live: null);
    }

    void OnLive(LiveState live)
    {
        // Kept for transfer ranking; the streaming flag is true only when another node owns the
        // stream.
        _mirrorLive = live;
        _partnerStreaming = live.StreamOwner is { } o && o != NodeId;
        PostLive(live);
        // The copy queue follows what is on air now.
        PrioritizeTransfers();
    }

    // Só a Live mais nova vale: a entrega dela é assíncrona e uma antiga não pode voltar atrás.
    void PostLive(LiveState live)
    {
        // A Live still waiting is just replaced, so the host applies only the newest one when the
        // queued callback runs.
        if (_pendingLive is { } h) { h.Live = live; return; }
        var holder = new LiveHolder { Live = live };
        _pendingLive = holder;
        _host.Post(() =>
        {
            LiveState current;
            // The callback reads the box when it runs, not when it was posted, so it gets whatever
            // Live is newest by then.
            lock (holder) current = holder.Live;
            // Cleared through the queue, and only if no newer holder replaced it, so the next Live
            // posts a fresh callback.
            Enqueue(() => { if (ReferenceEquals(_pendingLive, holder)) _pendingLive = null; });
            _host.ApplyLive(current);
        });
    }

    void Reproject(bool replaceAll, HashSet<Guid> remoteChanged, List<string> sections, bool force, LiveState? live)
    {
        // Without a snapshot there is nothing to project.
        if (_mirror is null) return;
        // Forces any later Live into a new post queued behind this projection.
        _pendingLive = null; // uma Live antiga, por entregar, não pode vir depois desta projeção
        var media = MediaFolder();
        // The project's media folder is searched first, then the configured search folders.
        List<string> folders = [media, .._settings.SearchFolders];

        var partner = _partner;
        // Each remote file is located with the partner's recorded local path for it as a hint.
        // Resources resolve through the operator's bindings and this machine's resources, and the
        // projection memory is passed along.
        var result = SyncProjector.Project(_mirror,
            f => { string? prior = null; if (partner?.Paths.TryGetValue(f.Path, out var p) == true) prior = p; return _locator.Locate(f, prior, folders); },
            r => ResourceResolver.Resolve(r, partner?.Bindings ?? [], _localResources),
            _memory);
        _projection = result;

        var sig = SyncJson.SerializeString(result.Items) + SyncJson.SerializeString(result.Settings);
        // A non-forced projection identical to the last one is not posted again, but transfers
        // still update.
        if (!force && sig == _projectionSig) { UpdateTransfers(result); return; }
        _projectionSig = sig;

        var update = new ProjectionUpdate
        {
            ReplaceAll = replaceAll, DocId = _mirror.DocId, Rev = _mirror.Rev, Name = _mirror.Name,
            Projection = result, RemoteChangedIds = remoteChanged, SettingsSections = sections, Live = live,
        };
        _host.Post(() => _host.ApplyProjection(update));
        UpdateTransfers(result);
        // Projection memory changes often, so the save is deferred rather than immediate.
        if (partner is not null) { partner.Projections = _memory.Entries(); SaveStoreSoon(); }
        // Stays Syncing while files are missing or any blocking conflict remains.
        _phase = result.PendingFiles.Count > 0 || result.Conflicts.Any(c => c.Blocking)
            ? SyncPhase.Syncing : SyncPhase.Ready;
        MarkStatus(true);
    }

    // O resolutor só lê o que o operador informou desta máquina: trocar o caminho de
    // um banco ou de uma fonte muda o resultado, sem mexer no documento recebido
    public void SetLocalResources(LocalResources resources)
        => Enqueue(() =>
        {
            // Only a slave projects; a master just keeps the resources for later.
            _localResources = resources;
            if (_role == SyncRole.Slave)
                Reproject(false, [], [], force: false, live: null);
        });

    // -------------------------------------------------------------------------
    // a escolha do operador para um recurso do projeto que não foi resolvido aqui:
    // vale para este item ou para todos os que usam o mesmo recurso
    // -------------------------------------------------------------------------
    public void ResolveConflict(ResourceRef r, BindingChoice choice, string local, bool applyToAll)
    {
        Enqueue(() =>
        {
            // Bindings live on the partner record, so without a partner the choice is dropped.
            if (_partner is not { } p) return;
            // Replaces earlier bindings for the same kind and remote value: all of them when
            // applying to all, otherwise only the one with the same item, layer and input.
            p.Bindings.RemoveAll(b => b.Kind == r.Kind && b.Remote == r.Remote
                && (applyToAll || (b.ItemId == r.ItemId && b.LayerId == r.LayerId && b.InputId == r.InputId)));
            // Null item, layer and input ids mean the binding covers every item that uses this
            // resource.
            p.Bindings.Add(new ResourceBinding
            {
                Kind = r.Kind, Remote = r.Remote,
                ItemId = applyToAll ? null : r.ItemId, LayerId = applyToAll ? null : r.LayerId, InputId = applyToAll ? null : r.InputId,
                Local = local, Choice = choice, DecidedAt = DateTimeOffset.UtcNow,
            });
            // Saved at once because this is an explicit operator decision.
            SaveStore();
            Log($"escolha para {r.Label}: {choice} {local}");
            // Not forced: the host only gets an update if the choice changed the projection.
            Reproject(false, [], [], force: false, live: null);
        });
    }

    /// <summary>
    /// Queued so _slaveReport is only replaced on the sync thread.
    /// </summary>
    public void ReportSlaveState(SlaveReport report) => Enqueue(() => _slaveReport = report);

    // Taxa de cópia suavizada (média móvel exponencial).
    double CopyRate()
    {
        // Samples at most every 200 ms. Received bytes count for copies in progress and full sizes
        // for finished ones.
        var now = _clock.NowMs;
        var bytes = _transfers.Sum(t => t.Done ? t.Size : t.Received);
        if (_copiedAt >= 0 && now - _copiedAt >= 200)
        {
            // Bytes gained since the last sample scaled to a second; a negative difference
            // (transfers removed) counts as 0.
            var instant = Math.Max(0, bytes - _copiedBytes) * 1000.0 / (now - _copiedAt);
            // The first sample becomes the rate; afterwards 70% old plus 30% new, so 10 MB/s
            // followed by an instant 20 MB/s gives 13 MB/s.
            _copyRate = _copyRate <= 0 ? instant : _copyRate * 0.7 + instant * 0.3;
            _copiedBytes = bytes; _copiedAt = now;
        }
        else if (_copiedAt < 0) { _copiedBytes = bytes; _copiedAt = now; }
        // With every copy done, or no copies at all, the rate reads 0 instead of fading out.
        if (_transfers.All(t => t.Done)) _copyRate = 0;
        return _copyRate;
    }

    /// <summary>
    /// Calling CopyRate here advances the sample that PostStatus later shows.
    /// </summary>
    SlaveStatusBody BuildSlaveStatus() => new()
    {
        Phase = _phase,
        DocRev = _mirror?.Rev ?? 0,
        FilesPending = _transfers.Count(t => !t.Done),
        FilesTotal = _transfers.Count,
        BytesPending = _transfers.Where(t => !t.Done).Sum(t => Math.Max(0, t.Size - t.Received)),
        BytesTotal = _transfers.Sum(t => t.Size),
        BytesPerSec = CopyRate(),
        Conflicts = _projection?.Conflicts.Count(c => c.Blocking) ?? 0,
        ProgramErrorMs = _slaveReport.ProgramErrorMs,
        Recording = _slaveReport.Recording,
        RecordError = _slaveReport.RecordError,
        Checklist = _slaveReport.Checklist,
        Warnings = _slaveReport.Warnings,
        CompositionErrorMs = _slaveReport.CompositionErrorMs,
        CompositionFilesPending = _slaveReport.CompositionFilesPending,
    };

    /// <summary>
    /// One subfolder per project name, sanitized and cut to 40 characters; "Projeto" is used before
    /// a mirror exists.
    /// </summary>
    string MediaFolder() => Path.Combine(
        string.IsNullOrWhiteSpace(_settings.MediaFolder) ? DefaultMediaFolder() : _settings.MediaFolder,
        PortablePath.SafeName(_mirror?.Name ?? "Projeto", 40));

    public static string DefaultMediaFolder()
    {
        // Falls back to a Movies folder in the user profile when the platform has no videos
        // folder.
        var movies = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
        return Path.Combine(movies.Length > 0 ? movies : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Movies"),
            "Peldetec Studio", "Sincronizado");
    }

    void UpdateTransfers(ProjectionResult result)
    {
        // Remote paths the projection still cannot find locally.
        var wanted = result.PendingFiles.ToDictionary(f => f.Path, StringComparer.Ordinal);
        // Queued entries that are no longer wanted are dropped; active and finished ones stay so
        // progress stays consistent.
        _transfers.RemoveAll(t => !t.Done && !t.Active && !wanted.ContainsKey(t.RemotePath));
        // A path gets a new entry only if no unfinished entry exists for it.
        foreach (var f in result.PendingFiles)
            if (!_transfers.Any(t => t.RemotePath == f.Path && !t.Done))
                _transfers.Add(new TransferInfo { RemotePath = f.Path, Name = f.Name, Size = f.Size });
        // Once everything is done the list resets, so the next batch's totals start from zero.
        if (_transfers.All(t => t.Done)) _transfers.Clear(); // limpa a "fila concluída"
        PrioritizeTransfers();
    }

    // O que aparece, toca ou grava primeiro é o que vem antes na fila de cópia.
    void PrioritizeTransfers()
    {
        // Ordering needs the mirror for ranks and at least two entries to matter.
        if (_mirror is null || _transfers.Count < 2) return;
        var ranks = SyncTransferRank.ByPath(_mirror, _mirrorLive);
        // Finished entries first (-1), then by rank, and paths without a rank last; OrderBy is
        // stable, so equal ranks keep their previous order.
        var ordered = _transfers.OrderBy(t => t.Done ? -1 : ranks.TryGetValue(t.RemotePath, out var r) ? r : int.MaxValue).ToList();
        _transfers.Clear(); _transfers.AddRange(ordered);
    }

    // Há cópia de mídia em andamento neste computador. Um arquivo que já falhou
    // vezes demais deixa de contar, senão o aviso nunca sumiria.
    bool CopyingMedia => _transfers.Any(t => !t.Done && _transferFailures.GetValueOrDefault(t.RemotePath) < StuckCopyFailures);

    // Falhas seguidas depois das quais uma cópia deixa de contar como em andamento.
    const int StuckCopyFailures = 3;

    /// <summary>
    /// Starts the next copy on its own thread: it opens a Files-channel connection to the master's
    /// listening port, authenticates, and fetches into the media folder. The result comes back
    /// through the queue.
    /// </summary>
    void StartNextTransfer()
    {
        // One copy at a time and only over a live link, because the file connection reuses the
        // control peer's address and port.
        if (_activeTransfer is not null || _control is not { IsClosed: false } c || c.Peer is not { } peer) return;
        var now = _clock.NowMs;
        // The first unfinished entry that has never failed, or whose retry time has come; order
        // follows PrioritizeTransfers.
        var next = _transfers.FirstOrDefault(t => !t.Done && (t.Error is null || _retryAt.GetValueOrDefault(t.RemotePath) <= now));
        if (next is null) return;
        var remote = _mirror?.Files.FirstOrDefault(f => f.Path == next.RemotePath);

        // Target path inside the project's media folder, derived from name and size.
        var target = MediaLocator.TargetPath(MediaFolder(), next.Name, next.Size);
        _activeTransfer = next;
        next.Active = true;
        next.Error = null;
        var host = c.RemoteAddress;
        var port = peer.Port;
        var key = remote?.Key;
        // The term is captured now, so the file connection carries the term the copy started
        // under.
        var term = _term;
        new Thread(() =>
        {
            string? error = null, copiedKey = null;
            try
            {
                using var fs = new FramedSocket(new(System.Net.Sockets.AddressFamily.InterNetwork,
                    System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp), _clock) { Term = term };
                // Connects to the control link's remote address on the peer's advertised listening
                // port.
                fs.Socket.Connect(host, port);
                var hs = new Handshake { Dialer = true, LocalIntent = HelloIntent.Files, Nonce = SyncAuth.NewNonce() };
                fs.Send("Hello", MyHello(hs, SyncChannel.Files));
                var hello = fs.ReadMessage(_t.HelloTimeoutMs);
                // The server answers with Reject when it has no live link with this node.
                if (hello.Type == "Reject") throw new IOException(hello.BodyAs<RejectBody>()?.Message ?? "Recusado.");
                var other = hello.BodyAs<HelloBody>()!;
                // Auth is sent when either side has a PIN; the server checks it only when it has
                // one itself.
                if (_settings.Pin.Length > 0 || other.PinRequired)
                    fs.Send("Auth", new AuthBody { Proof = SyncAuth.Proof(_settings.Pin, hs.Nonce, other.Nonce, NodeId) });
                Log($"copiando {next.Name} ({SyncText.Size(next.Size)})");
                // The continuation check stops the copy when the engine is disposed or this node
                // is no longer slave.
                copiedKey = FileClient.Fetch(fs, next.RemotePath, key, target, next,
                    () => !_disposed && _role == SyncRole.Slave);
            }
            catch (Exception ex) { error = ex.Message; }
            // Failure and success both return through the queue, since OnTransferDone changes
            // transfer state.
            Enqueue(() => OnTransferDone(next, target, copiedKey, error));
        }) { IsBackground = true, Name = "RalvaNo sync files in" }.Start();
        MarkStatus(true);
    }

    /// <summary>
    /// Records the outcome. A failure counts up and schedules a retry; a success indexes the file,
    /// remembers where the remote path landed and reprojects so the file is found.
    /// </summary>
    void OnTransferDone(TransferInfo t, string target, string? key, string? error)
    {
        _activeTransfer = null;
        t.Active = false;
        if (error is not null)
        {
            var n = _transferFailures.GetValueOrDefault(t.RemotePath) + 1;
            _transferFailures[t.RemotePath] = n;
            t.Error = error;
            // Retry delay grows by 2 s per consecutive failure, capped at 60 s: failure 1 waits 2
            // s, failure 3 waits 6 s, failure 30 or later waits 60 s.
            _retryAt[t.RemotePath] = _clock.NowMs + Math.Min(60_000, 2_000 * n);
            Log($"falha na cópia de {t.Name}: {error}");
            MarkStatus(true);
            return;
        }
        t.Done = true;
        _transferFailures.Remove(t.RemotePath);
        try
        {
            var fi = new FileInfo(target);
            // Indexed with the real size and UTC modification time of the file on disk.
            _files.Add(target, key, fi.Length, new DateTimeOffset(fi.LastWriteTimeUtc, TimeSpan.Zero));
        }
        catch { }
        // The mapping is used as a location hint in the next projections.
        if (_partner is { } p) p.Paths[t.RemotePath] = target;
        SaveStoreSoon();
        Log($"copiado: {t.Name}");
        // Not forced: the projection is only posted again if finding the file changed it.
        Reproject(replaceAll: false, [], [], force: false, live: null);
    }

    /// <summary>
    /// Drops the queue and the active marker; the copy thread is not interrupted.
    /// </summary>
    void CancelTransfers()
    {
        _transfers.Clear();
        _activeTransfer = null;
        // a cópia em andamento termina sozinha; o resultado é ignorado porque o papel mudou
    }

    // -------------------------------------------------------------------------
    // servindo arquivos (válido num computador em qualquer papel)
    // -------------------------------------------------------------------------
    void ServeFiles(FramedSocket fs, HelloBody hello)
    {
        // Runs on its own thread for each incoming Files connection.
        try
        {
            var hs = new Handshake { Dialer = false, LocalIntent = HelloIntent.Files, Nonce = SyncAuth.NewNonce() };
            // Files are served only to the current partner while a control link is open.
            if (_partner?.NodeId != hello.NodeId || _control is not { IsClosed: false })
            {
                fs.Send("Reject", new RejectBody { Reason = RejectReason.NotPartner, Message = "Sem ligação ativa com este computador." });
                fs.Dispose(); return;
            }
            // The reply carries the current term; Auth is required only when this side has a PIN,
            // and a bad proof just closes the connection.
            fs.Term = _term;
            fs.Send("Hello", MyHello(hs, SyncChannel.Files));
            if (_settings.Pin.Length > 0)
            {
                var env = fs.ReadMessage(_t.HelloTimeoutMs);
                if (env.Type != "Auth" || env.BodyAs<AuthBody>()?.Proof != SyncAuth.Proof(_settings.Pin, hs.Nonce, hello.Nonce, hello.NodeId))
                { fs.Dispose(); return; }
            }
            // While on air with a limit set, the limit in MB/s becomes bytes per second (5 becomes
            // 5,242,880); otherwise 0 is returned.
            FileServer.Serve(fs, requested => ResolveServePath(requested),
                () => _isOnAir() && _settings.TransferLimitOnAirMBps > 0 ? _settings.TransferLimitOnAirMBps * 1024.0 * 1024.0 : 0,
                _clock, _log, () => !_disposed);
        }
        catch { /* a conexão de arquivo é efêmera: quem precisa tenta de novo */ }
        finally { fs.Dispose(); }
    }

    // Só serve arquivo que está no projeto publicado por este computador; se ele foi
    // trocado por uma cópia local, serve a cópia.
    string? ResolveServePath(string requested)
    {
        // Only files listed in the document this node published can be served; any other path
        // yields null.
        var doc = _latestDoc;
        if (doc is null || !doc.Files.Any(f => f.Path == requested)) return null;
        // A projection memory entry pointing to an existing local copy (not a slate) is served
        // instead of the listed path.
        foreach (var e in _memory.Entries())
            if (e.Remote == requested && !SyncSlate.IsSlate(e.Local) && File.Exists(e.Local)) return e.Local;
        return File.Exists(requested) ? requested : null;
    }

    // -------------------------------------------------------------------------
    // estado publicado
    // -------------------------------------------------------------------------
    bool _statusDirty;
    /// <summary>
    /// Time of the last status post; Tick uses it for the 150 ms grouping.
    /// </summary>
    double _lastStatusPostAt;

    /// <summary>
    /// Marks the status stale; with now it is posted at once, otherwise Tick posts it within 150
    /// ms.
    /// </summary>
    void MarkStatus(bool now = false)
    {
        _statusDirty = true;
        if (now) PostStatus(_clock.NowMs);
    }

    /// <summary>
    /// Builds a new status object from the sync thread's state and swaps it in; the transfer list
    /// is copied item by item, so later changes do not show through.
    /// </summary>
    void PostStatus(double now)
    {
        _statusDirty = false;
        _lastStatusPostAt = now;
        // Partner details prefer the live Hello and fall back to the stored partner record while
        // disconnected.
        var peer = _control?.Peer;
        var part = _partner;
        var connected = _control is { IsClosed: false };
        _status = new SyncStatus
        {
            NodeId = NodeId, MachineName = DisplayName, LocalAddresses = BeaconService.LocalAddresses(), Port = ListeningPort,
            Role = _role, Phase = _phase, PartnerId = part?.NodeId,
            PartnerName = peer?.MachineName ?? part?.MachineName ?? "", PartnerAddress = _control?.RemoteAddress ?? part?.LastAddress ?? "",
            PartnerPlatform = peer?.Platform ?? part?.Platform ?? "", PartnerApp = peer?.App ?? "",
            Term = _term, Promoted = _promoted, PromotedAtUtc = _promotedAt,
            Connected = _control is { IsClosed: false },
            RttMs = _clockSync.Rtt, ClockQuality = _clockSync.Quality,
            Peers = _peers.Values.OrderBy(p => p.MachineName, StringComparer.OrdinalIgnoreCase).ToList(),
            ConsentPeer = _consent?.Hello.MachineName,
            Message = _message,
            Transfers = _transfers.Select(t => new TransferInfo { RemotePath = t.RemotePath, Name = t.Name, Size = t.Size, Received = t.Received, Error = t.Error, Done = t.Done, Active = t.Active }).ToList(),
            FilesPending = _transfers.Count(t => !t.Done), FilesTotal = _transfers.Count,
            BytesPending = _transfers.Where(t => !t.Done).Sum(t => Math.Max(0, t.Size - t.Received)),
            BytesPerSec = _copyRate,
            CopyingMedia = _role == SyncRole.Slave && CopyingMedia,
            Conflicts = _projection?.Conflicts.ToList() ?? [],
            ItemStates = _projection?.ItemStates ?? new(),
            Slave = _slaveStatus,
            PartnerStreaming = _partnerStreaming,
            ListenError = _listenError,
            DiscoveryError = _beacon?.Error,
            AutoRejoinPending = _control is null && part is not null && !_rejoinSuppressed
                && _settings.AutoRejoin && _store.Data.LastPartnerId == part.NodeId,
            PartnerFeatures = !connected ? null : peer?.Features,
            PartnerLegacy = connected && peer is not null && peer.Features is null,
            RequiredFeatures = _requiredFeatures,
        };
        // The host is notified after the swap, so it reads the new snapshot.
        _host.Post(_host.OnStatusChanged);
    }

    public void UpdateSettings(SyncSettings settings)
    {
        Enqueue(() =>
        {
            var wasEnabled = _settings.Enabled;
            _settings = settings;
            // Turning sync off says goodbye with Unlink, closes listener and beacon, and goes
            // standalone; turning it on opens the network again.
            if (wasEnabled && !settings.Enabled)
            {
                // A shorter 300 ms flush than other farewells.
                if (_control is { } c) { c.Send("Bye", new ByeBody { Reason = ByeReason.Unlink }); c.Flush(300); c.Close("sincronia desligada"); }
                _control = null;
                _listener?.Dispose(); _listener = null;
                _beacon?.Dispose(); _beacon = null;
                SetRole(SyncRole.Standalone, RoleChangeReason.Disconnected);
                _phase = SyncPhase.Idle;
            }
            else if (!wasEnabled && settings.Enabled) StartNetwork();
            MarkStatus(true);
        });
    }

    void SaveStoreSoon()
    {
        // The first request schedules the save 2 s out; later requests before it fires do not push
        // it back.
        if (_saveAt < 0) _saveAt = _clock.NowMs + 2000;
    }

    /// <summary>
    /// Copies the file index and projection memory into the store's data before writing, so every
    /// save is complete.
    /// </summary>
    void SaveStore()
    {
        // Clears any deferred save, since this one covers it.
        _saveAt = -1;
        _store.Data.Files = _files.Entries();
        if (_partner is { } p) p.Projections = _memory.Entries();
        _store.Save();
    }

    (long Size, DateTimeOffset Mtime)? LocalStat(string path)
    {
        // Without a test root every path is checked; with one, files outside it count as missing.
        var root = OwnFilesRootForTest;
        return root is null || path.StartsWith(root, StringComparison.Ordinal)
            ? MediaLocator.DefaultStat(path) : null;
    }

    // Simula partição: corta a ligação atual e recusa novas por alguns ms.
    internal void PartitionForTest(int ms)
        => Enqueue(() => { _partitionUntil = _clock.NowMs + ms; _control?.Close("partição de teste"); });

    // Queda abrupta, como um travamento: a fila para sem avisar o outro computador.
    // Com 'silent', a ligação TCP fica aberta, mas sem responder.
    internal void CrashForTest(bool silent)
    {
        // Runs on the caller's thread, not through the queue. It stops the engine abruptly: the
        // queue closes, the peer gets no Bye, and with silent the TCP link stays open but mute.
        var c = _control;
        _disposed = true;
        _queue.CompleteAdding();
        if (silent && c is not null) c.Muted = true; else c?.Close("crash");
        _listener?.Dispose();
        _beacon?.Dispose();
    }

    /// <summary>
    /// The farewell and save are queued so they run on the owning thread; the caller waits up to
    /// 1.5 s for them, then closes the listener, beacon and queue either way.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        var done = new ManualResetEventSlim();
        Enqueue(() =>
        {
            try
            {
                // AppClosing tells the peer this node may come back: a slave peer promotes at
                // once, a master peer waits.
                if (_control is { IsClosed: false } c)
                { c.Send("Bye", new ByeBody { Reason = ByeReason.AppClosing }); c.Flush(500); c.Close("app fechado"); }
                SaveStore();
            }
            finally { done.Set(); }
        });
        // The wait is bounded, so a busy or stuck sync thread cannot block shutdown.
        done.Wait(1500);
        // Set after the farewell was queued, since Enqueue ignores work once disposed.
        _disposed = true;
        _listener?.Dispose();
        _beacon?.Dispose();
        _queue.CompleteAdding();
    }
}
