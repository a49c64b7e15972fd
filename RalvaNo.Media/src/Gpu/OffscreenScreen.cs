/*
 * Draws a screen's layout of one frame slot on a shared GPU into a BGRA render target, can add a
 * sweep on top, and reads the picture back into caller memory either as BGRA or after packing it
 * to half-width UYVY. Both render methods follow the same order: validate, take the instance lock
 * and then the device lock, ensure targets, draw, copy into a staging texture and submit. They
 * then release the device lock, wait for the GPU, map the staging texture and copy it row by row.
 * Targets are rebuilt only when the size changes, and the slice plan is cached on its inputs.
 * Dispose takes the same instance lock as rendering.
 */
using System.Windows;
using Vortice.Direct3D11;
using Vortice.DXGI;
using MapFlags = Vortice.Direct3D11.MapFlags;

namespace RalvaNo.Media.Gpu;

/// <summary>
/// Renders a screen's composition off screen: the layout drawn on the GPU into a texture, copied into staging
/// memory and read back into the caller's buffer, as BGRA or as packed UYVY. Each render waits for the GPU to
/// finish its work before the rows are copied.
/// </summary>
public sealed class OffscreenScreen : IDisposable
{
    private readonly GpuDevice _gpu;
    /// <summary>
    /// _target is drawn into and also read by Pack; _staging is the CPU-readable copy for BGRA;
    /// _packed and _packedStaging are the half-width UYVY pair.
    /// </summary>
    private ID3D11Texture2D? _target, _staging, _packed, _packedStaging;
    private ID3D11RenderTargetView? _targetView, _packedView;
    private ID3D11ShaderResourceView? _targetRead;
    /// <summary>
    /// Event query ended at each submit; WaitForGpu polls it when the mark wait does not finish the
    /// job.
    /// </summary>
    private ID3D11Query? _done;
    /// <summary>
    /// Value of _gpu.Mark() at the last submit; 0 makes WaitForGpu go straight to polling.
    /// </summary>
    private ulong _mark;
    private int _width, _height;
    private RalvaNo.Core.Models.ScreenPlan? _plan;
    /// <summary>
    /// The inputs the cached _plan was built from, compared as one tuple.
    /// </summary>
    private (RalvaNo.Core.Models.ScreenLayout layout, int canvasW, int canvasH, int w, int h) _planKey;
    private bool _disposed;
    private readonly ManualResetEvent _wake = new(false);
    /// <summary>
    /// Outer lock: it is always taken before _gpu.Sync and held across the wait and the readback.
    /// </summary>
    private readonly object _renderSync = new();

    public OffscreenScreen(GpuDevice gpu)
    {
        _gpu = gpu;
    }

    /// <summary>The GPU the frames render on.</summary>
    public GpuDevice Device => _gpu;

    /// <summary>
    /// Zero or negative width, NaN or infinite seconds give (0, 0). Otherwise the position and
    /// width come from ScreenPainter.
    /// </summary>
    public static (int X, int Width) SweepAt(int width, double seconds) =>
        width <= 0 || !double.IsFinite(seconds)
            ? (0, 0)
            : (ScreenPainter.SweepX(width, seconds), ScreenPainter.SweepWidth(width));

