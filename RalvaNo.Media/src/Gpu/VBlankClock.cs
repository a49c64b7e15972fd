using System;
using System.Diagnostics;
using System.Threading;
using RalvaNo.Core.Models;
using Vortice.DXGI;
using VDXGI = Vortice.DXGI;

namespace RalvaNo.Media.Gpu;

/// <summary>
/// Counts the vertical blanks of the output a window is on and measures the refresh rate from
/// them, so consumers can pace their pictures by the screen.
/// </summary>
public sealed partial class VBlankClock : IDisposable
{
    private const int Window = 128;
    private readonly long[] _stamps = new long[Window];

    private readonly Func<IDXGIOutput> _output;
    private readonly Thread _thread;
    private int _count;
    private long _sequence;   // scanouts observed, including any a late wait skipped
    private double _refreshHz;
    private long _lastStamp;   // Stopwatch ticks of the last scanout observed
    private volatile bool _paused;
    private readonly object _gate = new();

    /// <summary>The output is read when the clock starts: the window that will be scanned does not
    /// have to be laid out yet.</summary>
    public VBlankClock(Func<IDXGIOutput> output)
    {
        _output = output;
        _thread = new Thread(Run) { IsBackground = true, Name = "RalvaNo vblank", Priority = ThreadPriority.Highest };
        _thread.Start();
    }

    /// <summary>0 until two vblanks bound one.</summary>
    public double RefreshHz => Volatile.Read(ref _refreshHz);

    /// <summary>Set with the screen paused: the clock sleeps instead of waiting on vblanks.</summary>
    public bool Paused { get => _paused; set => _paused = value; }

    /// <summary>The whole-number multiple of one vblank a frame rate holds for, or 0 when there is
    /// no vblank to measure against or none came for three refresh periods.</summary>
    public int Divider(double fps)
    {
        double hz = RefreshHz;
        if (hz <= 0 || fps <= 0) return 0;
        // No vblank for three refresh periods, e.g. 50 ms at 60 Hz, counts as no clock.
        if (Stopwatch.GetElapsedTime(Interlocked.Read(ref _lastStamp)).TotalSeconds > 3 / hz) return 0;
        return DisplaySync.Divider(fps, hz);
    }

    /// <summary>Yields the next scanout number after <paramref name="seen"/>, waiting up to the
    /// timeout for it. Returns -1 when none came.</summary>
    public long WaitNext(long seen, int timeoutMilliseconds)
    {
        lock (_gate)
        {
            // Waits only when nothing newer than seen has been counted; a single timed wait, so a
            // pulse with no change returns -1.
            if (_sequence == seen && _running)
                Monitor.Wait(_gate, timeoutMilliseconds);
            return _sequence != seen ? _sequence : -1;
        }
    }

    private void Run()
    {
        IDXGIOutput? output = null;
        int sinceReacquire = 0, strikes = 0;
        long last = 0;
        try
        {
            while (_running)
            {
                // Forgetting on pause stops the first gap after resuming from being taken for a
                // refresh period.
                if (_paused) { Forget(ref last); Thread.Sleep(100); continue; }
                // Re-taken every few hundred vblanks: the window moves between monitors, and one
                // that does becomes the screen whose clock it has to wait on.
                if (output is null || ++sinceReacquire >= 600)
                {
                    output?.Dispose(); output = null;
                    sinceReacquire = 0;
                    // A throwing output provider is treated the same as no output.
                    try { output = _output(); } catch { }
                    if (output is null) { Forget(ref last); Thread.Sleep(500); continue; }
                }

                try { output.WaitForVBlank(); }
                catch
                {
                    // No blank to wait on; the output is taken again after a pause so a failing
                    // wait does not spin.
                    output.Dispose(); output = null;
                    Forget(ref last); Thread.Sleep(200); continue;
                }
                long now = Stopwatch.GetTimestamp();
                // The first blank after a reset has no gap and yields 0 seconds.
                double seconds = last == 0 ? 0 : (now - last) / (double)Stopwatch.Frequency;
                last = now;

                // A gap this small means something cleared the event without a blank; a gap this
                // large cannot bind a refresh.
                if ((seconds > 0 && seconds < MinimumGap) || seconds > MaximumGap)
                {
                    // Three bad gaps in a row reset measurement and back off, so a broken wait
                    // does not spin.
                    if (++strikes >= 3) { Forget(ref last); Thread.Sleep(100); }
                    continue;
                }
                strikes = 0;

                double rate = Measure(now);
                // Late waits count every missed scanout. E.g. 50 ms at a 16.7 ms period counts 3,
                // capped at 8.
                long observed = rate > 0 && seconds > 0
                    ? Math.Clamp((long)Math.Round(seconds / rate), 1, MaximumObserved) : 1;
                // Sequence and stamp change together under the gate so waiters see both at once.
                lock (_gate) { _sequence += observed; Interlocked.Exchange(ref _lastStamp, now); Monitor.PulseAll(_gate); }
            }
        }
        catch { }
        finally
        {
            // On exit the rate reads 0, so Divider reports no clock, and all waiters are released.
            Volatile.Write(ref _refreshHz, 0);
            output?.Dispose();
            lock (_gate) Monitor.PulseAll(_gate);
        }
    }

    private void Forget(ref long last)
    {
        last = 0;
        _count = 0;
        Volatile.Write(ref _refreshHz, 0);
    }

    private const double MinimumGap = 0.002;   // 500 Hz
    private const double MaximumGap = 0.2;     // 5 Hz
    private const long MaximumObserved = 8;

    private volatile bool _running = true;
    public void Dispose()
    {
        if (!_running) return;
        _running = false;
        // Wakes any WaitNext caller, which then sees _running false and returns.
        lock (_gate) Monitor.PulseAll(_gate);
        try { _thread.Join(300); } catch { }
    }
}
