using System.Runtime.InteropServices;
using NewTek;
using NewTek.NDI;

namespace RalvaNo.Media.Ndi;

/// <summary>
/// A whole NDI output: one named source the studio exposes, such as the PGM, the PVW, an
/// input, or the program audio mix.
///
/// Pixels travel as CPU frames. <see cref="SendUyvy"/> and <see cref="SendBgrx"/> receive
/// pointers to buffers the caller may overwrite as soon as they return, so each frame is
/// copied into a buffer this class owns before it is handed to the runtime.
/// </summary>
public sealed class NdiSender : IDisposable
{
    /// <summary>The timecode that asks the runtime to stamp the frame (<c>NDIlib_send_timecode_synthesize</c>).</summary>
    public const long SynthesizeTimecode = long.MaxValue;

    private const string Library = "Processing.NDI.Lib.x64.dll";

    readonly object _lock = new();
    IntPtr _instance;

    // Two buffers per sender: the runtime keeps a frame "in flight" until the next one is
    // handed over (NDIlib_send_send_video_async_v2), so rewriting a single buffer would tear
    // the frame it is sending out. Grown when a frame does not fit.
    readonly IntPtr[] _buffers = new IntPtr[2];
    readonly long[] _sizes = new long[2];
    int _next;

    NdiSender(IntPtr instance, string name)
    {
        _instance = instance;
        Name = name;
    }

    /// <summary>The name the TV and the NDI Monitor list the source under.</summary>
    public string Name { get; }

    /// <summary>
    /// Creates the output. <paramref name="name"/> is how it appears on the network.
    /// </summary>
    public static NdiSender Create(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("O nome da saída NDI está vazio.", nameof(name));
        if (!NdiRuntime.IsAvailable)
            throw new InvalidOperationException("Instale o NDI Runtime (ndi.video/tools) para usar fontes NDI.");

        // The UTF-8 copy is freed in the finally on every path, so the runtime must not keep the
        // pointer after send_create returns.
        var nativeName = UTF.StringToUtf8(name);
        try
        {
            var create = new NDIlib.send_create_t
            {
                p_ndi_name = nativeName,
                p_groups = IntPtr.Zero,
                clock_video = false,   // the compositor paces the frame, not the sender
                clock_audio = false,
            };
            var instance = NDIlib.send_create(ref create);
            if (instance == IntPtr.Zero) throw new InvalidOperationException($"O NDI não criou a saída “{name}”.");
            return new NdiSender(instance, name);
        }
        finally { Marshal.FreeHGlobal(nativeName); }
    }

    /// <summary>
    /// Timing for a sequence. NDI wants a numerator and a denominator; the NTSC rates are
    /// written over 1,001 (23.976 fps is 24,000/1,001), anything else is rounded to a whole
    /// rate over 1,000.
    /// </summary>
    public static (int Numerator, int Denominator) FrameRate(double fps)
    {
        foreach (var frame in new[] { 24000, 30000, 60000 })
        {
            // A 0.005 tolerance catches rates stored as 29.97 or 59.94 as well as the exact
            // 30000/1001 and 60000/1001.
            if (Math.Abs(fps - frame / 1001.0) < 0.005) return (frame, 1001);
        }

        // Anything that is not an NTSC rate is clamped to 1–1000 fps and rounded to a whole rate
        // over 1000, so 25 fps gives (25000, 1000) and 29.5 gives (30000, 1000); NaN or infinity
        // falls back to 30 fps.
        return ((int)Math.Round(double.IsFinite(fps) ? Math.Clamp(fps, 1, 1000) : 30) * 1000, 1000);
    }

    /// <summary>The timecode of a frame in 100 ns units — an absolute clock, so it is monotonic (NDI contract).</summary>
    public static long Timecode(long frameIndex, int numerator, int denominator)
    {
        // A zero or negative rate has no meaningful clock, so the runtime is asked to stamp the
        // frame itself.
        if (numerator <= 0 || denominator <= 0) return SynthesizeTimecode;
        // The product is taken in Int128 so that frameIndex × 10,000,000 × denominator cannot
        // overflow before the division; for frame 30 at 30000/1001 the timecode is 30 × 10⁷ × 1001
        // / 30000 = 10,010,000.
        return (long)((Int128)frameIndex * 10_000_000 * denominator / numerator);
    }

    /// <summary>Receivers connected to this source (0 when nothing is listening).</summary>
    public int Connections
    {
        // The zero timeout means the count is read without waiting; a negative result from the
        // runtime reports as 0.
        get { lock (_lock) return _instance == IntPtr.Zero ? 0 : Math.Max(0, NDIlib.send_get_no_connections(_instance, 0)); }
    }

    /// <summary>
    /// UYVY (<c>FourCC_type_UYVY</c>). <paramref name="width"/> must be even.
    /// </summary>
    public void SendUyvy(IntPtr data, int width, int height, int stride, int fpsN, int fpsD, long timecode)
    {
        if ((width & 1) != 0) throw new ArgumentOutOfRangeException(nameof(width), width, "UYVY: a largura precisa ser par.");
        Send(NDIlib.FourCC_type_e.FourCC_type_UYVY, data, width, height, stride, rowBytes: width * 2, fpsN, fpsD, timecode);
    }

