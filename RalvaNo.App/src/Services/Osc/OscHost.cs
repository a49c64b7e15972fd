using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Threading;
using RalvaNo.Core.Api;
using RalvaNo.Core.Osc;
using RalvaNo.Core.Sync;

namespace RalvaNo.App.Services.Osc;

/// <summary>Escuta OSC (UDP) do Resolume, executa os comandos no app e responde ao que for subscrito.</summary>
/// <remarks>
/// MODELO DE THREADS: receive, tick e a resolução do retorno rodam em ThreadPool (System.Threading.Tasks.Task.Run).
/// Eles NUNCA tocam o app direto; todo acesso passa pelo dispatcher da UI. Os dados da sessão são protegidos por Session.Gate.
/// </remarks>
public sealed class OscHost : IDisposable
{
    public const int MaxSubscribers = 8;
    public const int TickMs = 100;       // intervalo do tick de saída
    public const int FaderIdleMs = 300;  // faders do Resolume mandam rajada; aplica só quando param
    public const string SlaveIgnored = "OSC ignorado: este computador é o SLAVE";
    public static readonly TimeSpan SubscriptionTime = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan FeedbackRefresh = TimeSpan.FromSeconds(10);
    const int MaxPendingQueries = 256;
    const int Burst = 64;        // pausa a cada 64 datagramas
    const int SioUdpConnReset = -1744830452; // SIO_UDP_CONNRESET
    readonly IOscApp _app;
    readonly Dispatcher _dispatcher;
    readonly Action<string> _log;
    readonly OscFileLog? _fileLog;      // null quando o log é passado no construtor
    volatile Session? _session;
    DateTime _slaveLoggedUtc;
    readonly object _logGate = new();
    readonly Dictionary<string, DateTime> _logged = new(StringComparer.Ordinal);

    sealed class Session
    {
        public UdpClient Udp { get; }
        public int Port { get; }
        public CancellationTokenSource Cts { get; } = new();
        public object Gate { get; } = new();
        public Dictionary<IPEndPoint, Destination> Destinations { get; } = new();
        public string? FeedbackError { get; set; }
        public List<(IPEndPoint Source, string Pattern)> Queries { get; } = new();
        public bool FaderPending { get; set; }   // há comandos de fader esperando o commit
        public long LastFaderMs { get; set; }
        public string? LastAddress { get; set; }
        public DateTime LastAtUtc { get; set; }
        public string? LastResult { get; set; }

        public Session(UdpClient udp, int port)
        {
            Udp = udp;
            Port = port;
        }
    }

    /// <summary>Inscrição do Resolume. Vence = agora + 15 s; o retorno estático é redespejado a cada 10 s.</summary>
    sealed class Destination
    {
        public DateTime? ExpiresUtc { get; set; }   // null = estático (--feedback): não expira
        public bool Dumped { get; set; }
        public DateTime DumpedUtc { get; set; }
    }

    /// <param name="log">destino explícito (testes); null = arquivo diário de texto.</param>
    public OscHost(IOscApp app, Dispatcher dispatcher, Action<string>? log = null)
    {
        _app = app;
        _dispatcher = dispatcher;
        if (log is null)
        {
            _fileLog = new OscFileLog();
            _log = _fileLog.Write;
        }
        else
        {
            _log = log;
        }
    }

    public int Port { get; private set; }

    public bool IsRunning => _session is not null;

    /// <summary>Motivo da última falha (null se rodando).</summary>
    public string? Error { get; private set; }

