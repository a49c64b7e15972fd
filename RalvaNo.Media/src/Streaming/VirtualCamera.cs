using System.IO.MemoryMappedFiles;
using Flyleaf.FFmpeg;
using RalvaNo.Core.Models;
using RalvaNo.Media.Compose;
using static Flyleaf.FFmpeg.Raw;

namespace RalvaNo.Media.Streaming;

/// <summary>
/// Entrega o programa ao driver da câmera virtual por memória compartilhada
/// (<see cref="SharedName"/>): um cabeçalho e o último quadro BGRA, encaixado em no máximo 1920.
/// O driver marca no cabeçalho a hora da última leitura, e é por ela que <see cref="InUse"/>
/// sabe se algum programa está com a câmera aberta. Sem driver instalado nada é aberto.
/// </summary>
public sealed class VirtualCamera : IDisposable
{
    public const string SharedName = @"Local\RalvaNoVirtualCamera";
    private const int MaxWidth = 1920, MaxHeight = 1920;
    // Header: magic, width, height, stride (int32 each), frame index (int64, -1 when off),
    // reader's last read in UTC ticks (int64, written by the driver).
    private const int Magic = 0x4D435652;   // "RVCM"
    private const long IndexAt = 16, ReaderAt = 24, PixelsAt = 64;

    private readonly object _gate = new();
    private readonly MemoryMappedFile? _map;
    private MemoryMappedViewAccessor? _view;
    private readonly IDisposable? _subscription;
    private (int Width, int Height) _size;
    private unsafe SwsContext* _sws;      // quadro maior que o máximo → encaixado (cacheado)
    private byte[] _scaled = [];

    public VirtualCamera(ProgramCompositor compositor)
    {
        if (!VirtualCameraDriver.IsInstalled) return;
        _map = MemoryMappedFile.CreateOrOpen(SharedName, PixelsAt + (long)MaxWidth * MaxHeight * 4);
        _view = _map.CreateViewAccessor();
        _view.Write(0, Magic);
        _view.Write(IndexAt, -1L);
        _subscription = compositor.SubscribeDisplay(OnFrame, MaxWidth);
    }

    /// <summary>O tamanho do último quadro entregue (0 × 0 antes do primeiro).</summary>
    public (int Width, int Height) Size { get { lock (_gate) return _size; } }

    /// <summary>Algum programa leu um quadro nos últimos 2 s.</summary>
    public bool InUse
    {
        get
        {
            lock (_gate)
                return _view != null && DateTime.UtcNow.Ticks - _view.ReadInt64(ReaderAt) < TimeSpan.TicksPerSecond * 2;
        }
    }

    /// <summary>O tamanho entregue ao driver: o do quadro, ou encaixado em 1920 × 1920 quando passa.</summary>
    internal static (int Width, int Height) FrameSize(int width, int height)
        => width <= MaxWidth && height <= MaxHeight ? (width, height) : CompositeCanvas.FitInto(MaxWidth, MaxHeight, width, height);

    private unsafe void OnFrame(byte[] bgra, int w, int h, int stride, long index)
    {
        if (stride * h > bgra.Length) return;
        lock (_gate)
        {
            if (_view == null) return;
            var (fw, fh) = FrameSize(w, h);
            if (fw != w || fh != h)
            {
                // Maior que o máximo (o display pedido por outro assinante): reduz em vez de descartar.
                _sws = sws_getCachedContext(_sws, w, h, AVPixelFormat.Bgra, fw, fh, AVPixelFormat.Bgra, SwsFlags.Bilinear, null, null, null);
                if (_sws == null) return;
                if (_scaled.Length != fw * fh * 4) _scaled = new byte[fw * fh * 4];
                fixed (byte* src = bgra, dst = _scaled)
                {
                    var srcData = stackalloc byte*[4]; var srcStride = stackalloc int[4];
                    var dstData = stackalloc byte*[4]; var dstStride = stackalloc int[4];
                    *srcData = src; *srcStride = stride; *dstData = dst; *dstStride = fw * 4;
                    sws_scale(_sws, srcData, srcStride, 0, h, dstData, dstStride);
                }
                (bgra, w, h, stride) = (_scaled, fw, fh, fw * 4);
            }
            _view.Write(4, w);
            _view.Write(8, h);
            _view.Write(12, stride);
            _view.WriteArray(PixelsAt, bgra, 0, stride * h);
            // The index goes last: the driver takes a new index as a complete frame.
            _view.Write(IndexAt, index);
            _size = (w, h);
        }
    }

    public void Dispose()
    {
        _subscription?.Dispose();
        lock (_gate)
        {
            _view?.Write(IndexAt, -1L);
            _view?.Dispose();
            _view = null;
            _map?.Dispose();
            unsafe { if (_sws != null) sws_freeContext(_sws); _sws = null; }
        }
    }
}
