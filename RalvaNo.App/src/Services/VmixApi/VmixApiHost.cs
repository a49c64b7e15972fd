/*
 * Exposes the main view model over the network in a vMix-style protocol. One listener answers
 * single HTTP requests with XML state, tally text or a function call, and another keeps line-based
 * TCP sessions open for commands and subscriptions. Start opens both listeners and launches two
 * accept loops and a push loop, which all stop on one cancellation token; Stop cancels that token,
 * stops the listeners and closes the sessions. Every read of view-model state and every function
 * call is marshalled onto the UI dispatcher through OnUi. TCP sessions sit in a shared list
 * guarded by a lock, and the push loop polls every 100 ms to send tally and activator changes to
 * subscribed sessions.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using RalvaNo.App.ViewModels;

namespace RalvaNo.App.Services.VmixApi;

/// <summary>
/// Serves vMix-compatible control: XML/control API over HTTP on HttpPort,
/// tally push and TCP control on TcpPort.
/// </summary>
public sealed class VmixApiHost : IDisposable
{
    /// <summary>
    /// Only read or acted on inside OnUi, so it is touched on the dispatcher thread.
    /// </summary>
    private readonly MainViewModel _vm;
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    /// <summary>
    /// Both are null while stopped; Start sets them and Stop clears them.
    /// </summary>
    private TcpListener? _http, _tcp;
    /// <summary>
    /// Non-null while running, which is what IsRunning reports; its token is shared by the accept
    /// loops, the push loop and every connection handler, so cancelling it ends them together.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Open TCP sessions; every access goes through _gate because handlers, Stop, Clients and the
    /// push loop run on different threads.
    /// </summary>
    private readonly List<TcpClientSession> _sessions = new();
    private readonly object _gate = new();
    /// <summary>
    /// Last tally pushed to subscribers; only the push loop reads and writes it, so each change is
    /// sent once.
    /// </summary>
    private string _lastTally = string.Empty;
    /// <summary>
    /// Activator values from the previous push tick, compared key by key to find what changed.
    /// </summary>
    private Dictionary<string, int> _lastActs = new();

    public VmixApiHost(MainViewModel vm, System.Windows.Threading.Dispatcher dispatcher)
    {
        _vm = vm;
        _dispatcher = dispatcher;
    }

    public int HttpPort { get; private set; }
    public int TcpPort { get; private set; }
    public bool IsRunning => _cts is not null;
    public string? Error { get; private set; }
    /// <summary>
    /// Counts TCP sessions only; HTTP connections are handled per request and never added to the
    /// list.
    /// </summary>
    public int Clients { get { lock (_gate) return _sessions.Count; } }

    public void Start(int httpPort, int tcpPort)
    {
        // Starting while already running first tears down the previous listeners and sessions.
        Stop();
        Error = null;
        HttpPort = httpPort; TcpPort = tcpPort;
        _cts = new CancellationTokenSource();
        // The loops capture this token, so they keep using it even after a later Start replaces
        // _cts.
        var ct = _cts.Token;
        try
        {
            // IPAddress.Any binds every interface, so the ports are reachable from other machines
            // as well as localhost.
            _http = new TcpListener(IPAddress.Any, httpPort);
            _http.Start();
            _tcp = new TcpListener(IPAddress.Any, tcpPort);
            _tcp.Start();
        }
        catch (Exception ex)
        {
            // If either port cannot be bound, for example because it is already in use, the
            // message is kept in Error and Stop undoes any listener already started, leaving
            // IsRunning false.
            Error = ex.Message;
            Stop();
            return;
        }

        // The null-forgiving operators hold because any failure above returned before this point.
        _ = Task.Run(() => AcceptLoop(_http!, ct, HandleHttpAsync), ct);
        _ = Task.Run(() => AcceptLoop(_tcp!, ct, HandleTcpAsync), ct);
        _ = Task.Run(() => PushLoop(ct), ct);
    }

    public void Stop()
    {
        // Cancelling first lets the loops see the request; stopping the listeners then makes a
        // pending accept throw, which ends AcceptLoop.
        _cts?.Cancel();
        _cts = null;
        try { _http?.Stop(); } catch { }
        try { _tcp?.Stop(); } catch { }
        _http = null; _tcp = null;
        lock (_gate)
        {
            // Closing each client ends its pending read, so its handler exits; the handler's own
            // removal later finds nothing, because the list is cleared here.
            foreach (var s in _sessions) s.Close();
            _sessions.Clear();
        }
    }

    public void Dispose() => Stop();

    private static async Task AcceptLoop(TcpListener listener, CancellationToken ct, Func<TcpClient, CancellationToken, Task> handler)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            // Any failure, including cancellation or a stopped listener, ends the loop with no
            // retry.
            try { client = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false); }
            catch { break; }
            // Each client runs on its own task so one slow client does not block accepting others;
            // handler exceptions are swallowed and the client is always closed afterwards.
            _ = Task.Run(async () =>
            {
                try { await handler(client, ct).ConfigureAwait(false); }
                catch { }
                finally { try { client.Close(); } catch { } }
            }, ct);
        }
    }

    /// <summary>
    /// Runs f synchronously on the dispatcher thread. From a pool thread it blocks until the UI
    /// thread runs it, so a busy UI delays every network reply.
    /// </summary>
    private T OnUi<T>(Func<T> f)
    {
        if (_dispatcher.CheckAccess()) return f();
        return _dispatcher.Invoke(f);
    }

    private string Xml() => OnUi(() => VmixState.BuildXml(_vm));
    private string Tally() => OnUi(() => VmixState.Tally(_vm));
    /// <summary>
    /// Returns null on success or a message otherwise; exceptions from Execute become that message,
    /// so callers handle both the same way.
    /// </summary>
    private string? RunFunction(string name, IReadOnlyDictionary<string, string> args)
        => OnUi(() => { try { return VmixFunctions.Execute(_vm, name, args); } catch (Exception ex) { return ex.Message; } });

    // ------------------------------------------------------------------
    // HTTP — /api and /api/?Function=...&Input=...
    // ------------------------------------------------------------------
    private async Task HandleHttpAsync(TcpClient client, CancellationToken ct)
    {
        client.ReceiveTimeout = 5000;
        using var stream = client.GetStream();
        var head = await ReadHeaderAsync(stream, ct).ConfigureAwait(false);
        if (head is null) return;

        // Only the request line is parsed. For example, 'GET /api/?Function=Cut&Input=2 HTTP/1.1'
        // gives method GET, path /api/ and rawQuery 'Function=Cut&Input=2'; other headers are
        // ignored.
        var first = head.Split("\r\n")[0].Split(' ');
        if (first.Length < 2) return;
        var method = first[0];
        var url = first[1];
        var path = url.Split('?')[0];
        var rawQuery = url.Contains('?') ? url[(url.IndexOf('?') + 1)..] : string.Empty;

        string body; string contentType; string status = "200 OK";

        // CORS preflight gets an empty 200 reply whose headers below carry the allowed origin and
        // methods.
        if (method == "OPTIONS")
        {
            body = string.Empty; contentType = "text/plain";
        }
        else if (path.Equals("/api", StringComparison.OrdinalIgnoreCase) || path.Equals("/api/", StringComparison.OrdinalIgnoreCase))
        {
            var pars = Parse(rawQuery);
            // Every query parameter, Function included, is passed to the function as an argument.
            if (pars.TryGetValue("Function", out var fn) || pars.TryGetValue("function", out fn))
            {
                var err = RunFunction(fn, pars);
                // A null result means success; any message becomes a 500 response carrying that
                // text.
                if (err is null) { body = "Function completed successfully."; contentType = "text/plain; charset=utf-8"; }
                else { body = err; contentType = "text/plain; charset=utf-8"; status = "500 Internal Server Error"; }
            }
            else
            {
                body = Xml(); contentType = "text/xml; charset=utf-8";
            }
        }
        else if (path.Equals("/tally", StringComparison.OrdinalIgnoreCase))
        {
            body = Tally(); contentType = "text/plain; charset=utf-8";
        }
        else if (path == "/" || path == "")
        {
            body = "<html><body style='font-family:Segoe UI;background:#10131c;color:#eee'>" +
                   "<h2>Contoso Mixer API (compatível com vMix)</h2>" +
                   "<p>Estado: <a style='color:#6cf' href='/api'>/api</a> (XML) · Tally: <a style='color:#6cf' href='/tally'>/tally</a></p>" +
                   "<p>Comando: <code>/api/?Function=Cut&amp;Input=2</code> · TCP " + TcpPort + ": TALLY, SUBSCRIBE TALLY, FUNCTION, XML, XMLTEXT, ACTS</p></body></html>";
            contentType = "text/html; charset=utf-8";
        }
        else { body = "Not found"; contentType = "text/plain"; status = "404 Not Found"; }

        // Content-Length counts the UTF-8 bytes of the body, not its characters; the header block
        // itself is sent as ASCII.
        var bytes = Encoding.UTF8.GetBytes(body);
        var header = $"HTTP/1.1 {status}\r\nContent-Type: {contentType}\r\nContent-Length: {bytes.Length}\r\nAccess-Control-Allow-Origin: *\r\nAccess-Control-Allow-Methods: GET, OPTIONS\r\nCache-Control: no-cache\r\nConnection: close\r\n\r\n";
        var headBytes = Encoding.ASCII.GetBytes(header);
        await stream.WriteAsync(headBytes, ct).ConfigureAwait(false);
        // HEAD still reports the body's length but sends no body.
        if (method != "HEAD") await stream.WriteAsync(bytes, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads until the blank line that ends the headers and returns the text before it. It stops at
    /// 8192 bytes or at end of stream, returning what was read even without the terminator, or null
    /// if nothing arrived; bytes after the terminator are dropped.
    /// </summary>
    private static async Task<string?> ReadHeaderAsync(NetworkStream stream, CancellationToken ct)
    {
        var buf = new byte[8192];
        var total = 0;
        while (total < buf.Length)
        {
            var read = await stream.ReadAsync(buf.AsMemory(total, buf.Length - total), ct).ConfigureAwait(false);
            if (read <= 0) break;
            total += read;
            // The whole buffer is decoded again after each read so a terminator split across two
            // reads is still found.
            var s = Encoding.ASCII.GetString(buf, 0, total);
            var end = s.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (end >= 0) return s[..end];
        }
        return total > 0 ? Encoding.ASCII.GetString(buf, 0, total) : null;
    }

    /// <summary>
    /// Names and values are URL-decoded and keys compare case-insensitively; a repeated key keeps
    /// its values joined by commas, and entries without a name are skipped.
    /// </summary>
    private static Dictionary<string, string> Parse(string query)
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var nv = System.Web.HttpUtility.ParseQueryString(query);
        foreach (string? k in nv.AllKeys)
        {
            if (k is null) continue;
            dict[k] = nv[k] ?? string.Empty;
        }
        return dict;
    }

    // ------------------------------------------------------------------
    // TCP — vMix persistent protocol
    // ------------------------------------------------------------------
    private async Task HandleTcpAsync(TcpClient client, CancellationToken ct)
    {
        // The stream is not disposed here; AcceptLoop closes the client once this handler returns.
        var stream = client.GetStream();
        var session = new TcpClientSession { Client = client, Stream = stream };
        // Registered before the greeting so the push loop can reach the session at once.
        lock (_gate) _sessions.Add(session);
        try
        {
            await session.SendAsync($"VERSION OK 27.0.0.1", ct).ConfigureAwait(false);
            // leaveOpen keeps the network stream open for SendAsync and for AcceptLoop's close
            // after the reader is disposed.
            using (var reader = new StreamReader(stream, Encoding.UTF8, false, 4096, leaveOpen: true))
            {
                while (!ct.IsCancellationRequested)
                {
                    var line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
                    if (line is null) break;
                    line = line.Trim();
                    if (line.Length == 0) continue;
                    // Splits at the first space and upper-cases the keyword: 'function Cut
                    // Input=2' gives cmd FUNCTION and rest 'Cut Input=2'.
                    var sp = line.IndexOf(' ');
                    var cmd = (sp < 0 ? line : line[..sp]).ToUpperInvariant();
                    var rest = sp < 0 ? string.Empty : line[(sp + 1)..].Trim();

                    switch (cmd)
                    {
                        case "TALLY":
                            await session.SendAsync("TALLY OK " + Tally(), ct).ConfigureAwait(false);
                            break;
                        case "SUBSCRIBE":
                            // A new tally subscriber gets the current tally straight away instead
                            // of waiting for the next change.
                            if (rest.StartsWith("TALLY", StringComparison.OrdinalIgnoreCase))
                            {
                                session.Tally = true;
                                await session.SendAsync("SUBSCRIBE OK TALLY", ct).ConfigureAwait(false);
                                await session.SendAsync("TALLY OK " + Tally(), ct).ConfigureAwait(false);
                            }
                            else if (rest.StartsWith("ACTS", StringComparison.OrdinalIgnoreCase))
                            {
                                session.Acts = true;
                                await session.SendAsync("SUBSCRIBE OK ACTS", ct).ConfigureAwait(false);
                            }
                            else await session.SendAsync("SUBSCRIBE ER Unknown subscription", ct).ConfigureAwait(false);
                            break;
                        // An unrecognised UNSUBSCRIBE target gets no reply, unlike SUBSCRIBE.
                        case "UNSUBSCRIBE":
                            if (rest.StartsWith("TALLY", StringComparison.OrdinalIgnoreCase))
                            {
                                session.Tally = false;
                                await session.SendAsync("UNSUBSCRIBE OK TALLY", ct).ConfigureAwait(false);
                            }
                            else if (rest.StartsWith("ACTS", StringComparison.OrdinalIgnoreCase))
                            {
                                session.Acts = false;
                                await session.SendAsync("UNSUBSCRIBE OK ACTS", ct).ConfigureAwait(false);
                            }
                            break;
                        case "FUNCTION":
                        {
                            // "FUNCTION Name k=v&k=v"
                            var sp2 = rest.IndexOf(' ');
                            var fname = sp2 < 0 ? rest : rest[..sp2];
                            // Text after the function name uses query-string syntax, for example
                            // 'Input=2&Mix=1'; with none, the function gets an empty dictionary.
                            var pars = Parse(sp2 < 0 ? string.Empty : rest[(sp2 + 1)..]);
                            var err = RunFunction(fname, pars);
                            await session.SendAsync(err is null ? "FUNCTION OK " + fname : "FUNCTION ER " + err, ct).ConfigureAwait(false);
                            break;
                        }
                        case "XML":
                        {
                            var xml = Xml().TrimEnd();
                            // The length line gives the UTF-8 byte count of the trimmed XML; the
                            // CRLF that SendAsync appends is not included in it.
                            var len = Encoding.UTF8.GetByteCount(xml);
                            await session.SendAsync($"XML {len}", ct).ConfigureAwait(false);
                            await session.SendAsync(xml, ct).ConfigureAwait(false);
                            break;
                        }
                        case "XMLTEXT":
                        {
                            try
                            {
                                // rest is an XPath expression evaluated against a fresh parse of
                                // the XML. A node-set yields the first node's value, and a number,
                                // string or boolean is converted with invariant culture; a bad
                                // expression ends in an ER line carrying the exception message.
                                var xd = new System.Xml.XPath.XPathDocument(new StringReader(Xml()));
                                var nav = xd.CreateNavigator();
                                object? res = nav.Evaluate(rest);
                                string text = res switch
                                {
                                    System.Xml.XPath.XPathNodeIterator it when it.MoveNext() => it.Current?.Value ?? string.Empty,
                                    System.Xml.XPath.XPathNodeIterator => string.Empty,
                                    null => string.Empty,
                                    var other => Convert.ToString(other, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
                                };
                                await session.SendAsync("XMLTEXT OK " + text, ct).ConfigureAwait(false);
                            }
                            catch (Exception ex)
                            {
                                await session.SendAsync("XMLTEXT ER " + ex.Message, ct).ConfigureAwait(false);
                            }
                            break;
                        }
                        case "ACTS":
                        {
                            var acts = OnUi(() => VmixState.Activators(_vm));
                            // With a key, the reply holds that activator's current value; an empty
                            // or unknown key gets a bare 'ACTS OK'.
                            var key = rest.Length == 0 ? null : rest;
                            if (key != null && acts.TryGetValue(key, out var val))
                                await session.SendAsync($"ACTS OK {key} {val}", ct).ConfigureAwait(false);
                            else await session.SendAsync("ACTS OK", ct).ConfigureAwait(false);
                            break;
                        }
                        case "QUIT":
                            // Returning skips closing here; AcceptLoop closes the client and the
                            // finally below drops the session.
                            await session.SendAsync("QUIT OK Bye", ct).ConfigureAwait(false);
                            return;
                        default:
                            // Unknown commands are echoed back in upper case.
                            await session.SendAsync(cmd + " ER Unknown command", ct).ConfigureAwait(false);
                            break;
                    }
                }
            }
        }
        finally
        {
            // Once removed, the push loop no longer sends to this session.
            lock (_gate) _sessions.Remove(session);
        }
    }

    /// <summary>
    /// Every 100 ms, when any session is open, reads tally and activators from one composition
    /// snapshot on the UI thread and pushes only the values that changed since the last tick.
    /// </summary>
    private async Task PushLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The delay observes ct, so cancellation throws here and the catch below ends the
                // loop.
                await Task.Delay(100, ct).ConfigureAwait(false);
                TcpClientSession[] snapshot;
                lock (_gate) snapshot = _sessions.ToArray();
                // With no sessions the UI is not queried, and the stored tally and activators keep
                // their older values.
                if (snapshot.Length == 0) continue;

                // Um snapshot por tick: tally e atividades saem do mesmo estado UI.
                var (tally, acts) = OnUi(() =>
                {
                    var s = VmixState.CompositionSnapshot(_vm);
                    return (VmixState.Tally(_vm, s), VmixState.Activators(_vm, s));
                });

                // Pushes are fire-and-forget; each session's WriteLock keeps them from
                // interleaving with that session's command replies.
                if (tally != _lastTally)
                {
                    _lastTally = tally;
                    foreach (var s in snapshot)
                        if (s.Tally) _ = s.SendAsync("TALLY OK " + tally, ct);
                }

                // A key counts as changed if it is new or its value differs; keys that disappear
                // are not reported. For example, last {A:1,B:0} and now {A:1,B:1,C:0} pushes B 1
                // and C 0.
                var changedActs = acts.Where(kv => !_lastActs.TryGetValue(kv.Key, out var v) || v != kv.Value).ToList();
                // Stored on every tick, even when nothing changed or no session subscribes to
                // activators.
                _lastActs = acts;
                if (changedActs.Count > 0)
                    foreach (var s in snapshot)
                        if (s.Acts)
                            foreach (var kv in changedActs)
                                _ = s.SendAsync($"ACTS OK {kv.Key} {kv.Value}", ct);
            }
            catch (OperationCanceledException) { break; }
            catch { }
        }
    }

    /// <summary>
    /// Per-connection state: the socket, the two subscription flags and a write lock.
    /// </summary>
    private sealed class TcpClientSession
    {
        public required TcpClient Client { get; init; }
        public required NetworkStream Stream { get; init; }
        /// <summary>
        /// Set by SUBSCRIBE and UNSUBSCRIBE on the session's handler task and read by the push
        /// loop.
        /// </summary>
        public bool Tally;
        public bool Acts;
        /// <summary>Serializes pushes vs command responses on the same socket.</summary>
        public readonly SemaphoreSlim WriteLock = new(1, 1);
        /// <summary>
        /// Closing the client ends any pending read in the session's handler.
        /// </summary>
        public void Close() { try { Client.Close(); } catch { } }
        public async Task SendAsync(string line, CancellationToken ct)
        {
            // Holding the lock for the whole write keeps lines from the handler and the push loop
            // whole. Each line is sent as UTF-8 ending in CRLF.
            await WriteLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var data = Encoding.UTF8.GetBytes(line + "\r\n");
                await Stream.WriteAsync(data, ct).ConfigureAwait(false);
                await Stream.FlushAsync(ct).ConfigureAwait(false);
            }
            finally { WriteLock.Release(); }
        }
    }

    /// <summary>IP addresses this machine listens on (for display).</summary>
    public static IEnumerable<string> LocalAddresses()
    {
        // Collects the IPv4 addresses of interfaces that are up and not loopback; if enumeration
        // fails, whatever was gathered so far is returned, possibly nothing.
        var list = new List<string>();
        try
        {
            foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                if (ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
                foreach (var ua in ni.GetIPProperties().UnicastAddresses)
                    if (ua.Address.AddressFamily == AddressFamily.InterNetwork)
                        list.Add(ua.Address.ToString());
            }
        }
        catch { }
        return list;
    }
}
