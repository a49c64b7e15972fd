/*
 * Grabs a rectangle of the virtual desktop on a background thread and publishes it as frames.
 * Parse reads offset, size, rate and cursor flag from the device URL; Start launches Run, which
 * sets up a top-down 32-bit DIB section once and then, paced by PreciseTimer, copies the screen
 * into it, optionally draws the cursor, and writes the pixels to Frame. With PublishBitmap set, at
 * most one Present is queued on the dispatcher at a time to copy Frame into a WriteableBitmap on
 * the UI thread. Errors are raised only when they change, and Dispose stops the loop and waits for
 * it.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using RalvaNo.Core.Models;
using RalvaNo.Media.Engine;
using RalvaNo.Media.Video;

namespace RalvaNo.Media.Capture;

/// <summary>
/// Captura de uma região da área de trabalho («fmt://gdigrab?…», <see cref="DeviceUrl.ScreenUrl"/>)
/// por BitBlt do GDI, no fps pedido, para o <see cref="Frame"/> e, com
/// <see cref="PublishBitmap"/>, para um bitmap da UI. Tamanho 0 × 0 é a área de trabalho inteira
/// (todos os monitores); o deslocamento é em coordenadas da área de trabalho virtual.
/// </summary>
public sealed class ScreenCaptureSource : IDisposable
{
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// Requested region and rate; a width or height of 0 or less means the whole virtual desktop,
    /// and the constructor clamps fps to 1–120.
    /// </summary>
    private readonly int _x, _y, _width, _height, _fps;
    private readonly bool _cursor;
    private readonly object _bufferLock = new();
    private Thread? _thread;
    private volatile bool _running;
    /// <summary>
    /// 1 while a Present is queued and not yet run; the capture loop swaps in 1 and queues only
    /// when it was 0, so a slow UI thread builds no backlog.
    /// </summary>
    private int _pending;
    /// <summary>
    /// Copy target for Present, passed by ref so Frame.CopyTo can resize it.
    /// </summary>
    private byte[] _buffer = [];
    private WriteableBitmap? _bitmap;
    /// <summary>
    /// Last reported error; SetError compares it by string value to detect a change.
    /// </summary>
    private string? _error;

    private ScreenCaptureSource(Dispatcher dispatcher, int x, int y, int width, int height, int fps, bool cursor)
    {
        _dispatcher = dispatcher;
        (_x, _y, _width, _height, _fps, _cursor) = (x, y, width, height, Math.Clamp(fps, 1, 120), cursor);
    }

    /// <summary>Arquivo onde início, tamanho e falhas da captura são anotados (null: sem log).</summary>
    public static string? LogFile { get; set; }

    public static bool IsScreenUrl(string? url) => url != null && DeviceUrl.IsScreen(url);

    public static ScreenCaptureSource Parse(string url, Dispatcher dispatcher)
    {
        var u = DeviceUrl.Parse(url);
        var (w, h, fps) = u.RequestedFormat();
        // Offsets missing or not integers become 0, a missing rate becomes 30 fps, and the cursor
        // is drawn only when draw_mouse is exactly "1".
        return new ScreenCaptureSource(dispatcher, Int(u.Get("offset_x")), Int(u.Get("offset_y")), w, h,
            fps > 0 ? fps : 30, u.Get("draw_mouse") == "1");
    }

    private static int Int(string? s) => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;

    public bool PublishBitmap { get; set; }
    public FrameSlot Frame { get; } = new();
    public event Action<WriteableBitmap?>? BitmapChanged;
    /// <summary>A captura falhou (mensagem) ou voltou (null); chega no thread da UI.</summary>
    public event Action<string?>? ErrorChanged;

    public void Start()
    {
        if (_running) return;
        _running = true;
        // As a background thread it won't keep the process alive; AboveNormal priority helps it
        // hold its frame period.
        _thread = new Thread(Run) { IsBackground = true, Name = "Screen capture", Priority = ThreadPriority.AboveNormal };
        _thread.Start();
    }

    private void Run()
    {
        var (x, y, w, h) = (_x, _y, _width, _height);
        // The virtual screen's origin can be negative when a monitor sits left of or above the
        // primary one.
        if (w <= 0 || h <= 0)
        {
            x = GetSystemMetrics(SmXVirtualScreen);
            y = GetSystemMetrics(SmYVirtualScreen);
            w = GetSystemMetrics(SmCxVirtualScreen);
            h = GetSystemMetrics(SmCyVirtualScreen);
        }
        Log($"início {x},{y} {w}x{h} @{_fps} fps{(_cursor ? " com cursor" : "")}");
        IntPtr screen = IntPtr.Zero, memory = IntPtr.Zero, dib = IntPtr.Zero, old = IntPtr.Zero;
        // The using disposes the timer when Run returns, after the finally below has released the
        // GDI objects.
        using var timer = new PreciseTimer();
        try
        {
            if (w <= 0 || h <= 0) throw new InvalidOperationException("Região de captura vazia.");
            screen = GetDC(IntPtr.Zero);
            memory = CreateCompatibleDC(screen);
            // Negative height makes the DIB top-down, so row 0 is the top of the region and each
            // row is w * 4 bytes at 32 bits per pixel.
            var header = new BitmapInfoHeader { Size = 40, Width = w, Height = -h, Planes = 1, BitCount = 32 };
            // bits points into memory owned by the DIB and is valid only until the finally deletes
            // it.
            dib = CreateDIBSection(screen, ref header, 0, out var bits, IntPtr.Zero, 0);
            if (dib == IntPtr.Zero) throw new InvalidOperationException("O GDI não criou o bitmap da captura.");
            // The memory DC's previous bitmap is kept so it can be selected back before the DIB is
            // deleted.
            old = SelectObject(memory, dib);

            var period = TimeSpan.FromSeconds(1.0 / _fps);
            var clock = Stopwatch.StartNew();
            var next = TimeSpan.Zero;
            while (_running)
            {
                // CaptureBlt asks GDI to include layered windows in the copy.
                if (BitBlt(memory, 0, 0, w, h, screen, x, y, SrcCopy | CaptureBlt))
                {
                    if (_cursor) DrawCursor(memory, x, y);
                    Frame.Write(bits, w, h, w * 4);
                    SetError(null);
                    if (PublishBitmap && Interlocked.Exchange(ref _pending, 1) == 0)
                        _dispatcher.BeginInvoke(Present);
                }
                else SetError("A captura de tela falhou (área de trabalho bloqueada?).");
                // The deadline advances by a fixed period from the start, so small overshoots
                // don't add up; at 30 fps it goes 33.3, 66.7, 100 ms.
                next += period;
                var wait = next - clock.Elapsed;
                // Behind by more than a frame: skip ahead instead of bursting.
                if (wait < -period) next = clock.Elapsed;
                else timer.Wait(wait);
            }
        }
        catch (Exception ex)
        {
            // A setup failure or exception ends the loop for good; only failed BitBlt calls are
            // retried each frame.
            SetError(ex.Message);
        }
        finally
        {
            // Cleanup runs in reverse order of setup and skips any handle never created.
            if (old != IntPtr.Zero) SelectObject(memory, old);
            if (dib != IntPtr.Zero) DeleteObject(dib);
            if (memory != IntPtr.Zero) DeleteDC(memory);
            if (screen != IntPtr.Zero) ReleaseDC(IntPtr.Zero, screen);
        }
    }

    private static void DrawCursor(IntPtr dc, int originX, int originY)
    {
        // CURSORINFO needs its size set before GetCursorInfo; a hidden or missing cursor draws
        // nothing.
        var info = new CursorInfo { Size = Marshal.SizeOf<CursorInfo>() };
        if (!GetCursorInfo(ref info) || (info.Flags & CursorShowing) == 0 || info.Cursor == IntPtr.Zero) return;
        int hotX = 0, hotY = 0;
        // GetIconInfo hands over mask and colour bitmaps, deleted at once since only the hotspot
        // is needed.
        if (GetIconInfo(info.Cursor, out var icon))
        {
            hotX = icon.HotspotX;
            hotY = icon.HotspotY;
            if (icon.Mask != IntPtr.Zero) DeleteObject(icon.Mask);
            if (icon.Color != IntPtr.Zero) DeleteObject(icon.Color);
        }
        // Screen coordinates become DIB coordinates by subtracting the capture origin and the
        // hotspot; a cursor at (500,300) with origin (-1920,0) and hotspot (1,1) draws at
        // (2419,299).
        DrawIconEx(dc, info.X - originX - hotX, info.Y - originY - hotY, info.Cursor, 0, 0, 0, IntPtr.Zero, DiNormal);
    }

    /// <summary>Copia o quadro corrente para o bitmap, recriando-o se o tamanho mudou.</summary>
    private void Present()
    {
        lock (_bufferLock)
        {
            // _pending is cleared first, so a frame written while this copy runs queues a fresh
            // Present.
            Volatile.Write(ref _pending, 0);
            if (!_running || !Frame.CopyTo(ref _buffer, out var w, out var h, out var stride)) return;
            if (_bitmap == null || _bitmap.PixelWidth != w || _bitmap.PixelHeight != h)
            {
                // Only a change of size makes a new bitmap, announced through BitmapChanged so the
                // UI can switch to it.
                _bitmap = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgr32, null);
                BitmapChanged?.Invoke(_bitmap);
            }
            _bitmap.WritePixels(new Int32Rect(0, 0, w, h), _buffer, stride, 0);
        }
    }

    private void SetError(string? error)
    {
        // Only a change of message is logged and raised, so a failure repeating every frame
        // reports once and the next success clears it once.
        if (Interlocked.Exchange(ref _error, error) == error) return;
        if (error != null) Log("falha: " + error);
        _dispatcher.BeginInvoke(() => ErrorChanged?.Invoke(error));
    }

    private static void Log(string message)
    {
        try { if (!string.IsNullOrEmpty(LogFile)) File.AppendAllText(LogFile, $"{DateTime.Now:O} {message}\n"); }
        catch { /* o log nunca para a captura */ }
    }

    public void Dispose()
    {
        _running = false;
        // Join waits at most one second for the loop to notice _running is false; Run's own
        // finally frees the GDI objects.
        _thread?.Join(1000);
        _bitmap = null;
    }

    // --- GDI ---

    private const int SmXVirtualScreen = 76, SmYVirtualScreen = 77, SmCxVirtualScreen = 78, SmCyVirtualScreen = 79;
    private const uint SrcCopy = 0x00CC0020, CaptureBlt = 0x40000000;
    private const int CursorShowing = 1, DiNormal = 3;

    /// <summary>
    /// Mirrors BITMAPINFOHEADER (Size = 40) plus one colour entry, so it can stand where a
    /// BITMAPINFO is expected.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public int Size, Width, Height;
        public short Planes, BitCount;
        public int Compression, SizeImage, XPelsPerMeter, YPelsPerMeter, ClrUsed, ClrImportant;
        // BITMAPINFO's bmiColors: unused for 32-bit BI_RGB.
        public int Colors;
    }

    /// <summary>
    /// Matches CURSORINFO; X and Y are the cursor's screen position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CursorInfo
    {
        public int Size, Flags;
        public IntPtr Cursor;
        public int X, Y;
    }

    /// <summary>
    /// Matches ICONINFO; after GetIconInfo the caller owns the Mask and Color handles.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct IconInfo
    {
        [MarshalAs(UnmanagedType.Bool)] public bool IsIcon;
        public int HotspotX, HotspotY;
        public IntPtr Mask, Color;
    }

    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr window);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr window, IntPtr dc);
    [DllImport("user32.dll")] private static extern bool GetCursorInfo(ref CursorInfo info);
    [DllImport("user32.dll")] private static extern bool GetIconInfo(IntPtr icon, out IconInfo info);
    [DllImport("user32.dll")] private static extern bool DrawIconEx(IntPtr dc, int x, int y, IntPtr icon, int w, int h, int step, IntPtr brush, int flags);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateDIBSection(IntPtr dc, ref BitmapInfoHeader info, uint usage, out IntPtr bits, IntPtr section, uint offset);
    [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
    [DllImport("gdi32.dll")] private static extern bool BitBlt(IntPtr dst, int x, int y, int w, int h, IntPtr src, int sx, int sy, uint rop);
}
