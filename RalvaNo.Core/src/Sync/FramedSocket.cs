using System.Net.Sockets;

namespace RalvaNo.Core.Sync;

/// <summary>
/// Soquete TCP que troca dois tipos de quadro: TEXTO (mensagens de protocolo
/// em envelope, UTF-8) e DADOS (um bloco de arquivo, com o deslocamento na
/// frente). Quadros recebidos juntos numa mesma leitura ficam numa fila.
/// </summary>
public sealed class FramedSocket : IDisposable
{
    private readonly Socket _socket;
    private readonly FrameDecoder _decoder = new();
    private readonly Queue<(byte Kind, ReadOnlyMemory<byte> Payload)> _frames = new();
    private readonly byte[] _buffer = new byte[512 * 1024];
    private readonly IMonotonicClock _clock;
    private long _seq;

    public FramedSocket(Socket socket, IMonotonicClock clock)
    {
        _socket = socket;
        _clock = clock;
        // Turns off Nagle batching so small protocol messages are sent at once and not held back.
        _socket.NoDelay = true;
    }

    public Socket Socket => _socket;
    public long Term { get; set; }

    public void Send<T>(string type, T body)
    {
        // Every message gets the next sequence number, starting at 1, and the current Term.
        var json = SyncEnvelope.Encode(type, ++_seq, Term, _clock.NowMs, body);
        SendRaw(FrameCodec.Encode(1, json));
    }

    public void SendRaw(byte[] frame)
    {
        var offset = 0;
        while (offset < frame.Length)
        {
            // Send may take only part of the buffer, so the loop continues until every byte is
            // gone.
            offset += _socket.Send(frame, offset, frame.Length - offset, SocketFlags.None);
        }
    }

    /// <summary>Lê o próximo quadro, com limite de espera em milissegundos.</summary>
    public (byte Kind, ReadOnlyMemory<byte> Payload) Read(int timeoutMs)
    {
        // Frames queued by an earlier read are returned first, without touching the socket.
        while (_frames.Count == 0)
        {
            _socket.ReceiveTimeout = timeoutMs;
            int n;
            try
            {
                n = _socket.Receive(_buffer);
            }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.TimedOut)
            {
                throw new TimeoutException("Sem resposta do outro computador.");
            }
            if (n <= 0)
            {
                throw new IOException("Conexão encerrada pelo outro computador.");
            }
            // One receive may carry several frames or only part of one; the decoder keeps any
            // partial bytes until more arrive.
            _decoder.Feed(_buffer.AsSpan(0, n), (k, p) => _frames.Enqueue((k, p)));
        }
        return _frames.Dequeue();
    }

    /// <summary>Quadros que já chegaram e ainda não foram consumidos; a fila
    /// fica vazia.</summary>
    public List<(byte Kind, ReadOnlyMemory<byte> Payload)> Pending()
    {
        var left = _frames.ToList();
        _frames.Clear();
        return left;
    }

    public SyncEnvelope ReadMessage(int timeoutMs)
    {
        var (kind, payload) = Read(timeoutMs);
        if (kind != 1)
        {
            throw new InvalidDataException("Esperava uma mensagem.");
        }
        return SyncEnvelope.Decode(payload.Span);
    }

    public void Dispose()
    {
        try
        {
            _socket.Shutdown(SocketShutdown.Both);
        }
        catch
        {
            // conexão já fechada
        }
        try
        {
            _socket.Close();
        }
        catch
        {
        }
    }
}