    /// <summary>Renders BGRA into the caller's memory; false when the source holds no frame.</summary>
    public unsafe bool RenderBgra(RalvaNo.Media.Video.FrameSlot? source, RalvaNo.Core.Models.ScreenLayout? layout, int width,
        int height, IntPtr destination, int stride, int canvasWidth = 0, int canvasHeight = 0,
        double sweepSeconds = double.NaN)
    {
        // Row bytes are computed as long; at width 1920 the stride must be at least 7680.
        Check(width, height, destination, stride, width * 4L);
        bool drew;
        lock (_renderSync)
        {
            // The device lock covers only recording and submitting commands and is released before
            // the wait, so others can use the device meanwhile.
            lock (_gpu.Sync)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                EnsureTargets(width, height, packed: false);
                drew = DrawScreen(source, layout, width, height, canvasWidth, canvasHeight);
                DrawSweep(width, height, sweepSeconds);
                _gpu.Context.CopyResource(_staging!, _target!);
                Submit();
            }
            // The wait and copy stay under _renderSync, so no other render on this instance can
            // overwrite the staging texture before its rows are read.
            WaitForGpu();
            CopyRows(_staging!, height, (byte*)destination, stride, width * 4);
        }
        return drew;
    }

    /// <summary>Renders UYVY (4:2:2) into the caller's memory.</summary>
    public unsafe bool RenderUyvy(RalvaNo.Media.Video.FrameSlot? source, RalvaNo.Core.Models.ScreenLayout? layout, int width,
        int height, IntPtr destination, int stride, int matrix = 1,
        int canvasWidth = 0, int canvasHeight = 0, double sweepSeconds = double.NaN)
    {
        // Each packed texel holds two pixels, so an odd width such as 1921 is refused instead of
        // losing its last column.
        if ((width & 1) != 0)
            throw new ArgumentOutOfRangeException(nameof(width), width, "UYVY: a largura precisa ser par.");
        // UYVY takes 2 bytes per pixel: 1920 pixels need 3840 bytes per row.
        Check(width, height, destination, stride, width * 2L);
        bool drew;
        lock (_renderSync)
        {
            lock (_gpu.Sync)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                EnsureTargets(width, height, packed: true);
                drew = DrawScreen(source, layout, width, height, canvasWidth, canvasHeight);
                DrawSweep(width, height, sweepSeconds);
                // Pack reads the finished BGRA target, so it must come after the screen and the
                // sweep are drawn.
                Pack(width, height, matrix);
                _gpu.Context.CopyResource(_packedStaging!, _packed!);
                Submit();
            }
            WaitForGpu();
            CopyRows(_packedStaging!, height, (byte*)destination, stride, width * 2);
        }
        return drew;
    }

    private static void Check(int width, int height, IntPtr destination, int stride, long rowBytes)
    {
        // Both sizes must lie between 2 and 16384; the error names width either way.
        if (width < 2 || height < 2 || width > 16384 || height > 16384)
            throw new ArgumentOutOfRangeException(nameof(width), $"Tamanho de tela inválido: {width} × {height}.");
        if (destination == IntPtr.Zero) throw new ArgumentNullException(nameof(destination));
        if (stride < rowBytes)
            throw new ArgumentOutOfRangeException(nameof(stride), stride, "Menos bytes por linha do que a largura pede.");
    }

    /// <summary>
    /// A size change releases everything, including the packed pair and staging, and rebuilds the
    /// target. The packed pair and the BGRA staging are created only when their path first runs, so
    /// an instance used both ways holds both. The query survives Release.
    /// </summary>
    private void EnsureTargets(int width, int height, bool packed)
    {
        ID3D11Device device = _gpu.Device;
        if (_target == null || width != _width || height != _height)
        {
            Release();
            _target = device.CreateTexture2D(Format.B8G8R8A8_UNorm, (uint)width, (uint)height, 1, 1,
                null, BindFlags.ShaderResource | BindFlags.RenderTarget);
            _targetView = device.CreateRenderTargetView(_target);
            _targetRead = device.CreateShaderResourceView(_target);
            _width = width;
            _height = height;
        }
        _done ??= device.CreateQuery(QueryType.Event);
        if (packed)
        {
            if (_packed != null) return;
            _packed = device.CreateTexture2D(Format.R8G8B8A8_UNorm, (uint)(width / 2), (uint)height, 1, 1,
                null, BindFlags.RenderTarget);
            _packedView = device.CreateRenderTargetView(_packed);
            _packedStaging = device.CreateTexture2D(Format.R8G8B8A8_UNorm, (uint)(width / 2), (uint)height, 1, 1,
                null, BindFlags.None, ResourceOptionFlags.None, ResourceUsage.Staging,
                CpuAccessFlags.Read);
            return;
        }
        _staging ??= device.CreateTexture2D(Format.B8G8R8A8_UNorm, (uint)width, (uint)height, 1, 1,
            null, BindFlags.None, ResourceOptionFlags.None, ResourceUsage.Staging,
            CpuAccessFlags.Read);
    }

    /// <summary>The screen's layout fit into the canvas and the destination frame, the plan cached while both hold.</summary>
    private bool DrawScreen(RalvaNo.Media.Video.FrameSlot? source, RalvaNo.Core.Models.ScreenLayout? layout,
        int width, int height, int canvasWidth, int canvasHeight)
    {
        // The canvas is the given size when both parts are positive, otherwise the texture's own
        // size. Without a texture the plan is null but Draw still runs, and the method returns
        // false.
        SlotTexture? texture = _gpu.Textures.Get(source);
        bool whole = canvasWidth > 0 && canvasHeight > 0;
        int canvasW = whole ? canvasWidth : texture?.Width ?? 0;
        int canvasH = whole ? canvasHeight : texture?.Height ?? 0;
        RalvaNo.Core.Models.ScreenPlan? plan = texture == null ? null
            : PlanFor(layout, canvasW, canvasH, width, height);
        ScreenPainter.Draw(_gpu, _targetView!, texture, plan, width, height, canvasW, canvasH);
        return texture != null;
    }

    /// <summary>Draws the sweep at the given second, when one is given.</summary>
    private void DrawSweep(int width, int height, double seconds)
    {
        // The NaN default, or any other non-finite value, skips the sweep. The target is bound
        // again before the sweep is drawn.
        if (!double.IsFinite(seconds)) return;
        GpuPainter.Begin(_gpu, width, height);
        _gpu.Context.OMSetRenderTargets(_targetView);
        ScreenPainter.DrawSweep(_gpu, width, height, seconds);
        GpuPainter.End(_gpu);
    }

    /// <summary>
    /// The plan is rebuilt whenever any of the five inputs differs. Release also clears it, so a
    /// size change always replans.
    /// </summary>
    private RalvaNo.Core.Models.ScreenPlan? PlanFor(RalvaNo.Core.Models.ScreenLayout? layout, int canvasW, int canvasH,
        int w, int h)
    {
        var key = (layout, canvasW, canvasH, w, h);
        if (_plan == null || _planKey != key)
        {
            _plan = RalvaNo.Core.Models.SliceMath.Plan(layout, canvasW, canvasH, w, h);
            _planKey = key;
        }
        return _plan;
    }

    /// <summary>Packs the target into the half-width target, two pixels a texel in UYVY order.</summary>
    private void Pack(int width, int height, int matrix)
    {
        // The viewport is half width, and no blending is used so packed values overwrite the
        // target. Dst (-1, 1, 1, -1) spans the whole target in clip space. With the point sampler
        // and TapStep 0.5/width at width 1920, texel i centred at u = (2i+1)/1920 reads the
        // centres of pixels 2i and 2i+1.
        ID3D11DeviceContext context = _gpu.Context;
        GpuPainter.Begin(_gpu, width / 2, height);
        context.OMSetBlendState(_gpu.NoBlend);
        context.OMSetRenderTargets(_packedView);
        context.PSSetShader(_gpu.Shaders.ToUyvy);
        context.PSSetShaderResource(0, _targetRead);
        context.PSSetSampler(0, _gpu.Point);
        _gpu.SetUniforms(new LayerUniforms
        {
            Dst = new System.Numerics.Vector4(-1, 1, 1, -1),
            Uv = new System.Numerics.Vector4(0, 0, 1, 1),
            Clamp = new System.Numerics.Vector4(0, 0, 1, 1),
            ColorMatrix = matrix == 1 ? 1 : 0,
            TapStep = new System.Numerics.Vector2(0.5f / width, 0)
        });
        context.Draw(4, 0);
        GpuPainter.End(_gpu);
        // Restores the premultiplied blend state that the pack replaced.
        context.OMSetBlendState(_gpu.PremultipliedBlend);
    }

    private void Submit()
    {
        ID3D11DeviceContext context = _gpu.Context;
        // Unbinding the render target leaves _target free to be bound as a shader resource by the
        // next Pack.
        context.OMSetRenderTargets((ID3D11RenderTargetView?)null, null);
        _mark = _gpu.Mark();
        // The query is ended after the mark is taken; Flush starts the GPU on the queued work
        // without waiting for it.
        context.End(_done!);
        context.Flush();
    }

    /// <summary>Waits for this frame's work, on the wake event, then by polling the query.</summary>
    private void WaitForGpu()
    {
        // The fast path waits on the mark with the wake event, passing 250 to WaitFor; if that
        // returns false, polling takes over.
        if (_mark != 0 && _gpu.WaitFor(_mark, _wake, 250))
            return;
        int spins = 0;
        while (true)
        {
            bool ready;
            // The shared context is queried under the device lock. DoNotFlush is used because
            // Submit already flushed.
            lock (_gpu.Sync) ready = _gpu.Context.IsDataAvailable(_done!, AsyncGetDataFlags.DoNotFlush);
            if (ready) return;
            // The first 49 polls yield and later ones sleep 1 ms. After 4000 polls the method
            // returns whether or not the query has signalled.
            if (++spins > 4000) return;
            if (spins < 50) Thread.Yield();
            else Thread.Sleep(1);
        }
    }

    private unsafe void CopyRows(ID3D11Texture2D staging, int rows, byte* destination, int stride, int rowBytes)
    {
        MappedSubresource mapped;
        // Map and Unmap run under the device lock because the context is shared. The copy between
        // them runs without it.
        lock (_gpu.Sync) mapped = _gpu.Context.Map(staging, 0, MapMode.Read, MapFlags.None);
        try
        {
            byte* source = (byte*)mapped.DataPointer;
            // Rows are read at RowPitch, which may be larger than rowBytes, and written at the
            // caller's stride. Offsets are computed as long, since 16384 rows times a large stride
            // overflow int.
            for (int y = 0; y < rows; y++)
                Buffer.MemoryCopy(source + y * (long)mapped.RowPitch, destination + (long)y * stride,
                    rowBytes, rowBytes);
        }
        finally
        {
            lock (_gpu.Sync) _gpu.Context.Unmap(staging, 0);
        }
    }

    /// <summary>
    /// Views are released before their textures. Nulling the fields makes EnsureTargets' null
    /// checks and ??= recreate them.
    /// </summary>
    private void Release()
    {
        _packedView?.Dispose();
        _packed?.Dispose();
        _packedStaging?.Dispose();
        _targetRead?.Dispose();
        _targetView?.Dispose();
        _target?.Dispose();
        _staging?.Dispose();
        _packedView = null;
        _packed = null;
        _packedStaging = null;
        _targetRead = null;
        _targetView = null;
        _target = null;
        _staging = null;
        _plan = null;
    }

    public void Dispose()
    {
        // Releasing the textures under the render lock and the device lock keeps them from being
        // freed while another thread is rendering with this instance.
        lock (_renderSync)
        {
            // A second Dispose returns at once. The wake event is disposed after the device lock
            // but still under the render lock.
            if (_disposed) return;
            lock (_gpu.Sync)
            {
                _disposed = true;
                Release();
                _done?.Dispose();
                _done = null;
            }
            _wake.Dispose();
        }
    }
}
