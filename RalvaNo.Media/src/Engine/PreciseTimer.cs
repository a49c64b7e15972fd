using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace RalvaNo.Media.Engine;

/// <summary>
/// Waits with sub-millisecond precision for the frame loops: a high-resolution waitable timer
/// (Windows 10 1803 and later), else Thread.Sleep for the bulk and a spin for the last stretch.
/// One instance per thread.
/// </summary>
public sealed class PreciseTimer : IDisposable
{
    private const uint CreateWaitableTimerHighResolution = 0x2;
    private const uint TimerAllAccess = 0x1F0003;
    private const uint Infinite = 0xFFFFFFFF;

    private readonly SafeWaitHandle? _timer;

    public PreciseTimer()
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            var handle = CreateWaitableTimerExW(IntPtr.Zero, null, CreateWaitableTimerHighResolution, TimerAllAccess);
            // Older Windows refuses the flag: the fallback wait is used.
            if (!handle.IsInvalid) _timer = handle;
            else handle.Dispose();
        }
        catch (Exception) { _timer = null; }
    }

    /// <summary>Blocks for the given time; zero or negative returns at once.</summary>
    public void Wait(TimeSpan time)
    {
        if (time <= TimeSpan.Zero) return;
        if (_timer is not null)
        {
            // Relative due time, in 100 ns units, is negative.
            long due = -Math.Max(1, time.Ticks);
            if (SetWaitableTimer(_timer, ref due, 0, IntPtr.Zero, IntPtr.Zero, false)
                && WaitForSingleObject(_timer, Infinite) == 0)
                return;
        }
        long end = Stopwatch.GetTimestamp() + (long)(time.TotalSeconds * Stopwatch.Frequency);
        // Sleep overshoots by up to a scheduler tick, so it stops 2 ms short and the rest spins.
        var sleep = time.TotalMilliseconds - 2;
        if (sleep >= 1) Thread.Sleep((int)sleep);
        var spin = new SpinWait();
        while (Stopwatch.GetTimestamp() < end) spin.SpinOnce(-1);
    }

    public void Dispose() => _timer?.Dispose();

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeWaitHandle CreateWaitableTimerExW(IntPtr attributes, string? name, uint flags, uint access);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetWaitableTimer(SafeWaitHandle timer, ref long dueTime, int period, IntPtr completion,
        IntPtr completionArg, [MarshalAs(UnmanagedType.Bool)] bool resume);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(SafeWaitHandle handle, uint milliseconds);
}