    /// <summary>
    /// BGRX (<c>FourCC_type_BGRX</c>). Any stride ≥ the row length is accepted; the byte after
    /// each pixel's colour is padding.
    /// </summary>
    public void SendBgrx(IntPtr data, int width, int height, int stride, int fpsN, int fpsD, long timecode)
    {
        Send(NDIlib.FourCC_type_e.FourCC_type_BGRX, data, width, height, stride, rowBytes: width * 4, fpsN, fpsD, timecode);
    }

    unsafe void Send(NDIlib.FourCC_type_e fourCC, IntPtr data, int width, int height, int stride, int rowBytes,
        int fpsN, int fpsD, long timecode)
    {
        if (data == IntPtr.Zero) throw new ArgumentNullException(nameof(data));
        // The exception names width even when height is the value out of range.
        if (width < 2 || height < 2) throw new ArgumentOutOfRangeException(nameof(width), $"Quadro NDI inválido: {width} × {height}.");
        if (stride < rowBytes) throw new ArgumentOutOfRangeException(nameof(stride), stride, "Menos bytes por linha do que a largura pede.");
        // An unset rate is sent as 30 fps rather than rejected, so a caller without timing still
        // produces frames.
        if (fpsN <= 0 || fpsD <= 0) { fpsN = 30000; fpsD = 1000; }

        lock (_lock)
        {
            // Disposal clears _instance under the same lock, so a send racing Dispose fails here
            // rather than using a destroyed sender.
            ObjectDisposedException.ThrowIf(_instance == IntPtr.Zero, this);
            var slot = _next;
            // Only rowBytes per row is copied, which drops any source padding; the frame is then
            // handed over with a tight stride.
            var count = (long)rowBytes * height;
            // A slot is reallocated only when it grows, so a run at a steady size allocates each
            // buffer once.
            if (_sizes[slot] < count)
            {
                if (_buffers[slot] != IntPtr.Zero) NativeMemory.Free((void*)_buffers[slot]);
                // Both fields are cleared before Alloc so that, if it throws, the slot records no
                // buffer instead of a freed one.
                _buffers[slot] = IntPtr.Zero;
                _sizes[slot] = 0;
                _buffers[slot] = (IntPtr)NativeMemory.Alloc((nuint)count);
                _sizes[slot] = count;
            }

            var target = (byte*)_buffers[slot];
            var source = (byte*)data;
            for (var y = 0; y < height; y++)
                Buffer.MemoryCopy(source + y * (long)stride, target + y * (long)rowBytes, rowBytes, rowBytes);

            var frame = new NDIlib.video_frame_v2_t
            {
                xres = width,
                yres = height,
                FourCC = fourCC,
                frame_rate_N = fpsN,
                frame_rate_D = fpsD,
                picture_aspect_ratio = 0f,   // 0 ⇒ width : height
                frame_format_type = NDIlib.frame_format_type_e.frame_format_type_progressive,
                timecode = timecode,
                p_data = _buffers[slot],
                line_stride_in_bytes = rowBytes,
                p_metadata = IntPtr.Zero,
                timestamp = 0,
            };
            NDIlib.send_send_video_async_v2(_instance, ref frame);
            // The next frame uses the other buffer, leaving the one just handed over untouched
            // while the runtime may still be sending it.
            _next = slot ^ 1;
        }
    }

    /// <summary>
    /// Sets the source receivers switch to when this one goes away.
    /// <see langword="null"/> name and url clears it.
    /// </summary>
    public void SetFailover(string? sourceName, string? url = null)
    {
        lock (_lock)
        {
            if (_instance == IntPtr.Zero) return;
            // When both name and url are blank, the failover is cleared through the direct binding
            // with a null source.
            if (string.IsNullOrWhiteSpace(sourceName) && string.IsNullOrWhiteSpace(url))
            {
                ClearFailover(_instance, IntPtr.Zero);
                return;
            }

            // A blank part is passed as a null pointer rather than an empty string.
            var name = string.IsNullOrWhiteSpace(sourceName) ? IntPtr.Zero : UTF.StringToUtf8(sourceName);
            var address = string.IsNullOrWhiteSpace(url) ? IntPtr.Zero : UTF.StringToUtf8(url);
            try
            {
                var failover = new NDIlib.source_t { p_ndi_name = name, p_url_address = address };
                NDIlib.send_set_failover(_instance, ref failover);
            }
            finally
            {
                if (name != IntPtr.Zero) Marshal.FreeHGlobal(name);
                if (address != IntPtr.Zero) Marshal.FreeHGlobal(address);
            }
        }
    }

    // The wrapper's send_set_failover takes the source by reference; clearing the failover
    // needs a null source pointer, so the native entry point is bound directly here.
    [DllImport(Library, EntryPoint = "NDIlib_send_set_failover", CallingConvention = CallingConvention.Cdecl)]
    private static extern void ClearFailover(IntPtr instance, IntPtr noSource);

    public unsafe void Dispose()
    {
        lock (_lock)
        {
            if (_instance == IntPtr.Zero) return;
            NDIlib.send_destroy(_instance);
            _instance = IntPtr.Zero;
            // The buffers are freed only after send_destroy, when the runtime can no longer be
            // reading an in-flight frame.
            for (var i = 0; i < _buffers.Length; i++)
            {
                if (_buffers[i] != IntPtr.Zero) NativeMemory.Free((void*)_buffers[i]);
                _buffers[i] = IntPtr.Zero;
                _sizes[i] = 0;
            }
        }
    }
}
