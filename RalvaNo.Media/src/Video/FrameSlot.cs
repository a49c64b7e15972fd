using System.Runtime.InteropServices;
using Flyleaf.FFmpeg;
using RalvaNo.Core.Models;
using RalvaNo.Media.Gpu;

namespace RalvaNo.Media.Video;

/// <summary>
/// Formato do que está num slot. BGRA packed é o único que o restante do código
/// lê/compõe; os outros são entregues como planos pelo leitor raw.
/// </summary>
public enum FramePixels
{
    /// <summary>B,G,R,x (ou BGRA) em memória.</summary>
    Bgra,
    /// <summary>Y + U + V em 3 planos (yuv420p do libavformat).</summary>
    I420,
    /// <summary>Y + UV intercalado (NV12, saída de hwaccel).</summary>
    Nv12,
    /// <summary>UYVY: 4 bytes por 2 pixels, ordem U Y0 V Y1. 4:2:2.</summary>
    Uyvy,
    /// <summary>YUYV: 4 bytes por 2 pixels, ordem Y0 U Y1 V. 4:2:2.</summary>
    Yuyv,
    /// <summary>Frame de GPU: textures DXGI compartilhados com fallback na CPU.</summary>
    Gpu,
}

/// <summary>
/// Matriz/range da conversão YUV→RGB de um frame. Matriz 0 = BT.601,
/// 1 = BT.709, 2 = BT.2020.
/// </summary>
public readonly record struct YuvColor(int Matrix, bool FullRange)
{
    /// <summary>
    /// Unknown or unspecified color spaces fall back by height: 720 rows and up use BT.709, smaller
    /// use BT.601.
    /// </summary>
    public static YuvColor Of(AVColorSpace space, AVColorRange range, int height, bool jpegFormat) => new(
        space switch
        {
            AVColorSpace.Bt709 => 1,
            AVColorSpace.Bt2020Ncl or AVColorSpace.Bt2020Cl => 2,
            AVColorSpace.Bt470bg or AVColorSpace.Smpte170m or AVColorSpace.Smpte240m or AVColorSpace.Fcc => 0,
            _ => height >= 720 ? 1 : 0,
        },
        FullRange: range == AVColorRange.Jpeg || jpegFormat);

    /// <summary>sws_getCoefficients aceita o mesmo SWS_CS_* do enum.</summary>
    internal int SwsColorspace => Matrix switch
    {
        1 => (int)AVColorSpace.Bt709,
        2 => (int)AVColorSpace.Bt2020Ncl,
        _ => (int)AVColorSpace.Bt470bg,
    };
}

/// <summary>
/// Um sinal de vídeo: o decoder escreve, a composição lê. Compartilhado
/// para que vários consumidores usem o mesmo decode.
/// </summary>
public sealed partial class FrameSlot
{
    /// <summary>
    /// Size of the edit history ring; ChangedSince can only answer for at most this many versions
    /// back.
    /// </summary>
    private const int EditsKept = 16;

    /// <summary>
    /// Shared across all slots so each Id is unique in the process.
    /// </summary>
    private static long s_lastId;

    /// <summary>Identificador único deste slot.</summary>
    public long Id { get; } = Interlocked.Increment(ref s_lastId);

    private readonly object _lock = new();

    // CPU: um buffer reutilizado entre frames. GPU: o frame em VRAM.
    private byte[] _buffer;
    private int _w, _h, _stride;
    private int _chromaStride;
    private bool _hasAlpha;
    // Formato dos bytes guardados em _buffer.
    private FramePixels _pixels;
    private YuvColor _color;

    private GpuFrame _gpu;

    private long _version;
    public long Version => Volatile.Read(in _version);

    // Cópia BGRA convertida do YUV, válida para a versão _bgraVersion.
    private byte[] _bgra;
    /// <summary>
    /// -1 never matches a real version, so the first conversion always runs.
    /// </summary>
    private long _bgraVersion = -1;
    private unsafe SwsContext* _sws;
    private int _waiters;

    public bool HasFrame => _buffer != null || _gpu != null;
    public int Width => _w;
    public int Height => _h;

