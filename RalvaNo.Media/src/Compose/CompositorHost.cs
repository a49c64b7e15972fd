using RalvaNo.Media.Gpu;

namespace RalvaNo.Media.Compose;

/// <summary>
/// Holds the compositor of one output on the GPU (<see cref="D3DFrameCompositor"/>) while
/// <see cref="GpuDevice.Current"/> offers a device, else on the CPU (<see cref="FrameCompositor"/>).
/// A GPU fault drops to the CPU until the device changes; the compose calls then answer false.
/// </summary>
public sealed class CompositorHost : IDisposable
{
    private readonly Func<int, int, (int Width, int Height)>? _sizeForCanvas;
    private readonly int _width, _height;
    private int _generation;

    private CompositorHost(Func<int, int, (int Width, int Height)>? sizeForCanvas, int width, int height)
    {
        _sizeForCanvas = sizeForCanvas;
        _width = width;
        _height = height;
        _generation = GpuDevice.Generation;
        Current = Make(Usable(GpuDevice.Current));
    }

    /// <summary>Self-sizing: the canvas follows CompositeCanvas through the pixel-size callback.</summary>
    public static CompositorHost ForCanvas(Func<int, int, (int Width, int Height)> sizeForCanvas) => new(sizeForCanvas, 0, 0);

    /// <summary>Fixed size, project units 1:1 on pixels.</summary>
    public static CompositorHost Fixed(int width, int height) => new(null, width, height);

    public IFrameCompositor Current { get; private set; }

    public bool UsesGpu => Current is D3DFrameCompositor;

    /// <summary>
    /// Moves to the device <see cref="GpuDevice.Current"/> names now (or to the CPU without one).
    /// True when the compositor was replaced, so the caller recomposes.
    /// </summary>
    public bool Follow()
    {
        var generation = GpuDevice.Generation;
        var onGpu = (Current as D3DFrameCompositor)?.Device;
        if (generation == _generation && onGpu is not { IsFailed: true }) return false;
        _generation = generation;
        var gpu = Usable(GpuDevice.Current);
        if (ReferenceEquals(gpu, onGpu)) return false;
        Replace(gpu);
        return true;
    }

    /// <summary>True when the canvas was resized, or the GPU failed at it and the CPU took over.</summary>
    public bool EnsureSize()
    {
        try { return Current.EnsureSize(); }
        catch (Exception ex) when (Current is D3DFrameCompositor)
        {
            Fault(ex);
            return true;
        }
    }

    public bool Compose(ReadOnlySpan<LayerInput> layers, double blackOpacity)
    {
        try { Current.Compose(layers, blackOpacity); return true; }
        catch (Exception ex) { Fault(ex); return false; }
    }

    public bool ComposeMix(ReadOnlySpan<LayerInput> outgoing, ReadOnlySpan<LayerInput> incoming, double mix, double blackOpacity)
    {
        try { Current.ComposeMix(outgoing, incoming, mix, blackOpacity); return true; }
        catch (Exception ex) { Fault(ex); return false; }
    }

    public bool ComposeGroups(ReadOnlySpan<LayerInput> layers, ReadOnlySpan<LayerGroup> groups, double blackOpacity)
    {
        try { Current.ComposeGroups(layers, groups, blackOpacity); return true; }
        catch (Exception ex) { Fault(ex); return false; }
    }

    /// <summary>Reports the error; a GPU compositor is replaced by the CPU one and its device is marked failed.</summary>
    private void Fault(Exception error)
    {
        if (Current is not D3DFrameCompositor gpu)
        {
            FrameErrors.Report("compositor (CPU)", error);
            return;
        }
        // Every GPU error fails the device, as ProgramCompositor.Deliver does: a device left current
        // keeps the decoders making GPU-only frames that the CPU compositor cannot read.
        gpu.Device.Fail(error);
        Replace(null);
    }

    private void Replace(GpuDevice? gpu)
    {
        var old = Current;
        Current = Make(gpu);
        try { old.Dispose(); } catch { }
    }

    private static GpuDevice? Usable(GpuDevice? gpu) => gpu is { IsFailed: false } ? gpu : null;

    private IFrameCompositor Make(GpuDevice? gpu)
    {
        if (gpu is not null)
        {
            try
            {
                return _sizeForCanvas is null
                    ? new D3DFrameCompositor(gpu, _width, _height)
                    : new D3DFrameCompositor(gpu, _sizeForCanvas);
            }
            catch (Exception ex)
            {
                // The device refused the targets: this output stays on the CPU.
                if (gpu.IsLost(ex)) gpu.Fail(ex);
                else FrameErrors.Report("compositor (GPU)", ex);
            }
        }
        return _sizeForCanvas is null ? new FrameCompositor(_width, _height) : new FrameCompositor(_sizeForCanvas);
    }

    public void Dispose() => Current.Dispose();
}
