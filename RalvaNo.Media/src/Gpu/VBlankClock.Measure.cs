using System.Diagnostics;

namespace RalvaNo.Media.Gpu;

public sealed partial class VBlankClock
{
    private readonly long[] _gaps = new long[Window - 1];

    /// <summary>
    /// Adds a scanout stamp to the window and returns the refresh period in seconds (0 until two
    /// stamps bound one), publishing its rate as <see cref="RefreshHz"/>. The period is the median
    /// gap, so a late wait that spanned several scanouts does not stretch it.
    /// </summary>
    private double Measure(long stamp)
    {
        _stamps[_count % Window] = stamp;
        // Wraps by whole windows, so the ring index stays the same.
        if (++_count >= 2 * Window) _count -= Window;
        int n = Math.Min(_count, Window);
        if (n < 2) return 0;
        int first = _count - n;
        for (int i = 1; i < n; i++)
            _gaps[i - 1] = _stamps[(first + i) % Window] - _stamps[(first + i - 1) % Window];
        Array.Sort(_gaps, 0, n - 1);
        double period = _gaps[(n - 1) / 2] / (double)Stopwatch.Frequency;
        if (period <= 0) return 0;
        Volatile.Write(ref _refreshHz, 1 / period);
        return period;
    }
}
