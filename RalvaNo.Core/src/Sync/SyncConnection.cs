/*
 * Turns a connected TCP socket into a framed message channel with one reader thread and one writer
 * thread. Outgoing frames wait in a queue guarded by _gate, and their byte total is held against
 * MaxQueuedBytes. Control messages never wait; data frames either wait for room (BlockWhenFull) or
 * close the connection. ReadLoop feeds raw bytes to FrameDecoder. It routes kind 2 frames to
 * OnData, answers Ping itself with a Pong and passes every other envelope to OnMessage with its
 * arrival time. Close runs only once. It wakes every waiter, shuts the socket and raises OnClosed.
 * Handlers should be set before Start, which first replays any messages received earlier.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace RalvaNo.Core.Sync;

public sealed class SyncConnection : IDisposable
{
    /// <summary>O que este computador responde a um ping.</summary>
    public Func<long> Term { get; set; } = static () => 0L;

    private readonly Socket _socket;
    private readonly IMonotonicClock _clock;
    /// <summary>
    /// The head frame stays queued (Peek) until fully written, so Flush counts it as pending.
    /// </summary>
    private readonly Queue<byte[]> _out = [];
    private readonly object _gate = new();
    /// <summary>
    /// Sum of frame lengths in _out, changed only under _gate.
    /// </summary>
    private long _queuedBytes;
    /// <summary>
    /// Incremented atomically per Send, so the first message carries 1.
    /// </summary>
    private long _seq;
    private volatile bool _closed;
    private Thread? _reader;
    private Thread? _writer;

    /// <summary>
    /// Runs on the reader thread, or on Start's caller for replayed messages; the double is the
    /// clock time the bytes arrived.
    /// </summary>
    public Action<SyncConnection, SyncEnvelope, double>? OnMessage { get; set; }
    public Action<SyncConnection, long, ReadOnlyMemory<byte>>? OnData { get; set; }
    public Action<SyncConnection, string>? OnClosed { get; set; }
    /// <summary>
    /// 8 MiB; the check happens before adding, so the queue can pass it by one frame: at exactly 8
    /// MiB a further 1 MiB frame is still accepted.
    /// </summary>
    public long MaxQueuedBytes { get; set; } = 8 * 1024 * 1024;

    /// <summary>
    /// Para transferência de arquivo: em vez de derrubar a conexão ao passar do limite,
    /// segura até o socket andar.  Mensagem de controle nunca espera.
    /// </summary>
    public bool BlockWhenFull { get; set; }

    /// <summary>Só <see cref="SyncListener"/> liga: espera o dono para ler da rede.</summary>
    internal bool Muted { get; set; }

    public SyncConnection(Socket socket, IMonotonicClock clock)
    {
        _socket = socket;
        _clock = clock;
        // Turns off Nagle batching so small control frames such as Pong leave immediately.
        _socket.NoDelay = true;
        // Zero means no timeout: Receive blocks until data arrives or the socket closes.
        _socket.ReceiveTimeout = 0;
        RemoteAddress = (socket.RemoteEndPoint as IPEndPoint)?.Address.MapToIPv4().ToString() ?? "?";
        // Starts at construction time, so a silent peer ages from here.
        LastHeard = clock.NowMs;
    }

    public string RemoteAddress { get; }
    public double LastHeard { get; private set; }
    public void MarkHeard() => LastHeard = _clock.NowMs;
    public bool IsClosed => _closed;
    public HelloBody? Peer { get; set; }
    public object? Tag { get; set; }

    /// <summary>
    /// BeginConnect plus a wait handle gives a connect timeout; on timeout or failure the socket is
    /// disposed and the exception rethrown. The returned connection is not started.
    /// </summary>
    public static SyncConnection Connect(string host, int port, int timeoutMs, IMonotonicClock clock)
    {
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        try
        {
            var attempt = socket.BeginConnect(host, port, null, null);
            if (!attempt.AsyncWaitHandle.WaitOne(timeoutMs))
            {
                throw new TimeoutException("Sem resposta.");
            }

            socket.EndConnect(attempt);
            return new SyncConnection(socket, clock);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// <param name="pending">
    /// O que a rede já mandou antes de esta ligação aparecer — o ouvinte guarda e entrega aqui,
    /// porque a inscrição é na classe e depois do aperto de mão.
    /// </param>
    public void Start(IEnumerable<(byte Kind, ReadOnlyMemory<byte> Bytes)>? pending = null)
    {
        if (pending is not null)
        {
            // Replayed synchronously before the reader exists, so earlier messages reach OnMessage
            // first; only kind 1 is used, data is dropped, and a replayed Ping goes to OnMessage
            // unanswered.
            foreach (var word in pending)
            {
                if (word.Kind == 1)
                {
                    OnMessage?.Invoke(this, SyncEnvelope.Decode(word.Bytes.Span), _clock.NowMs);
                }
            }
        }

        _reader = new Thread(ReadLoop) { IsBackground = true, Name = "RalvaNo sync read" };
        _writer = new Thread(WriteLoop) { IsBackground = true, Name = "RalvaNo sync write" };
        _reader.Start();
        _writer.Start();
    }

    public void Send<T>(string type, T body)
    {
        // Control path: skips the BlockWhenFull wait and carries the next sequence, Term() and the
        // send time.
        Enqueue(FrameCodec.Encode(1, SyncEnvelope.Encode(type, Interlocked.Increment(ref _seq), Term(), _clock.NowMs, body)), true);
    }

    /// <summary>
    /// Data path, so it waits while full when BlockWhenFull is set, or otherwise may close the
    /// connection.
    /// </summary>
    public void SendData(long offset, ReadOnlySpan<byte> bytes) => Enqueue(FrameCodec.EncodeData(offset, bytes));

    private void Enqueue(byte[] frame, bool control = false)
    {
        lock (_gate)
        {
            if (_closed)
            {
                return;
            }

            // Monitor.Wait releases the lock; the writer's PulseAll after each dequeue wakes it,
            // and the 200 ms timeout rechecks anyway.
            while (!_closed && !control && BlockWhenFull && _queuedBytes > MaxQueuedBytes)
            {
                Monitor.Wait(_gate, 200);
            }

            // Also applies to control frames when BlockWhenFull is off; the frame is dropped and
            // Close runs on the thread pool.
            if (!BlockWhenFull && _queuedBytes > MaxQueuedBytes)
            {
                // Fecha fora da trava: quem estiver esperando nela não fica preso ao aviso de encerramento.
                ThreadPool.QueueUserWorkItem(_ => Close("fila de envio cheia"));
                return;
            }

            _out.Enqueue(frame);
            _queuedBytes += frame.Length;
            Monitor.PulseAll(_gate);
        }
    }

    /// <summary>Espera o que já está na fila sair do computador.</summary>
    public void Flush(int timeoutMs)
    {
        // Deadline uses Environment.TickCount64, not the injected clock.
        var until = Environment.TickCount64 + timeoutMs;
        lock (_gate)
        {
            while (_out.Count > 0 && !_closed && Environment.TickCount64 < until)
            {
                Monitor.Wait(_gate, 50);
            }
        }
    }

    private void WriteLoop()
    {
        try
        {
            while (true)
            {
                byte[] frame;
                lock (_gate)
                {
                    // Waits with no timeout; Enqueue and Close both pulse.
                    while (_out.Count == 0 && !_closed)
                    {
                        Monitor.Wait(_gate);
                    }

                    // After Close, frames still queued are never sent.
                    if (_closed)
                    {
                        return;
                    }

                    frame = _out.Peek();
                }

                var sent = 0;
                while (sent < frame.Length)
                {
                    // Socket.Send can write part of the buffer, so it repeats until the whole
                    // frame is out; this happens outside the lock so Enqueue isn't stalled by I/O.
                    sent += _socket.Send(frame, sent, frame.Length - sent, SocketFlags.None);
                }

                lock (_gate)
                {
                    // Only this thread dequeues, so the head is still the frame just sent.
                    _out.Dequeue();
                    _queuedBytes -= frame.Length;
                    Monitor.PulseAll(_gate);
                }
            }
        }
        catch (Exception ex)
        {
            // Includes the error from a socket that Close already shut; Close then returns at
            // once.
            Close(ex.Message);
        }
    }

    private void ReadLoop()
    {
        var decoder = new FrameDecoder();
        var buffer = new byte[256 * 1024];
        try
        {
            while (!_closed)
            {
                var n = _socket.Receive(buffer);
                // Zero bytes means the peer shut down its side in order.
                if (n <= 0)
                {
                    Close("conexão encerrada pelo outro computador");
                    return;
                }

                // While muted, bytes are read and thrown away, and LastHeard is not updated.
                if (Muted)
                {
                    continue;
                }

                // One timestamp is shared by every frame decoded from this chunk.
                var now = _clock.NowMs;
                LastHeard = now;
                decoder.Feed(buffer.AsSpan(0, n), (kind, payload) =>
                {
                    if (kind == 2)
                    {
                        var (offset, bytes) = FrameCodec.ParseData(payload);
                        OnData?.Invoke(this, offset, bytes);
                        return;
                    }

                    var message = SyncEnvelope.Decode(payload.Span);
                    // Answered on the reader thread and never passed to OnMessage: T2 is this
                    // chunk's arrival time, T3 the reply time, plus wall-clock UTC milliseconds.
                    if (message.Type == "Ping")
                    {
                        var ping = message.BodyAs<PingBody>();
                        if (ping is not null)
                        {
                            Send("Pong", new PongBody
                            {
                                T1 = ping.T1,
                                T2 = now,
                                T3 = _clock.NowMs,
                                WallUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                            });
                        }

                        return;
                    }

                    OnMessage?.Invoke(this, message, now);
                });
            }
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
            // Socket and disposed-socket errors, such as after Close from another thread, get a
            // fixed reason; anything else passes its own message.
            Close("conexão perdida");
        }
        catch (Exception ex)
        {
            Close(ex.Message);
        }
    }

    public void Close(string reason)
    {
        // The flag is set under the lock so only the first caller continues; PulseAll wakes the
        // writer, waiting Enqueue calls and Flush.
        lock (_gate)
        {
            if (_closed)
            {
                return;
            }

            _closed = true;
            Monitor.PulseAll(_gate);
        }

        try { _socket.Shutdown(SocketShutdown.Both); } catch { }
        try { _socket.Close(); } catch { }
        // Raised on whichever thread called Close: reader, writer, thread pool or a caller.
        OnClosed?.Invoke(this, reason);
    }

    public void Dispose() => Close("encerrada");
}