    /// <summary>Avança a versão, guarda as regiões alteradas e acorda quem espera.</summary>
    private void Bump(PixelRect[] changed = null)
    {
        // Versions start at 1 after the first write; ChangedSince treats anything below 1 as
        // unknown.
        _version++;
        // o diff dos últimos frames
        _edits[_version % EditsKept] = (_version, changed);
        // Only pulses when someone is blocked in WaitForChange, saving the call on every frame
        // otherwise.
        if (_waiters > 0) Monitor.PulseAll(_lock);
    }

    private readonly (long Version, PixelRect[] Changed)[] _edits = new (long, PixelRect[])[EditsKept];

    /// <summary>Espera até que a versão mude ou o tempo acabe.</summary>
    public bool WaitForChange(long version, int milliseconds)
    {
        lock (_lock)
        {
            // Checked under the lock before waiting, so a change made between the caller's read
            // and this call is not missed.
            if (_version != version) return true;
            _waiters++;
            try { Monitor.Wait(_lock, milliseconds); }
            finally { _waiters--; }
            // false means the wait timed out with no new frame.
            return _version != version;
        }
    }

    public FramePixels Pixels => _pixels;

    /// <summary>Copia um frame BGRA top-down para o slot.</summary>
    public void Write(nint src, int width, int height, int stride, bool hasAlpha = false)
    {
        // stride times height; the source must hold that many bytes, and the buffer only grows,
        // never shrinks.
        var size = stride * height;
        lock (_lock)
        {
            if (_buffer == null || _buffer.Length < size) _buffer = new byte[size];
            SetBgra(width, height, stride, hasAlpha);
            Marshal.Copy(src, _buffer, 0, size);
            Bump();
        }
    }

    public void Write(byte[] src, int width, int height, int stride, bool hasAlpha = false)
    {
        var size = stride * height;
        lock (_lock)
        {
            if (_buffer == null || _buffer.Length < size) _buffer = new byte[size];
            SetBgra(width, height, stride, hasAlpha);
            Buffer.BlockCopy(src, 0, _buffer, 0, size);
            Bump();
        }
    }

    /// <summary>
    /// Edita os texels BGRA do buffer corrente em lugar (sem realocar) e
    /// publica uma nova versão com as regiões alteradas.
    /// </summary>
    /// <returns>false quando o slot não guarda um frame BGRA com esse tamanho.</returns>
    public unsafe bool EditBgra(int width, int height, IReadOnlyList<PixelRect> changed, BgraEditor edit)
    {
        lock (_lock)
        {
            // Returns false when the slot holds YUV, GPU or a different size, so the editor never
            // writes outside the buffer.
            if (_buffer == null || _pixels != FramePixels.Bgra || _w != width || _h != height)
                return false;
            fixed (byte* d = _buffer) edit((nint)d, _stride);
            // Copies the list so later changes by the caller do not alter the stored history.
            Bump(changed.ToArray());
            return true;
        }
    }

    private void SetBgra(int width, int height, int stride, bool hasAlpha)
    {
        _w = width; _h = height; _stride = stride; _hasAlpha = hasAlpha;
        _pixels = FramePixels.Bgra;
        // Dropping the GPU frame makes GpuFrame return null once CPU pixels are written.
        _gpu = null;
    }

