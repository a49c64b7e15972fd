/*
 * Keeps one LayerVideoDecoder per source string, matched case-insensitively and guarded by a
 * single lock.
 */
using System.Windows.Threading;
using RalvaNo.Media.Capture;
using RalvaNo.Media.Video;

namespace RalvaNo.App.Composite;

/// <summary>Decoders shared across cells on one source. Acquire reference-counts; the last
/// Release disposes the decoder it handed out.</summary>
public static class LiveSources
{
    private static readonly Dictionary<string, Entry> Map =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly object Gate = new();

    private sealed class Entry
    {
        public int Refs;
        public int BitmapRefs;
        public required LayerVideoDecoder Decoder { get; init; }
    }

    /// <summary>True for a live source that is not a screen capture.</summary>
    public static bool IsShareable(string source)
    {
        var url = SourceUrl.Parse(source);
        return url.IsLive && !ScreenCaptureSource.IsScreenUrl(source);
    }

    public static LayerVideoDecoder Acquire(
        string source, Dispatcher dispatcher, bool publishBitmap)
    {
        lock (Gate)
        {
            if (!Map.TryGetValue(source, out var entry))
            {
                entry = new Entry { Decoder = new LayerVideoDecoder(source, dispatcher) { PublishBitmap = false } };
                Map[source] = entry;
            }
            entry.Refs++;
            // BitmapRefs counts the acquirers that want bitmaps. The decoder starts with
            // PublishBitmap off, and the first such acquirer turns it on. Example: A acquires with
            // a bitmap and B without, giving Refs 2 and BitmapRefs 1.
            if (publishBitmap && entry.BitmapRefs++ == 0)
                entry.Decoder.PublishBitmap = true;
            return entry.Decoder;
        }
    }

    public static void Release(string source, LayerVideoDecoder decoder, bool publishedBitmap)
    {
        LayerVideoDecoder? dispose = null;
        lock (Gate)
        {
            // A decoder that is not the one mapped to this source is not counted and is disposed
            // straight away.
            if (!Map.TryGetValue(source, out var entry) || entry.Decoder != decoder)
            {
                decoder.Dispose();
                return;
            }
            // Continuing the example, A releasing with true drops BitmapRefs to 0 and turns
            // publishing off, while B keeps the decoder at Refs 1.
            if (publishedBitmap && --entry.BitmapRefs <= 0)
            {
                entry.BitmapRefs = 0;
                entry.Decoder.PublishBitmap = false;
            }
            if (--entry.Refs <= 0)
            {
                Map.Remove(source);
                dispose = entry.Decoder;
            }
        }
        // The decoder of the last reference is disposed after the lock is released.
        dispose?.Dispose();
    }
}