    /// <summary>Sobe o listener e, se <paramref name="feedbackHost"/> não for vazio, envia o retorno para ele.</summary>
    public void Start(int port, string feedbackHost, int feedbackPort)
    {
        // Start always tears down any previous session first, so calling it twice never leaves two
        // sockets or loop sets alive.
        Stop();
        Error = null;
        Port = port;

        UdpClient? udp = null;
        try
        {
            udp = new UdpClient(AddressFamily.InterNetwork);
            udp.ExclusiveAddressUse = true;
            udp.EnableBroadcast = true;
            try
            {   // no Windows, ICMP "port unreachable" de um envio anterior aparece como SocketException no receive
                // Disabling connection-reset reporting keeps one unreachable feedback target from
                // turning every following receive into an error.
                udp.Client.IOControl(SioUdpConnReset, new byte[4], null);
            }
            catch
            {
                // ignorado de propósito: plataforma sem esse controle
            }
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, port));
        }
        catch (Exception ex)
        {
            try {
                udp?.Dispose();
            } catch {
                // sem envio pendente
            }
            Error = ex.Message;
            _log($"Falha ao abrir a porta UDP {port}: {ex.Message}");
            return;
        }

        var session = new Session(udp, port);
        // The session is published before the loops start so Status and Stop see it; each loop
        // gets this session instance, so a later Start never mixes state with an old one.
        _session = session;
        _log($"OSC ouvindo em UDP {port}");
        _ = Task.Run(() => ReceiveLoop(session));
        _ = Task.Run(() => TickLoop(session));
        if (!string.IsNullOrWhiteSpace(feedbackHost))
        {
            _ = Task.Run(() => ResolveFeedback(session, feedbackHost.Trim(), feedbackPort));
        }
    }

    public void Stop()
    {
        var session = _session;
        _session = null;
        if (session is null)
        {
            return;
        }
        session.Cts.Cancel();
        try {
            session.Udp.Dispose();
        } catch {
            // socket já fechado
        }
        _log($"OSC parado (UDP {session.Port})");
    }

    public void Dispose()
    {
        Stop();
        _fileLog?.Dispose();
    }

    public OscStatus Status()
    {
        var s = _session;
        if (s is null)
        {
            return new OscStatus(false, Port, Error, null, 0, null, default, null);
        }
        lock (s.Gate)
        {
            var now = DateTime.UtcNow;
            var subscribers = s.Destinations.Values.Count(d => d.ExpiresUtc is null || d.ExpiresUtc > now);
            return new OscStatus(true, s.Port, null, s.FeedbackError, subscribers, s.LastAddress, s.LastAtUtc, s.LastResult);
        }
    }

    async Task ReceiveLoop(Session s)
    {
        UdpReceiveResult r = default;
        SocketException? failed = null;
        var ct = s.Cts.Token;
        var local = LocalAddresses();
        long localAt = Environment.TickCount64;
        int failures = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                r = await s.Udp.ReceiveAsync(ct).ConfigureAwait(false);
                failures = 0;
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (SocketException ex)
            {
                failed = ex;
            }

            if (failed is not null)
            {
                if (ct.IsCancellationRequested)
                {
                    break;
                }
                LogLimited("receive", "OSC: " + failed.Message);
                // After more than 10 consecutive socket errors each retry waits one tick, so a
                // persistent fault cannot spin the thread; a good receive resets the count.
                if (++failures > 10)
                {
                    await Task.Delay(TickMs).ConfigureAwait(false);
                }
                failed = null;
                continue;
            }
            try
            {
                // Local addresses are refreshed at most every 30 s, keyed on TickCount64 so clock
                // changes do not matter.
                if (Environment.TickCount64 - localAt > 30000)
                {   // interfaces mudam (VPN/Wi-Fi); renova sem criar lookup por datagrama
                    local = LocalAddresses();
                    localAt = Environment.TickCount64;
                }
                if (IsOwnEcho(r.RemoteEndPoint, s.Port, local))
                {
                    continue;   // nosso próprio retorno (--feedback aponta para localhost:porta)
                }
                Handle(s, r.Buffer, r.RemoteEndPoint);
            }
            catch (Exception ex)
            {
                LogLimited("handle", "OSC: " + ex.GetType().Name + ": " + ex.Message);
            }
        }
    }

    /// <summary>Datagrama do próprio loopback vindo da nossa porta = retorno mal configurado.</summary>
    internal static bool IsOwnEcho(IPEndPoint source, int port, IReadOnlySet<IPAddress> local)
    {
        // Only datagrams from our own listening port count as echoes; a local sender on any other
        // port is still handled.
        if (source.Port != port)
        {
            return false;
        }
        // IPv4-mapped addresses are unwrapped because the local set holds only plain IPv4 entries.
        var address = source.Address.IsIPv4MappedToIPv6 ? source.Address.MapToIPv4() : source.Address;
        return IPAddress.IsLoopback(address) || local.Contains(address);
    }

    static HashSet<IPAddress> LocalAddresses()
    {
        var set = new HashSet<IPAddress> { IPAddress.Loopback };
        try
        {
            foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up)
                {
                    continue;
                }
                foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        set.Add(unicast.Address);
                    }
                }
            }
        }
        catch
        {
            // enumeração indisponível: fica só o loopback
        }
        return set;
    }

    void Handle(Session s, byte[] datagram, IPEndPoint source)
    {
        var messages = OscCodec.Parse(datagram);
        if (messages.Count == 0)
        {
            LogLimited("invalid " + source.Address, $"OSC: pacote inválido de {source.Address}");
            return;
        }
        List<(CompositionCommand Cmd, string Address)>? commands = null;
        foreach (var msg in messages)
        {
            switch (ResolumeOscMap.Map(msg))
            {
                case OscInput.Command { Value: var c }:
                    (commands ??= []).Add((c, msg.Address));
                    break;
                case OscInput.Query { Pattern: var pattern }:
                    Subscribe(s, source, pattern);
                    break;
                case OscInput.Ignored { Reason: var reason }:
                    // Reason "valor 0" is dropped silently; other ignored messages are recorded
                    // and logged at most once a minute per address.
                    if (reason != "valor 0")   // ruído de botão "não aplicável"
                    {
                        Note(s, msg.Address, reason);
                        LogLimited("ignored " + msg.Address, $"OSC ignorado: {msg.Address} ({reason})");
                    }
                    break;
            }
        }
        if (commands is not null)
        {
            // os comandos rodam na thread da UI, sem bloquear a recepção
            _dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => Run(s, commands)));
        }
    }

    /// <remarks>Guarda a consulta para o próximo tick e renova (ou cria) a inscrição da origem.</remarks>
    static void Subscribe(Session s, IPEndPoint source, string pattern)
    {
        lock (s.Gate)
        {
            // Pending queries are capped at MaxPendingQueries and deduplicated per source and
            // pattern, so a flood cannot grow the list between ticks.
            if (s.Queries.Count < MaxPendingQueries && !s.Queries.Contains((source, pattern)))
            {
                s.Queries.Add((source, pattern));
            }
            var vence = DateTime.UtcNow + SubscriptionTime;
            if (s.Destinations.TryGetValue(source, out var d))
            {
                // Static feedback destinations keep a null expiry; renewing them would make them
                // expire.
                if (d.ExpiresUtc is not null)   // estático (--feedback) nunca expira
                {
                    d.ExpiresUtc = vence;
                }
            }
            else if (s.Destinations.Values.Count(x => x.ExpiresUtc is not null) < MaxSubscribers)
            {
                s.Destinations[source] = new Destination { ExpiresUtc = vence };
            }
        }
    }

    void Run(Session s, List<(CompositionCommand Cmd, string Address)> commands)
    {
        // The command batch was queued on the dispatcher and may run after Stop; a cancelled
        // session must not drive the app.
        if (s.Cts.IsCancellationRequested)
        {
            return;
        }
        if (_app.IsSlave)
        {
            var nowUtc = DateTime.UtcNow;
            if (nowUtc - _slaveLoggedUtc >= TimeSpan.FromSeconds(10))
            {
                _slaveLoggedUtc = nowUtc;
                _log(SlaveIgnored);
            }
            // Only the last address of the batch is recorded, since the whole batch is dropped on
            // a slave.
            Note(s, commands[^1].Address, "ignorado: este computador é o SLAVE");
            return;
        }
        foreach (var (command, address) in commands)
        {
            bool fader = command.Kind is CompositionCommandKind.SetOpacity
                or CompositionCommandKind.SetVolume or CompositionCommandKind.SetMaster
                or CompositionCommandKind.SetAudioMaster;
            string result;
            try
            {
                // Fader commands run with commit off and are saved later by the tick, so a burst
                // of fader messages produces one commit instead of one per message.
                result = CompositionCommandRunner.Run(_app.Control, command, SyncEventCause.Api, commit: !fader);
            }
            catch (Exception ex)
            {
                result = ex.Message;
            }
            if (fader)
            {
                lock (s.Gate)
                {
                    s.FaderPending = true;
                    s.LastFaderMs = Environment.TickCount64;
                }
            }
            Note(s, address, result);
            if (result is not null)
            {
                LogLimited("error " + address, "OSC " + address + ": " + result);
            }
        }
    }

    static void Note(Session s, string address, string result)
    {
        lock (s.Gate)
        {
            s.LastAddress = address;
            s.LastAtUtc = DateTime.UtcNow;
            s.LastResult = result;
        }
    }

    /// <summary>Resolve o IP fora da recepção de OSC: um DNS lento não atrasa os comandos.</summary>
    async Task ResolveFeedback(Session s, string host, int port)
    {
        IPAddress? address = null;
        string? error = null;
        if (IPAddress.TryParse(host, out var literal))
        {
            if (literal.IsIPv4MappedToIPv6)
            {
                literal = literal.MapToIPv4();
            }
            if (literal.AddressFamily == AddressFamily.InterNetwork)
            {
                address = literal;
            }
            else
            {
                error = "retorno para " + host + ": use um endereço IPv4";
            }
        }
        else
        {
            try
            {   // só IPv4: o socket é IPv4
                var addresses = await Dns.GetHostAddressesAsync(host, s.Cts.Token).ConfigureAwait(false);
                address = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            }
            catch (Exception) when (!s.Cts.IsCancellationRequested)
            {
                // falha de DNS é tratada pelo caso "endereço não encontrado"
            }
            if (address is null)
            {
                error = "retorno para " + host + ": endereço não encontrado";
            }
        }
        // After Stop the result is discarded so a slow DNS reply cannot add a destination to a
        // dead session.
        if (s.Cts.IsCancellationRequested)
        {
            return;
        }
        lock (s.Gate)
        {
            s.FeedbackError = error;   // só o do --feedback
            if (address is not null)
            {
                // The port is clamped to 1..65535, so 0 becomes 1 and 70000 becomes 65535, keeping
                // the endpoint constructor from throwing.
                s.Destinations[new IPEndPoint(address, Math.Clamp(port, 1, 65535))] = new Destination();
            }
        }
        if (error is not null)
        {
            _log("OSC: " + error);
        }
    }

    /// <summary>Tick a 100 ms; o estado é lido na thread da UI.</summary>
    async Task TickLoop(Session s)
    {
        var ct = s.Cts.Token;
        var sent = new Dictionary<string, OscMessage>(StringComparer.Ordinal);  // só o tick toca aqui
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(TickMs));
        try
        {
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                try
                {
                    Tick(s, sent, ct);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    LogLimited("tick", "OSC: " + ex.GetType().Name + ": " + ex.Message);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // shutdown: encerra
        }
    }

    void Tick(Session s, Dictionary<string, OscMessage> sent, CancellationToken ct)
    {
        var now = DateTime.UtcNow;
        var dump = new List<IPEndPoint>();
        var listen = new List<IPEndPoint>();
        List<(IPEndPoint From, string Pattern)> queries;
        bool commit;
        lock (s.Gate)
        {
            // The destinations are copied with ToList so expired entries can be removed while
            // iterating.
            foreach (var (ep, d) in s.Destinations.ToList())
            {
                if (d.ExpiresUtc is { } exp && exp <= now)
                {
                    s.Destinations.Remove(ep);
                    continue;
                }
                if (d.Dumped && (d.ExpiresUtc is not null || now - d.DumpedUtc < FeedbackRefresh))
                {
                    listen.Add(ep);
                    // A static destination (ExpiresUtc null) that was dumped less than
                    // FeedbackRefresh ago only gets changes; a subscriber gets the full dump once
                    // and then only changes until it expires.
                    continue;
                }
                d.Dumped = true;   // primeira vez (ou estático a cada FeedbackRefresh): toda a saída
                d.DumpedUtc = now;
                dump.Add(ep);
            }
            queries = s.Queries.ToList();
            s.Queries.Clear();
            // faders do Resolume chegam em rajada: grava só 300 ms depois do último comando da rajada
            commit = s.FaderPending && Environment.TickCount64 - s.LastFaderMs >= FaderIdleMs;
            if (commit)
            {
                s.FaderPending = false;
            }
        }
        var needState = dump.Count > 0 || listen.Count > 0 || queries.Count > 0;
        // With no listener, clearing the sent cache forces the next subscriber's diff to start
        // from empty, so it never misses values that changed while nobody was listening.
        if (!needState && !commit)
        {
            // ninguém ouvindo: estado descartado não pode ser o "último enviado" de quem se inscrever no meio do caminho
            sent.Clear();
            return;
        }
        CompositionApiSnapshot? snapshot = null;
        // Commit runs before Snapshot in the same UI call, so the state sent in this tick already
        // reflects the committed faders.
        _dispatcher.Invoke(() =>
        {
            if (commit)
            {
                _app.CommitPending();
            }
            if (needState)
            {
                snapshot = _app.Snapshot();
            }
        }, DispatcherPriority.Normal, ct);
        if (!needState)
        {
            return;
        }
        var all = snapshot is null ? new List<OscMessage>() : ResolumeOscMap.State(snapshot);
        var changes = ResolumeOscMap.Changes(all, sent);
        if (dump.Count > 0 && all.Count > 0)
        {
            var datagrams = Encode(all);
            foreach (var ep in dump)
            {
                Send(s, datagrams, ep);
            }
        }
        if (listen.Count > 0 && changes.Count > 0)
        {
            var datagrams = Encode(changes);
            foreach (var ep in listen)
            {
                Send(s, datagrams, ep);
            }
        }
        foreach (var (from, pattern) in queries)
        {
            // A source dumped this tick already received the full state, so its query answer would
            // only repeat it.
            if (dump.Contains(from))
            {
                continue;   // recém-inscrito: já recebeu tudo acima
            }
            var answer = ResolumeOscMap.Answer(pattern, all);
            if (answer.Count > 0)
            {
                Send(s, Encode(answer), from);
            }
        }
    }

    static List<byte[]> Encode(IReadOnlyList<OscMessage> messages)
    {
        var datagrams = new List<byte[]>(messages.Count);
        foreach (var m in messages)
        {
            datagrams.Add(OscCodec.Encode(m));
        }
        return datagrams;
    }

    void Send(Session s, List<byte[]> datagrams, IPEndPoint to)
    {
        for (int i = 0; i < datagrams.Count; i++)
        {
            if (s.Cts.IsCancellationRequested)
            {
                return;
            }
            // Sending pauses 1 ms after every 64 datagrams; for 200 messages that is pauses at 64,
            // 128 and 192.
            if (i > 0 && i % Burst == 0)
            {
                // pausa curta entre blocos da rajada
                Thread.Sleep(1);
            }
            try
            {
                s.Udp.Client.SendTo(datagrams[i], to);
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (SocketException ex)
            {
                LogLimited("send " + to, $"OSC: falha ao enviar para {to}: {ex.Message}");
                return;  // destino inatingível (ICMP port unreachable ou rede caiu): o resto também falhará
            }
        }
    }

    /// <summary>Erro repetitivo (rajada por tick, varredura de porta) vira 1 linha por minuto, não uma por pacote.</summary>
    void LogLimited(string key, string text)
    {
        var nowUtc = DateTime.UtcNow;
        lock (_logGate)
        {
            if (_logged.TryGetValue(key, out var last) && nowUtc - last < TimeSpan.FromMinutes(1))
            {
                return;
            }
            // Past 1000 keys the whole table is reset, so a few repeated lines may slip through
            // once rather than memory growing without bound.
            if (_logged.Count > 1000)
            {
                _logged.Clear();    // chave aleatória não vaza memória no app de 24 h
            }
            _logged[key] = nowUtc;
        }
        _log(text);
    }
}