    /// <summary>
    /// Copia os planos de um frame I420 ou NV12 para o buffer do slot, sem
    /// conversão YUV→RGB.
    /// </summary>
    public unsafe void WriteYuv(
        FramePixels pixels, nint y, int yStride,
        nint u, int uStride, nint v, int vStride,
        int width, int height, YuvColor color)
    {
        // Only the two planar layouts are accepted; other values or empty sizes are ignored with
        // no new version.
        if (pixels is not (FramePixels.I420 or FramePixels.Nv12) || width <= 0 || height <= 0) return;
        // Chroma is rounded up for odd sizes: a 1921x1081 frame gives 961x541 chroma.
        var chromaW = (width + 1) / 2;
        var chromaH = (height + 1) / 2;
        // NV12 holds U and V pairs in one plane, so its row is twice the chroma width.
        var chromaStride = pixels == FramePixels.I420 ? chromaW : chromaW * 2;
        // Planes are packed with no padding. 1920x1080 I420 gives 2073600 luma plus 2 x 960 x 540
        // chroma = 3110400 bytes.
        int ySize = width * height, size = ySize + chromaStride * chromaH * (pixels == FramePixels.I420 ? 2 : 1);
        var taken = false;
        try
        {
            Monitor.Enter(_lock, ref taken);
            if (_buffer == null || _buffer.Length < size) _buffer = new byte[size];
            fixed (byte* dst = _buffer)
            {
                // NV12 leva o UV intercalado num único plano.
                CopyPlane((byte*)y, yStride, dst, width, width, height);
                CopyPlane((byte*)u, uStride, dst + ySize, chromaStride, chromaStride, chromaH);
                if (pixels == FramePixels.I420)
                    CopyPlane((byte*)v, vStride, dst + ySize + chromaW * chromaH, chromaW, chromaW, chromaH);
            }
            // Luma stride equals the width here because CopyPlane wrote the rows tightly packed.
            _w = width; _h = height; _stride = width; _chromaStride = chromaStride;
            _hasAlpha = false; _pixels = pixels; _color = color;
            _gpu = null;
            Bump();
        }
        finally { if (taken) Monitor.Exit(_lock); }
    }

    /// <summary>
    /// Copia um frame 4:2:2 packed (UYVY ou YUYV) para o buffer do slot, sem
    /// conversão YUV→RGB. A largura tem de ser par.
    /// </summary>
    public unsafe void WritePacked(
        FramePixels pixels, nint src, int stride,
        int width, int height, YuvColor color)
    {
        // Odd widths are rejected because every 4 bytes carry 2 pixels.
        if (pixels is not (FramePixels.Uyvy or FramePixels.Yuyv) || width <= 0 || height <= 0 || (width & 1) != 0)
            return;
        // 2 bytes per pixel: 1920 wide gives 3840 bytes per row.
        var rowBytes = width * 2;
        int size = rowBytes * height;
        var taken = false;
        try
        {
            Monitor.Enter(_lock, ref taken);
            if (_buffer == null || _buffer.Length < size) _buffer = new byte[size];
            fixed (byte* dst = _buffer) CopyPlane((byte*)src, stride, dst, rowBytes, rowBytes, height);
            // Chroma stride 0 marks a single-plane packed layout for raw readers.
            _w = width; _h = height; _stride = rowBytes; _chromaStride = 0;
            _hasAlpha = false; _pixels = pixels; _color = color;
            _gpu = null;
            Bump();
        }
        finally { if (taken) Monitor.Exit(_lock); }
    }

    private static unsafe void CopyPlane(byte* src, int srcStride, byte* dst, int dstStride, int rowBytes, int rows)
    {
        for (var row = 0; row < rows; row++)
            Buffer.MemoryCopy(src + (long)row * srcStride, dst + (long)row * dstStride, rowBytes, rowBytes);
    }

    /// <summary>Publica um frame que vive em VRAM.</summary>
    public void WriteGpu(GpuFrame frame)
    {
        lock (_lock)
        {
            // _buffer is kept, so a later switch back to CPU pixels can reuse it without
            // allocating.
            _gpu = frame;
            _w = frame.Width;
            _h = frame.Height;
            _hasAlpha = frame.HasAlpha;
            _pixels = FramePixels.Gpu;
            Bump();
        }
    }

    /// <summary>
    /// O frame de GPU corrente, ou null quando o slot guarda um frame de CPU.
    /// </summary>
    public GpuFrame GpuFrame
    {
        get { lock (_lock) return _pixels == FramePixels.Gpu ? _gpu : null; }
    }

    /// <summary>
    /// Entrega o frame corrente em BGRA ao leitor; frames YUV são convertidos antes.
    /// </summary>
    /// <returns>false quando não há frame de CPU.</returns>
    public unsafe bool Read(FrameReader reader)
    {
        lock (_lock)
        {
            // GPU-only slots still need _buffer for this path; without a CPU buffer nothing is
            // delivered.
            if (_buffer == null) return false;
            switch (_pixels)
            {
                case FramePixels.Bgra:
                    fixed (byte* p = _buffer) reader((nint)p, _w, _h, _stride, _hasAlpha);
                    return true;
                case FramePixels.I420 or FramePixels.Nv12 or FramePixels.Uyvy or FramePixels.Yuyv:
                    if (!ConvertYuv()) return false;
                    // The converted copy is always tightly packed, 4 bytes per pixel.
                    fixed (byte* p = _bgra) reader((nint)p, _w, _h, _w * 4, false);
                    return true;
                default:
                    return false;
            }
        }
    }

