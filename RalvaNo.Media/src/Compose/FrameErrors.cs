using System.Collections.Concurrent;
using System.Diagnostics;

namespace RalvaNo.Media.Compose;

/// <summary>
/// Logs the errors of the per-frame loops (compositor, outputs, test cards) without flooding the
/// log: one line per place every few seconds, with how many were left out in between.
/// </summary>
public static class FrameErrors
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(10);
    private static readonly ConcurrentDictionary<string, Entry> Entries = new();

    private sealed class Entry { public long Last; public int Skipped; }

    public static void Report(string where, Exception error)
    {
        var entry = Entries.GetOrAdd(where, _ => new Entry());
        int skipped;
        lock (entry)
        {
            long now = Stopwatch.GetTimestamp();
            // A frame loop fails every frame while a fault lasts: only the first of each interval is written.
            if (entry.Last != 0 && Stopwatch.GetElapsedTime(entry.Last, now) < Interval) { entry.Skipped++; return; }
            entry.Last = now;
            skipped = entry.Skipped;
            entry.Skipped = 0;
        }
        Trace.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{where}] {error.GetType().Name}: {error.Message}"
            + (skipped > 0 ? $" (+{skipped} omitidos)" : "") + Environment.NewLine + error.StackTrace);
    }
}
