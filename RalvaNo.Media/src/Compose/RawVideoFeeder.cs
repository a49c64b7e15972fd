using System.IO;
using System.Threading;

namespace RalvaNo.Media.Compose;

/// <summary>
/// Escreve os quadros de saída do compositor (todos, ou 1 quadro em cada N) em um destino contínuo.
/// A taxa de envio segue os índices dos quadros compostos. Por isso o envio segue a taxa do programa,
/// e não a do relógio.
/// </summary>
public sealed class RawVideoFeeder : IDisposable
{
    private const int MaxQueue = 12;     // ≈0,2 s a 60 fps de atraso máximo entre o compositor e o destino
    private const int MaxGap = 1800;     // limite de repetições por lacuna (30 s a 60 fps)
    private readonly Stream _target;     // pipe ffmpeg (possivelmente externo)
    private readonly IDisposable _sub;
    private readonly Thread _writer;
    private readonly int _step;          // envia 1 quadro em cada N
    private readonly Queue<Nv12Frame> _queue = new();
    private readonly object _gate = new();
    private volatile bool _running = true;
    private int _expectedSize = -1;
    private long _firstIndex = -1;       // índice do 1º quadro escolhido (âncora remota)
    private long _lastOrdinal = -1;
    private int _dupDebt;

    public RawVideoFeeder(ProgramCompositor compositor, Stream target, int step = 1)
    {
        _target = target;
        _step = Math.Max(1, step);
        _sub = compositor.SubscribeNv12(OnFrame);
        _writer = new Thread(Pump) { IsBackground = true, Name = "RalvaNo video feeder" };
        _writer.Start();
    }

    public Exception? Error { get; private set; }
    public long FramesDropped { get; private set; }

    internal void OnFrame(Nv12Frame frame, long index)
    {
        lock (_gate)
        {
            if (!_running) return;
            // The first frame fixes the expected size, and any later frame of another size is
            // counted as dropped.
            if (_expectedSize < 0) _expectedSize = frame.Size;
            else if (frame.Size != _expectedSize) { FramesDropped++; return; } // entrada mudou de formato
            if (_firstIndex < 0) _firstIndex = index;
            // The index is counted from the first frame kept. With step 3 and a first index of 10,
            // indices 10, 13 and 16 pass and get ordinals 0, 1 and 2.
            if ((index - _firstIndex) % _step != 0) return;   // só 1 quadro em cada N
            var ordinal = (index - _firstIndex) / _step;
            if (_lastOrdinal >= 0 && ordinal - _lastOrdinal > 1)   // a contagem pula em quadros leves: repete o último
            {
                // A jump in ordinals is owed as repeats, capped at MaxGap per gap. Going from
                // ordinal 2 to ordinal 5 owes 2 repeats.
                var gap = (int)Math.Min(ordinal - _lastOrdinal - 1, MaxGap);
                _dupDebt += gap;
                FramesDropped += gap;
            }
            _lastOrdinal = ordinal;
            // When the queue is full, the oldest frame is released and one more repeat is owed, so
            // the output keeps its frame count.
            if (_queue.Count >= MaxQueue)   // destino lento: descarta o mais antigo e vê se repete mais uma vez
            {
                _queue.Dequeue().Release();
                _dupDebt++;
                FramesDropped++;
            }
            // The frame is retained here, and it is released either after Pump writes it or by
            // Dispose.
            frame.Retain();
            _queue.Enqueue(frame);
            Monitor.Pulse(_gate);
        }
    }

    private void Pump()
    {
        try
        {
            while (_running)
            {
                Nv12Frame? frame;
                lock (_gate)
                {
                    while (_queue.Count == 0 && _running) Monitor.Wait(_gate, 200);
                    frame = _queue.Count > 0 ? _queue.Dequeue() : null;
                }
                if (frame is null) continue;
                try
                {
                    _target.Write(frame.Data, 0, frame.Size);
                    bool last; lock (_gate) last = _queue.Count == 0;
                    // A repeat is written only when no fresh frame is waiting, so it never delays
                    // new frames. At most one repeat is paid per frame written.
                    if (_dupDebt > 0 && last)   // repete o último quadro na taxa da entrada; ffmpeg faz o resto
                    {
                        _target.Write(frame.Data, 0, frame.Size);
                        lock (_gate) _dupDebt--;
                    }
                    lock (_gate) last = _queue.Count == 0;
                    // Flushing happens only once the queue is drained, not after every frame.
                    if (last) _target.Flush();
                }
                finally { frame.Release(); }
            }
        }
        catch (Exception ex) { Error = ex; }
    }

    public void Dispose()
    {
        // Unsubscribing first stops new frames from arriving while the writer shuts down.
        _sub.Dispose();
        lock (_gate) { _running = false; Monitor.PulseAll(_gate); }
        try { _writer.Join(300); } catch { } // se o destino travar, solta mesmo assim
        // Frames still queued after the join are released here.
        lock (_gate) while (_queue.Count > 0) _queue.Dequeue().Release();
    }
}