    /// <summary>
    /// Entrega os bytes do frame no formato em que estão guardados, sem conversão.
    /// </summary>
    internal unsafe bool ReadRaw(RawFrameReader reader)
    {
        lock (_lock)
        {
            // GPU frames have no raw CPU bytes to hand out.
            if (_buffer == null || _pixels == FramePixels.Gpu) return false;
            fixed (byte* p = _buffer)
                reader(_pixels, (nint)p, _w, _h, _stride, _chromaStride, _color, _hasAlpha);
            return true;
        }
    }

    /// <summary>
    /// Como <see cref="ReadRaw(RawFrameReader)"/>, mais a versão e as regiões
    /// alteradas desde <paramref name="since"/>.
    /// </summary>
    internal unsafe bool ReadRaw(long since, RawFrameChangesReader reader)
    {
        lock (_lock)
        {
            if (_buffer == null || _pixels == FramePixels.Gpu) return false;
            fixed (byte* p = _buffer)
                reader(_pixels, (nint)p, _w, _h, _stride, _chromaStride, _color, _hasAlpha,
                    _version, ChangedSince(since));
            return true;
        }
    }

    /// <summary>
    /// Regiões alteradas desde a versão dada; null quando o histórico não cobre
    /// esse intervalo ou algum frame foi trocado por inteiro.
    /// </summary>
    private List<PixelRect> ChangedSince(long since)
    {
        // Returns null when since is unknown, already current, or older than the ring holds;
        // callers must then treat the whole frame as changed.
        if (since < 1 || since >= _version || _version - since > EditsKept) return null;
        var changed = new List<PixelRect>();
        for (var f = since + 1; f <= _version; f++)
        {
            var (v, rects) = _edits[f % EditsKept];
            // A slot overwritten by a newer version, or a write with no regions (a full frame),
            // makes partial updates impossible.
            if (v != f || rects == null) return null;
            // Duplicate rectangles across versions are kept only once.
            foreach (var rect in rects) if (!changed.Contains(rect)) changed.Add(rect);
        }
        return changed;
    }

    /// <summary>Copia o frame corrente em BGRA para um buffer do chamador, convertendo YUV se preciso.</summary>
    /// <returns>false quando não há frame de CPU.</returns>
    public bool CopyTo(ref byte[] dst, out int width, out int height, out int stride)
    {
        lock (_lock)
        {
            // The out values are assigned before any early return, as C# requires.
            width = _w; height = _h; stride = _stride;
            if (_buffer == null) return false;
            byte[] src;
            switch (_pixels)
            {
                case FramePixels.Bgra:
                    src = _buffer;
                    break;
                case FramePixels.I420 or FramePixels.Nv12 or FramePixels.Uyvy or FramePixels.Yuyv:
                    if (!ConvertYuv()) return false;
                    src = _bgra;
                    // The converted frame has a packed stride, unlike the stored YUV stride.
                    stride = _w * 4;
                    break;
                default:
                    return false;
            }
            var size = stride * _h;
            if (dst == null || dst.Length < size) dst = new byte[size];
            Buffer.BlockCopy(src, 0, dst, 0, size);
            return true;
        }
    }

    unsafe ~FrameSlot()
    {
        // The scaler context is native memory, so the finalizer releases it when the slot is
        // collected.
        if (_sws != null) Raw.sws_freeContext(_sws);
    }

    /// <summary>Descarta o frame corrente.</summary>
    public void Clear()
    {
        lock (_lock)
        {
            _buffer = null;
            _gpu = null;
            // Resets to BGRA so readers do not see a stale GPU or YUV format with no buffer.
            _pixels = FramePixels.Bgra;
            Bump();
        }
    }
}
