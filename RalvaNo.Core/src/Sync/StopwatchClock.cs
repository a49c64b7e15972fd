using System.Diagnostics;

namespace RalvaNo.Core.Sync;

/// <summary>The production clock: a monotonic millisecond count from the high-resolution stopwatch.</summary>
public sealed class StopwatchClock : IMonotonicClock
{
    /// <summary>
    /// Stateless, so one shared instance is enough.
    /// </summary>
    public static readonly StopwatchClock Instance = new();
    /// <summary>
    /// Ticks scaled to milliseconds; unaffected by wall-clock changes.
    /// </summary>
    public double NowMs => Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency;
}
