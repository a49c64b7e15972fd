/*
 * Finds peers on the local network over UDP and accepts incoming TCP connections. BeaconService
 * binds one UDP port with broadcast enabled. A background thread reads JSON beacons from that
 * port, drops any without the expected magic string, and passes each remaining body and the
 * sender's IPv4 text to OnBeacon. Send serializes a beacon and sends it to the same port at the
 * limited broadcast address, loopback, each interface's subnet broadcast and any extra targets.
 * SyncListener runs an accept loop and hands each new socket to OnAccept on its own thread. Start
 * must run before Send does anything, and Dispose stops both loops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json.Serialization;
using System.Threading;

namespace RalvaNo.Core.Sync;

/// <summary>
/// JSON body of one UDP datagram; Magic's default is the value ReceiveLoop requires, and Protocol
/// defaults to SyncProtocol.Version.
/// </summary>
public sealed class BeaconBody
{
    public string Magic { get; set; } = "PJTSYNC";
    public int Protocol { get; set; } = SyncProtocol.Version;
    public Guid NodeId { get; set; }
    public int Port { get; set; }
    public string MachineName { get; set; } = string.Empty;
    public string Platform { get; set; } = string.Empty;
    public string App { get; set; } = string.Empty;
    public List<string> Addresses { get; set; } = [];
    public string Project { get; set; } = string.Empty;
    public SyncRole Role { get; set; }
    public long Term { get; set; }
    public Guid? PartnerId { get; set; }
    public bool PinRequired { get; set; }

    /// <summary>Os mesmos do aperto de mão.</summary>
    public List<string>? Features { get; set; }
}

public sealed class DiscoveredPeer
{
    public string MachineName { get; set; } = string.Empty;
    public int Port { get; set; }
    public string Platform { get; set; } = string.Empty;
    public string App { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public Guid NodeId { get; set; }
    public string Project { get; set; } = string.Empty;
    public SyncRole Role { get; set; }
    public Guid? PartnerId { get; set; }
    public bool PinRequired { get; set; }
    /// <summary>
    /// Starts true; nothing in this class changes it.
    /// </summary>
    public bool Compatible { get; set; } = true;
    public double LastSeen { get; set; }

    /// <summary>O que o outro computador anuncia.</summary>
    public IReadOnlyList<string>? Features { get; set; }
}

public sealed class BeaconService : IDisposable
{
    private readonly int _port;
    private readonly IMonotonicClock _clock;
    private readonly ISyncLog _log;
    private UdpClient? _udp;
    private Thread? _thread;
    /// <summary>
    /// Written by Start and Dispose and read by the receive thread, hence volatile.
    /// </summary>
    private volatile bool _running;

    public BeaconService(int port, IMonotonicClock clock, ISyncLog log)
    {
        _port = port;
        _clock = clock;
        _log = log;
    }

    /// <summary>
    /// Invoked on the receive thread, not the caller's; the string is the sender's address already
    /// mapped to IPv4.
    /// </summary>
    public Action<BeaconBody, string>? OnBeacon { get; set; }
    /// <summary>
    /// Set only when Start fails; _udp then stays null, so no thread runs and Send returns at once.
    /// </summary>
    public string? Error { get; private set; }

    public void Start()
    {
        try
        {
            var udp = new UdpClient(AddressFamily.InterNetwork);
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.EnableBroadcast = true;
            // Receive throws a TimedOut SocketException every 500 ms, so the loop rechecks
            // _running; this keeps Dispose's one-second Join enough.
            udp.Client.ReceiveTimeout = 500;
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, _port));
            _udp = udp;
            _running = true;
            _thread = new Thread(ReceiveLoop) { IsBackground = true, Name = "RalvaNo sync beacon" };
            _thread.Start();
        }
        catch (Exception ex)
        {
            Error = $"Descoberta na rede indisponível (porta UDP {_port}): {ex.Message}";
            _log.Write(Error);
        }
    }

    private void ReceiveLoop()
    {
        while (_running)
        {
            // Local copy, because Dispose nulls _udp from another thread.
            var udp = _udp;
            if (udp is null)
            {
                return;
            }

            try
            {
                var remote = new IPEndPoint(IPAddress.Any, 0);
                var data = udp.Receive(ref remote);
                var body = SyncJson.Deserialize<BeaconBody>(data);
                // Null bodies and bodies whose Magic differs are ignored silently.
                if (body is null || body.Magic != "PJTSYNC")
                {
                    continue;
                }

                OnBeacon?.Invoke(body, remote.Address.MapToIPv4().ToString());
            }
            catch (SocketException ex) when (_running)
            {
                // Timeouts loop straight away; other socket errors pause 100 ms so a failing
                // socket doesn't spin the thread.
                if (ex.SocketErrorCode != SocketError.TimedOut)
                {
                    Thread.Sleep(100);
                }
            }
            catch (Exception) when (_running)
            {
            }
            catch
            {
                // Reached only after _running is false, for example when Dispose closes the socket
                // under a blocked Receive; the thread then ends.
                return;
            }
        }
    }

    /// <summary>
    /// Does nothing before Start, after Dispose, or when Start failed.
    /// </summary>
    public void Send(BeaconBody beacon, IEnumerable<string> extraTargets)
    {
        var udp = _udp;
        if (udp is null)
        {
            return;
        }

        var bytes = SyncJson.Serialize(beacon);
        // Ordinal set, so an address that also arrives from LocalBroadcasts or extraTargets is
        // sent only once.
        var targets = new HashSet<string>(StringComparer.Ordinal) { "255.255.255.255", "127.0.0.1" };

        foreach (var broadcast in LocalBroadcasts())
        {
            targets.Add(broadcast);
        }

        foreach (var extra in extraTargets)
        {
            // Empty entries are skipped; an entry that isn't an IP makes IPAddress.Parse throw,
            // and the per-target catch lets the remaining targets still be sent.
            if (!string.IsNullOrEmpty(extra))
            {
                targets.Add(extra);
            }
        }

        foreach (var target in targets)
        {
            try
            {
                udp.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Parse(target), _port));
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// IPv4 unicast addresses of interfaces that are up and not loopback, without duplicates; if
    /// enumeration throws, whatever was gathered so far is returned, possibly empty.
    /// </summary>
    public static List<string> LocalAddresses()
    {
        var result = new List<string>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }

                foreach (var address in nic.GetIPProperties().UnicastAddresses)
                {
                    if (address.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address.Address))
                    {
                        result.Add(address.Address.ToString());
                    }
                }
            }
        }
        catch
        {
        }

        return result.Distinct().ToList();
    }

    private static IEnumerable<string> LocalBroadcasts()
    {
        var result = new List<string>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }

                foreach (var address in nic.GetIPProperties().UnicastAddresses)
                {
                    // Addresses without a mask give no broadcast and are skipped.
                    if (address.Address.AddressFamily != AddressFamily.InterNetwork || address.IPv4Mask is null)
                    {
                        continue;
                    }

                    var ip = address.Address.GetAddressBytes();
                    var mask = address.IPv4Mask.GetAddressBytes();
                    var broadcast = new byte[4];
                    for (var i = 0; i < 4; i++)
                    {
                        broadcast[i] = (byte)(ip[i] | ~mask[i]);
                    }

                    result.Add(new IPAddress(broadcast).ToString());
                }
            }
        }
        catch
        {
        }

        return result;
    }

    /// <summary>
    /// Order matters: clearing _running and _udp stops the loop and Send, Join waits at most a
    /// second, then Close wakes any blocked Receive, which exits through the catch-all.
    /// </summary>
    public void Dispose()
    {
        _running = false;
        var udp = _udp;
        _udp = null;
        _thread?.Join(1000);
        try
        {
            udp?.Close();
        }
        catch
        {
        }
    }
}

/// <summary>
/// Accepts TCP connections on a background thread and passes each socket to OnAccept.
/// </summary>
public sealed class SyncListener : IDisposable
{
    private readonly TcpListener _listener;
    private Thread? _thread;
    private volatile bool _running;

    public SyncListener(int port)
    {
        // Port 0 lets the system choose; Start reads the real port back.
        _listener = new TcpListener(IPAddress.Any, port);
        Port = port;
    }

    public int Port { get; private set; }
    public Action<Socket>? OnAccept { get; set; }

    public void Start()
    {
        _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        _listener.Start();
        // Only after Start does Port hold the bound port.
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _running = true;
        _thread = new Thread(Loop) { IsBackground = true, Name = "RalvaNo sync listen" };
        _thread.Start();
    }

    private void Loop()
    {
        while (_running)
        {
            try
            {
                // Waits at most 200,000 µs (200 ms) for a pending connection, so _running is
                // rechecked and AcceptSocket never blocks.
                if (!_listener.Server.Poll(200_000, SelectMode.SelectRead))
                {
                    continue;
                }

                if (!_running)
                {
                    break;
                }

                var socket = _listener.AcceptSocket();
                // Each socket gets its own background thread, so a slow handler doesn't hold up
                // accepting; the socket is handed to OnAccept.
                new Thread(() => OnAccept?.Invoke(socket)) { IsBackground = true, Name = "RalvaNo sync hello" }.Start();
            }
            catch
            {
                if (!_running)
                {
                    break;
                }

                // Pause after an error while still running, so a repeating failure doesn't spin.
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>
    /// Loop exits within one 200 ms poll after _running clears; the listener is stopped after the
    /// Join.
    /// </summary>
    public void Dispose()
    {
        _running = false;
        _thread?.Join(1000);
        try
        {
            _listener.Stop();
        }
        catch
        {
        }
    }
}