/// <summary>Log OSC em arquivo, desacoplado da thread de recepção (gravar nela travava a recepção de picos).</summary>
/// <remarks>
/// A lista é limitada por design: o nó OSC fica ligado por meses e computador de vídeo não pode acumular RAM sem fim.
/// Se o drain encalhar com o log enchendo, Write descarta a linha (TryAdd = false) — perder log é aceitável.
/// </remarks>
sealed class OscFileLog : IDisposable
{
    readonly BlockingCollection<string> _lines = new(boundedCapacity: 1000);
    int _started;

    public void Write(string line)
    {
        if (_lines.IsAddingCompleted)
        {
            return;
        }
        // The drain thread starts lazily on the first Write; Exchange ensures exactly one thread
        // even with concurrent writers.
        if (Interlocked.Exchange(ref _started, 1) == 0)
        {
            new Thread(Drain) { IsBackground = true, Name = "RalvaNo OSC log" }.Start();
        }
        try {
            // The timestamp is taken at Write time, so lines keep their real time even if the
            // drain falls behind.
            _lines.TryAdd($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}");
        } catch (InvalidOperationException) {
            // Dispose em corrida com Write
        }
    }

    void Drain()
    {
        foreach (var line in _lines.GetConsumingEnumerable())
        {
            try
            {
                AppPaths.EnsureCreated();
                // The file name uses local date per line, so a run past midnight rolls to a new
                // daily file.
                File.AppendAllText(Path.Combine(AppPaths.LogsDir, $"osc-{DateTime.Now:yyyyMMdd}.log"), line + Environment.NewLine);
            }
            catch
            {
                // ignorado de propósito: falha de disco só perde a linha
            }
        }
    }

    /// <summary>
    /// CompleteAdding ends the drain loop after the queued lines are written; later Writes return
    /// early.
    /// </summary>
    public void Dispose() => _lines.CompleteAdding();
}
