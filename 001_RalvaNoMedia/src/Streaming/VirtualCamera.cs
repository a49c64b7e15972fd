using System.IO.MemoryMappedFiles;
using RalvaNo.Media.Compose;

namespace RalvaNo.Media.Streaming;

/// <summary>
/// Entrega o programa ao driver da câmera virtual por memória compartilhada
/// (<see cref="SharedName"/>): um cabeçalho e o último quadro BGRA, no máximo 1920 de largura.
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

    private void OnFrame(byte[] bgra, int w, int h, int stride, long index)
    {
        if (w > MaxWidth || h > MaxHeight || stride * h > bgra.Length) return;
        lock (_gate)
        {
            if (_view == null) return;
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
        }
    }
}
