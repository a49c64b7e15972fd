using System.Numerics;
using System.Runtime.CompilerServices;
using RalvaNo.Core.Models;
using RalvaNo.Media.Gpu;
using Vortice.Direct3D11;
using Vortice.DXGI;
using MapFlags = Vortice.Direct3D11.MapFlags;
using Vortice.Mathematics;

namespace RalvaNo.Media.Compose;

/// <summary>
/// O compositor das camadas na GPU (Direct3D 11), com leitura de volta em BGRA e em NV12.
/// </summary>
public sealed class D3DFrameCompositor : IFrameCompositor, IDisposable
{
    readonly GpuDevice _gpu;
    readonly Func<int, int, (int Width, int Height)>? _sizeForCanvas;

    ID3D11Texture2D? _target;
    ID3D11Texture2D? _staging;

    // Texturas da mistura: o frame A desenhado num dos buffers, o B no outro,
    // e a mistura entre os dois.
    ID3D11Texture2D? _scratchA, _scratchB;
    ID3D11RenderTargetView? _targetView, _viewA, _viewB;
    ID3D11ShaderResourceView? _targetRead, _readA, _readB;
    /// <summary>
    /// O sinal de que a GPU terminou o trabalho pedido (e a cópia para a staging, quando
    /// pedida) — colocado no fim da fila, e esperado depois.
    /// </summary>
    ID3D11Query? _done;
    /// <summary>A marca do último pedido, para <see cref="GpuDevice.WaitFor"/>.</summary>
    ulong _mark;

    // As conversões da leitura com escala e da leitura NV12.
    Pass? _scaled, _luma, _chroma;

    // A imagem inteira no tamanho do codificador, na leitura NV12 entre tamanhos diferentes.
    ID3D11Texture2D? _fit;
    ID3D11RenderTargetView? _fitView;
    ID3D11ShaderResourceView? _fitRead;
    int _fitWidth, _fitHeight;

    bool _disposed;

    readonly ManualResetEvent _wake = new(false);
    byte[] _scaledBytes = Array.Empty<byte>();

    /// <summary>
    /// LIGADO por padrão, para o programa e a pré-visualização. A multivisualização desliga —
    /// ninguém lê a cena inteira dali, e o trabalho por quadro cai.
    /// </summary>
    public bool ReadBackCanvas { get; set; } = true;

    public D3DFrameCompositor(GpuDevice gpu, Func<int, int, (int Width, int Height)> sizeForCanvas)
    {
        _gpu = gpu;
        _sizeForCanvas = sizeForCanvas;
        EnsureSize();
    }

    /// <summary>Tamanho fixo (testes).</summary>
    public D3DFrameCompositor(GpuDevice gpu, int width, int height)
    {
        _gpu = gpu;
        Resize(width, height, width, height);
    }

    public GpuDevice Device => _gpu;
    public int Width { get; private set; }
    public int Height { get; private set; }
    public int Stride { get; private set; }

    /// <summary>
    /// A zona gráfica na unidade em que as camadas dão as posições (CompositeCanvas).
    /// </summary>
    public double UnitsWidth { get; private set; }
    public double UnitsHeight { get; private set; }

    /// <summary>
    /// Os pixels do programa em RAM (BGRA), lidos da GPU a cada quadro quando
    /// <see cref="ReadBackCanvas"/> está ligado.
    /// </summary>
    public byte[] Canvas => _canvas ??= new byte[Stride * Height];

    /// <summary>Se o compositor já tem a imagem em RAM ou a staging da leitura.</summary>
    internal bool HoldsReadBack => _canvas != null || _staging != null;
    byte[]? _canvas;
    internal bool FailNext { get; set; }
    internal bool FailNextResize { get; set; }

    /// <summary>
    /// A saída dentro da memória de vídeo: a própria imagem do programa. Vale até o próximo quadro.
    /// </summary>
    public GpuFrame? OutputFrame { get; private set; }

    public bool EnsureSize()
    {
        if (_sizeForCanvas == null)
            return false;
        var current = CompositeCanvas.Current;
        // The canvas version is the only trigger. If the version is unchanged, nothing is resized,
        // even when the size function would now answer differently.
        if (current.Version == _canvasVersion)
            return false;
        // The version is recorded before the simulated failure. A later call with the same version
        // therefore returns false and does not retry the resize.
        _canvasVersion = current.Version;
        if (FailNextResize)
        {
            FailNextResize = false;
            throw new InvalidOperationException("Falha simulada ao criar a imagem na GPU (testes).");
        }

        var (width, height) = _sizeForCanvas(current.Width, current.Height);
        // Each side is at least 2 pixels, even if the size function returns 0 or a negative value.
        Resize(Math.Max(2, width), Math.Max(2, height), current.Width, current.Height);
        return true;
    }
    /// <summary>Última versão da zona gráfica vista.</summary>
    int _canvasVersion = -1;

    void Resize(int width, int height, double unitsWidth, double unitsHeight)
    {
        UnitsWidth = unitsWidth;
        UnitsHeight = unitsHeight;
        // The unit size is updated even when the pixel size is unchanged, because positions scale
        // by Width / UnitsWidth.
        if (width == Width && height == Height && _target is not null)
            return;
        Width = width;
        Height = height;
        Stride = width * 4;
        // Dropping the array makes Canvas allocate Stride × Height bytes again at the new size on
        // its next use.
        _canvas = null;

        lock (_gpu.Sync)
        {
            // Every size-dependent resource is released, so the scratch, staging, pass and fit
            // targets are recreated lazily at the new size.
            ReleaseTargets();
            var device = _gpu.Device;
            _target = device.CreateTexture2D(Format.B8G8R8A8_UNorm, (uint)width, (uint)height, 1, 1,
                null, BindFlags.RenderTarget | BindFlags.ShaderResource);
            _targetView = device.CreateRenderTargetView(_target);
            _targetRead = device.CreateShaderResourceView(_target);
            // The event query outlives resizes; only Dispose releases it.
            _done ??= device.CreateQuery(QueryType.Event);
            OutputFrame = GpuFrame.ForTarget(_gpu, _targetRead, width, height);
        }
    }

    /// <summary>
    /// Staging is created on first need at the current size, and ReleaseTargets nulls it on resize.
    /// </summary>
    ID3D11Texture2D EnsureStaging() => _staging ??= _gpu.Device.CreateTexture2D(Format.B8G8R8A8_UNorm,
        (uint)Width, (uint)Height, 1, 1, null, BindFlags.None, ResourceOptionFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read);

    void EnsureScratch()
    {
        // The pair is created together. A non-null _scratchA implies both scratch textures and
        // their views exist at the current size.
        if (_scratchA is not null)
            return;
        var device = _gpu.Device;
        _scratchA = device.CreateTexture2D(Format.B8G8R8A8_UNorm, (uint)Width, (uint)Height, 1, 1,
            null, BindFlags.RenderTarget | BindFlags.ShaderResource);
        _scratchB = device.CreateTexture2D(Format.B8G8R8A8_UNorm, (uint)Width, (uint)Height, 1, 1,
            null, BindFlags.RenderTarget | BindFlags.ShaderResource);
        _viewA = device.CreateRenderTargetView(_scratchA);
        _viewB = device.CreateRenderTargetView(_scratchB);
        _readA = device.CreateShaderResourceView(_scratchA);
        _readB = device.CreateShaderResourceView(_scratchB);
    }

    public void Compose(ReadOnlySpan<LayerInput> layers, double blackOpacity)
    {
        EnsureSize();
        var readBack = ReadBackCanvas;
        lock (_gpu.Sync)
        {
            ThrowIfAsked();
            GpuPainter.Begin(_gpu, Width, Height);
            DrawLayers(_targetView!, layers, blackOpacity);
            if (readBack)
                CopyForReadBack(_staging, _target!);
        }
        if (readBack)
            ReadBack();
    }

    /// <summary>
    /// A mistura na GPU: a cena A pronta num recurso, a B noutro, e num terceiro passe elas
    /// se misturam na proporção dada. mix 0 é só A, mix 1 é só B.
    /// </summary>
    public void ComposeMix(ReadOnlySpan<LayerInput> outgoing, ReadOnlySpan<LayerInput> incoming,
        double mix, double blackOpacity)
    {
        mix = Math.Clamp(mix, 0d, 1d);
        // At the ends of the range a plain Compose is used, so the scratch textures and the mix
        // pass are skipped.
        if (mix <= 0d)
        {
            Compose(outgoing, blackOpacity);
            return;
        }
        if (mix >= 1d)
        {
            Compose(incoming, blackOpacity);
            return;
        }

        EnsureSize();
        var readBack = ReadBackCanvas;
        lock (_gpu.Sync)
        {
            ThrowIfAsked();
            GpuPainter.Begin(_gpu, Width, Height);
            EnsureScratch();

            // Both scenes are drawn with no black. The fade to black is applied once, over the
            // mixed result.
            DrawLayers(_viewA!, outgoing, 0d);
            DrawLayers(_viewB!, incoming, 0d);

            var context = _gpu.Context;
            // O terceiro passe escreve no programa e mistura os dois (sem alfa embutido).
            context.OMSetRenderTargets(_targetView!);
            context.OMSetBlendState(_gpu.NoBlend);
            context.PSSetShader(_gpu.Shaders.Mix);
            context.PSSetShaderResource(0, _readA);
            context.PSSetShaderResource(1, _readB);
            context.PSSetSampler(0, _gpu.Point);
            _gpu.SetUniforms(new LayerUniforms
            {
                Dst = new System.Numerics.Vector4(-1f, 1f, 1f, -1f),
                Uv = new System.Numerics.Vector4(0f, 0f, 1f, 1f),
                Clamp = new System.Numerics.Vector4(0f, 0f, 1f, 1f),
                // Quantizado em 1/256.
                Mix = (float)(Math.Round(mix * 256d) / 256d),
            });
            context.Draw(4, 0);
            GpuPainter.End(_gpu);

            // The mix pass used NoBlend. Premultiplied blending is restored before the black
            // overlay, which depends on it.
            context.OMSetBlendState(_gpu.PremultipliedBlend);
            if (blackOpacity > 0d)
                DrawBlack(blackOpacity);
            if (readBack)
                CopyForReadBack(_staging, _target!);
        }
        if (readBack)
            ReadBack();
    }

    /// <summary>
    /// A cena desenhada grupo a grupo (<see cref="LayerGroup"/>), e por cima o preto da transição.
    /// </summary>
    public void ComposeGroups(ReadOnlySpan<LayerInput> layers, ReadOnlySpan<LayerGroup> groups,
        double blackOpacity)
    {
        EnsureSize();
        var readBack = ReadBackCanvas;
        lock (_gpu.Sync)
        {
            ThrowIfAsked();
            GpuPainter.Begin(_gpu, Width, Height);
            var context = _gpu.Context;
            context.OMSetRenderTargets(_targetView!);
            // The program starts opaque black, and the groups blend over it in order.
            context.ClearRenderTargetView(_targetView!, new Color4(0f, 0f, 0f, 1f));

            foreach (var group in groups)
                DrawGroup(layers, in group);

            // DrawGroup may leave a scratch view bound, so the program target is bound again
            // before the black.
            context.OMSetRenderTargets(_targetView!);
            context.OMSetBlendState(_gpu.PremultipliedBlend);
            if (blackOpacity > 0d)
                DrawBlack(blackOpacity);
            GpuPainter.End(_gpu);
            if (readBack)
                CopyForReadBack(_staging, _target!);
        }
        if (readBack)
            ReadBack();
    }

    /// <summary>
    /// Um grupo por vez. O dim escurece o que já está desenhado na proporção da sua opacidade;
    /// os demais seguem a rota do grupo (direto de um lado, ou pelos dois recursos).
    /// </summary>
    void DrawGroup(ReadOnlySpan<LayerInput> layers, in LayerGroup g)
    {
        var context = _gpu.Context;
        if (g.Kind == LayerGroupKind.Dim)
        {
            var op = Math.Clamp(g.Opacity, 0d, 1d);
            if (op <= 0d)
                return; // DIM a 0% é transparente
            context.OMSetRenderTargets(_targetView!);
            context.OMSetBlendState(_gpu.PremultipliedBlend);
            DrawBlack(op);
            return;
        }

        switch (LayerGroup.Route(in g, layers, out var side, out var other, out var q, out var opacity))
        {
            case GroupPath.None:
                return;
            case GroupPath.DirectA:
                // On a direct route only one side is drawn. Its gain carries the group opacity
                // times that side's share of q, so A gets 1 − q and B gets q.
                DrawStraight(side, opacity * (1d - q), g.Blend);
                return;
            case GroupPath.DirectB:
                DrawStraight(other, opacity * q, g.Blend);
                return;
        }

        // Any other route renders both sides off-screen and lets the GroupMix shader combine them
        // with q and opacity.
        DrawThroughFrames(side, other, q, opacity, g.Blend);
    }

    void DrawStraight(ReadOnlySpan<LayerInput> side, double gainScale, BlendMode blend)
    {
        var context = _gpu.Context;
        context.OMSetRenderTargets(_targetView!);
        context.OMSetBlendState(_gpu.BlendFor(blend));
        DrawSide(side, gainScale, lumaKey: blend == BlendMode.LumaKey);
    }

    /// <summary>
    /// Desenha uma lista de camadas no destino atual, com o ganho escalado.
    /// </summary>
    void DrawSide(ReadOnlySpan<LayerInput> side, double gainScale, bool lumaKey)
    {
        foreach (var input in side)
        {
            var def = input.Definition;
            var gain = Math.Clamp(input.Gain, 0d, 1d) * gainScale;
            // A layer is skipped when it is hidden, has zero opacity, has gain at or below zero
            // after scaling, or has no frame. It is also skipped when the texture cache has no
            // texture for the frame.
            if (!def.Visible || def.Opacity <= 0d || gain <= 0d || input.Frame is null)
                continue;
            var tex = _gpu.Textures.Get(input.Frame);
            if (tex is null)
                continue;
            DrawContent(def, input.AutoFit, gain, tex, lumaKey);
            // Auto-fit layers get no border, since the border uses the layer's own
            // X/Y/Width/Height and not the fitted rectangle.
            if (def.HasBorder && !input.AutoFit)
                DrawBorder(def, gain);
        }
    }

    /// <summary>
    /// O grupo fora da tela: cada lado num recurso limpo, e a mistura dos dois no programa.
    /// </summary>
    void DrawThroughFrames(ReadOnlySpan<LayerInput> a, ReadOnlySpan<LayerInput> b, double q,
        double opacity, BlendMode blend)
    {
        EnsureScratch();
        var context = _gpu.Context;
        context.OMSetBlendState(_gpu.PremultipliedBlend);
        context.OMSetRenderTargets(_viewA!);
        // The scratch views are cleared to transparent black (alpha 0), not opaque, so the group
        // blends onto the program with its own coverage.
        context.ClearRenderTargetView(_viewA!, new Color4(0f, 0f, 0f, 0f));
        // Inside the scratch views both sides use full gain and no luma key. Opacity and the key
        // are applied once, in the GroupMix pass.
        DrawSide(a, 1d, lumaKey: false);
        context.OMSetRenderTargets(_viewB!);
        context.ClearRenderTargetView(_viewB!, new Color4(0f, 0f, 0f, 0f));
        DrawSide(b, 1d, lumaKey: false);
        // Ends the painting of the sides before the mix pass changes shader and resources.
        GpuPainter.End(_gpu);

        context.OMSetRenderTargets(_targetView!);
        context.OMSetBlendState(_gpu.BlendFor(blend));
        context.PSSetShader(_gpu.Shaders.GroupMix);
        context.PSSetShaderResource(0, _readA);
        context.PSSetShaderResource(1, _readB);
        context.PSSetSampler(0, _gpu.Point);
        _gpu.SetUniforms(new LayerUniforms
        {
            Dst = new System.Numerics.Vector4(-1f, 1f, 1f, -1f),
            Uv = new System.Numerics.Vector4(0f, 0f, 1f, 1f),
            Clamp = new System.Numerics.Vector4(0f, 0f, 1f, 1f),
            Mix = (float)q,
            Opacity = (float)opacity,
            LumaKey = blend == BlendMode.LumaKey ? 1 : 0,
        });
        context.Draw(4, 0);
        GpuPainter.End(_gpu);
    }

    void ThrowIfAsked()
    {
        if (!FailNext)
            return;
        FailNext = false;
        throw new InvalidOperationException("Falha simulada da GPU (testes).");
    }

    void DrawLayers(ID3D11RenderTargetView target, ReadOnlySpan<LayerInput> layers, double blackOpacity)
    {
        var context = _gpu.Context;
        context.OMSetRenderTargets(target);
        context.ClearRenderTargetView(target, new Color4(0f, 0f, 0f, 1f));

        foreach (var input in layers)
        {
            var def = input.Definition;
            var gain = Math.Clamp(input.Gain, 0d, 1d);
            if (!def.Visible || def.Opacity <= 0d || gain <= 0d || input.Frame is null)
                continue;
            var tex = _gpu.Textures.Get(input.Frame);
            if (tex is null)
                continue;
            DrawContent(def, input.AutoFit, gain, tex);
            if (def.HasBorder && !input.AutoFit)
                DrawBorder(def, gain);
        }

        if (blackOpacity > 0d)
            DrawBlack(blackOpacity);
        GpuPainter.End(_gpu);
    }

    /// <summary>
    /// A própria mídia, com CORTE e ENCAIXE: o corte tira a fração antes de posicionar, o
    /// encaixe enche a zona gráfica mantendo a proporção, e só o que cabe no programa é desenhado.
    /// </summary>
    void DrawContent(CompositeLayer d, bool autoFit, double gain, SlotTexture tex, bool lumaKey = false)
    {
        var textureWidth = tex.Width;
        var textureHeight = tex.Height;
        if (textureWidth <= 0 || textureHeight <= 0)
            return;

        // Each crop is capped at 0.95, and the remaining source span is kept at least 5% of the
        // texture even when opposite crops add up past 1.
        var cropLeft = Math.Clamp(d.CropLeft, 0d, 0.95);
        var cropRight = Math.Clamp(d.CropRight, 0d, 0.95);
        var cropTop = Math.Clamp(d.CropTop, 0d, 0.95);
        var cropBottom = Math.Clamp(d.CropBottom, 0d, 0.95);
        var sourceLeft = cropLeft * textureWidth;
        var sourceTop = cropTop * textureHeight;
        var sourceWidth = textureWidth * Math.Max(0.05, 1d - cropLeft - cropRight);
        var sourceHeight = textureHeight * Math.Max(0.05, 1d - cropTop - cropBottom);

        var wUnits = UnitsWidth;
        var hUnits = UnitsHeight;
        var sx = Width / wUnits;
        var sy = Height / hUnits;

        double x, y, width, height;
        if (autoFit)
        {
            // Auto-fit fills the width first and falls back to the full height if that overflows,
            // then centres the result. Example: units 1920×1080 with a 4:3 crop gives 1920×1440,
            // which is too tall, so it becomes 1440×1080 at x = 240.
            var cropWidth = sourceWidth / sourceHeight; // largura/altura do pedaço cortado
            width = wUnits;
            height = width / cropWidth;
            if (height > hUnits)
            {
                height = hUnits;
                width = height * cropWidth;
            }
            x = (wUnits - width) / 2d;
            y = (hUnits - height) / 2d;
        }
        else
        {
            x = d.X;
            y = d.Y;
            width = d.Width;
            height = d.Height;
        }

        // Do espaço da zona gráfica para os pixels do target.
        x *= sx;
        y *= sy;
        width *= sx;
        height *= sy;
        // Anything under one pixel in either direction is not drawn.
        if (width < 1d || height < 1d)
            return;

        // O quadro recortado pelos limites do programa.
        var qx = Math.Max(0d, x);
        var qy = Math.Max(0d, y);
        var qr = Math.Min(Width, x + width);
        var qb = Math.Min(Height, y + height);
        if (qr - qx < 1d || qb - qy < 1d)
            return;

        // O recorte em fração do quadro, aplicado à fonte.
        var l0 = (qx - x) / width;
        var l1 = (qr - x) / width;
        var t0 = (qy - y) / height;
        var t1 = (qb - y) / height;

        var srcX = (int)Math.Round(sourceLeft + (l0 * sourceWidth));
        var srcY = (int)Math.Round(sourceTop + (t0 * sourceHeight));
        var srcWidth = Math.Max(1, (int)Math.Round((l1 - l0) * sourceWidth));
        var srcHeight = Math.Max(1, (int)Math.Round((t1 - t0) * sourceHeight));
        // Rounding can push the source rectangle past the texture edge. Clamping keeps it inside.
        srcX = Math.Clamp(srcX, 0, textureWidth - 1);
        srcY = Math.Clamp(srcY, 0, textureHeight - 1);
        srcWidth = Math.Min(srcWidth, textureWidth - srcX);
        srcHeight = Math.Min(srcHeight, textureHeight - srcY);

        var dstX = (int)Math.Round(qx);
        var dstY = (int)Math.Round(qy);
        var dstWidth = Math.Max(1, (int)Math.Round(qr) - dstX);
        var dstHeight = Math.Max(1, (int)Math.Round(qb) - dstY);
        // The destination is kept inside the program target after rounding.
        dstWidth = Math.Min(dstWidth, Width - dstX);
        dstHeight = Math.Min(dstHeight, Height - dstY);
        if (dstWidth <= 0 || dstHeight <= 0)
            return;

        GpuPainter.DrawPicture(_gpu, tex, srcX, srcY, srcWidth, srcHeight,
            dstX, dstY, dstWidth, dstHeight,
            Width, Height,
            (float)(Math.Clamp(d.Opacity, 0d, 1d) * gain),
            d.ChromaKey && d.CanChromaKey ? d : null,
            0,
            lumaKey);
    }

    void DrawBorder(CompositeLayer d, double gain)
    {
        // An unreadable colour or a zero alpha means no border.
        if (!HexColor.TryParse(d.BorderColor, out var a0, out var r0, out var g0, out var b0) || a0 == 0)
            return;
        var scaleX = Width / UnitsWidth;
        var scaleY = Height / UnitsHeight;
        var vertical = Math.Max(1, (int)Math.Round(d.BorderWidth * scaleX));
        var horizontal = Math.Max(1, (int)Math.Round(d.BorderWidth * scaleY));
        var left = (int)Math.Round(d.X * scaleX);
        var top = (int)Math.Round(d.Y * scaleY);
        var right = (int)Math.Round((d.X + d.Width) * scaleX);
        var bottom = (int)Math.Round((d.Y + d.Height) * scaleY);
        // A opacidade da borda quantizada em 1/256, como a mistura.
        var borderOpacity = (float)(Math.Round(Math.Clamp(d.Opacity, 0d, 1d) * gain * a0 / 255d * 256d) / 256d);
        if (borderOpacity <= 0f)
            return;
        // Edge thickness is capped at half the rectangle, so opposite edges do not cross.
        vertical = Math.Min(vertical, Math.Max(1, (right - left) / 2));
        horizontal = Math.Min(horizontal, Math.Max(1, (bottom - top) / 2));
        // The colour is premultiplied by its opacity to match the premultiplied blend state.
        var edge = new Vector4(r0 / 255f * borderOpacity, g0 / 255f * borderOpacity, b0 / 255f * borderOpacity, borderOpacity);
        // The top and bottom strips span the full width, and the side strips fill only the space
        // between them, so no corner is blended twice.
        GpuPainter.FillRect(_gpu, left, top, right, top + horizontal, Width, Height, edge);
        GpuPainter.FillRect(_gpu, left, bottom - horizontal, right, bottom, Width, Height, edge);
        GpuPainter.FillRect(_gpu, left, top + horizontal, left + vertical, bottom - horizontal, Width, Height, edge);
        GpuPainter.FillRect(_gpu, right - vertical, top + horizontal, right, bottom - horizontal, Width, Height, edge);
    }

    /// <summary>Transição ao preto: cobre o frame (TransitionState.BlackOpacity).</summary>
    void DrawBlack(double black)
    {
        // Quantizado em 1/256, como a mistura.
        var opacity = Math.Round((1d - Math.Min(1d, black)) * 256d) / 256d;
        GpuPainter.FillRect(_gpu, 0, 0, Width, Height, Width, Height, new Vector4(0f, 0f, 0f, (float)(1d - opacity)));
    }

    /// <summary>Garante o target de uma conversão (leitura com escala, NV12) no tamanho
    /// pedido, liberando o antigo quando o tamanho muda.</summary>
    static Pass EnsurePass(ref Pass? pass, ID3D11Device device, Format format, int width, int height,
        int bytesPerPixel)
    {
        // The pass is reused while the size matches. On any change the old one is disposed and
        // replaced.
        if (pass is not null && pass.Width == width && pass.Height == height)
            return pass;
        pass?.Dispose();
        return pass = Pass.Make(device, format, width, height, bytesPerPixel);
    }

    public byte[] ReadScaled(int maxWidth, out int width, out int height)
    {
        ScaledRead read;
        lock (_gpu.Sync)
        {
            read = IssueScaled(maxWidth);
            Submit();
        }
        WaitForGpu();
        width = read.Width;
        height = read.Height;
        return CollectScaled(read);
    }

    /// <summary>Lê o quadro NV12 no tamanho do programa — as duas conversões e as duas
    /// cópias de uma vez, uma espera.</summary>
    public void ReadNv12(byte[] nv12, int matrix)
        => ReadNv12(nv12, matrix, Width, Height);

    /// <summary>
    /// Lê o quadro NV12 num tamanho QUALQUER (largura e altura pares): a imagem inteira cabe
    /// nele pelo encaixe (ProgramCompositor.EncoderFit) antes da conversão. No tamanho do
    /// programa, converte direto.
    /// </summary>
    public void ReadNv12(byte[] nv12, int matrix, int outWidth, int outHeight)
    {
        Nv12Read read;
        lock (_gpu.Sync)
        {
            read = IssueNv12(matrix, outWidth, outHeight);
            Submit();
        }
        WaitForGpu();
        CollectNv12(read, nv12);
    }

    /// <summary>As duas leituras de uma vez (a imagem com escala e o NV12, no mesmo
    /// quadro): as duas saem, uma espera.</summary>
    public byte[] ReadScaledAndNv12(int maxWidth, out int width, out int height, byte[] nv12,
        int matrix, int nv12Width, int nv12Height)
    {
        ScaledRead scaled;
        Nv12Read nv;
        lock (_gpu.Sync)
        {
            // Both reads are issued under one lock and one Submit, so a single wait covers the
            // scaled copy and both NV12 copies.
            scaled = IssueScaled(maxWidth);
            nv = IssueNv12(matrix, nv12Width, nv12Height);
            Submit();
        }
        WaitForGpu();
        CollectNv12(nv, nv12);
        width = scaled.Width;
        height = scaled.Height;
        return CollectScaled(scaled);
    }

    ScaledRead IssueScaled(int maxWidth)
    {
        // A maxWidth at or above the program width skips scaling, and the result is the Canvas
        // array itself.
        if (Width <= maxWidth)
        {
            _gpu.Context.CopyResource(EnsureStaging(), _target!);
            // A null pass means the program was copied into _staging at full size, and
            // CollectScaled reads from there.
            return new(null, Width, Height); // no tamanho do programa: a própria staging
        }
        // Both scaled sides are forced even and at least 2. For a 3840×2160 program with maxWidth
        // 1281, the result is 1280 wide and round(2160 × 1280 / 3840) = 720 high.
        var scaledWidth = Math.Max(2, maxWidth & ~1);
        var scaledHeight = Math.Max(2, (int)Math.Round((double)Height * scaledWidth / Width) & ~1);
        var pass = EnsurePass(ref _scaled, _gpu.Device, Format.B8G8R8A8_UNorm, scaledWidth, scaledHeight, 4);
        GpuPainter.Begin(_gpu, scaledWidth, scaledHeight);
        _gpu.Context.OMSetRenderTargets(pass.View);
        var full = new SlotTexture
        {
            Kind = SlotKind.Bgra,
            Width = Width, Height = Height, TextureWidth = Width, TextureHeight = Height,
        };
        full.Views[0] = _targetRead!;
        GpuPainter.DrawPicture(_gpu, full, 0, 0, Width, Height, 0, 0, scaledWidth, scaledHeight,
            scaledWidth, scaledHeight, 1f, null, 0, false);
        GpuPainter.End(_gpu);
        // A staging da conversão é do pedido — a espera é uma só, depois.
        _gpu.Context.CopyResource(pass.Staging, pass.Target);
        return new(pass, scaledWidth, scaledHeight);
    }

    unsafe byte[] CollectScaled(ScaledRead read)
    {
        if (read.Pass is null)
        {
            fixed (byte* pointer = Canvas)
                CopyRows(_staging!, Height, pointer, Width * 4);
            return Canvas!;
        }
        // O buffer de saída é reaproveitado enquanto o tamanho não muda.
        var resultLength = read.Width * 4 * read.Height;
        // The returned array is reused between calls of the same size, so callers see it
        // overwritten on the next scaled read.
        if (_scaledBytes.Length != resultLength)
            _scaledBytes = new byte[resultLength];
        fixed (byte* pointer = _scaledBytes)
            CopyRows(read.Pass.Staging, read.Pass.Height, pointer, read.Width * 4);
        return _scaledBytes;
    }

    Nv12Read IssueNv12(int matrix, int outWidth, int outHeight)
    {
        // Integer halving drops the last column or row when outWidth or outHeight is odd. Callers
        // pass even sizes.
        var chromaWidth = outWidth / 2;
        var chromaHeight = outHeight / 2;
        var luma = EnsurePass(ref _luma, _gpu.Device, Format.R8_UNorm, outWidth, outHeight, 1);
        var chroma = EnsurePass(ref _chroma, _gpu.Device, Format.R8G8_UNorm, chromaWidth, chromaHeight, 2);

        var context = _gpu.Context;
        var source = _targetRead!;
        // Only a size that differs from the program goes through _fit. The whole image is drawn at
        // the EncoderFit rectangle over opaque black, and the conversions then read _fit instead
        // of the program target.
        if (outWidth != Width || outHeight != Height)
        {
            EnsureFit(outWidth, outHeight);
            var (left, top, fitWidth, fitHeight) = ProgramCompositor.EncoderFit(Width, Height, outWidth, outHeight);
            GpuPainter.Begin(_gpu, outWidth, outHeight);
            context.OMSetRenderTargets(_fitView!);
            context.ClearRenderTargetView(_fitView!, new Color4(0f, 0f, 0f, 1f));
            var full = new SlotTexture
            {
                Kind = SlotKind.Bgra,
                Width = Width, Height = Height, TextureWidth = Width, TextureHeight = Height,
            };
            full.Views[0] = _targetRead!;
            GpuPainter.DrawPicture(_gpu, full, 0, 0, Width, Height, left, top, fitWidth, fitHeight,
                outWidth, outHeight, 1f, null, 0, false);
            GpuPainter.End(_gpu);
            source = _fitRead!;
        }

        var uniforms = new LayerUniforms
        {
            Dst = new Vector4(-1f, 1f, 1f, -1f),
            Uv = new Vector4(0f, 0f, 1f, 1f),
            Clamp = new Vector4(0f, 0f, 1f, 1f),
            ColorMatrix = matrix,
        };
        GpuPainter.Begin(_gpu, outWidth, outHeight);
        context.OMSetBlendState(_gpu.NoBlend);

        // Luma na resolução completa…
        context.OMSetRenderTargets(luma.View);
        context.PSSetShader(_gpu.Shaders.ToLuma);
        context.PSSetShaderResource(0, source);
        context.PSSetSampler(0, _gpu.Point);
        _gpu.SetUniforms(uniforms);
        context.Draw(4, 0);

        // …e as cores na metade, numa viewport de metade.
        context.RSSetViewport(0, 0, chromaWidth, chromaHeight);
        context.OMSetRenderTargets(chroma.View);
        context.PSSetShader(_gpu.Shaders.ToChroma);
        context.PSSetSampler(0, _gpu.Linear);
        context.Draw(4, 0);
        GpuPainter.End(_gpu);
        context.OMSetBlendState(_gpu.PremultipliedBlend);

        // As duas cópias para a staging saem na mesma fila.
        context.CopyResource(luma.Staging, luma.Target);
        context.CopyResource(chroma.Staging, chroma.Target);
        return new(luma, chroma, outWidth, outHeight);
    }

    unsafe void CollectNv12(Nv12Read read, byte[] nv12)
    {
        fixed (byte* destination = nv12)
        {
            CopyRows(read.Luma.Staging, read.Luma.Height, destination, read.Width);
            // The chroma plane starts right after the luma plane, at Width × Height bytes. Each
            // chroma row holds Width / 2 RG pairs, so Width / 2 * 2 bytes. For 1920×1080 that is
            // 2,073,600 luma bytes, then 540 rows of 1920 bytes. The nv12 array must hold at least
            // Width × Height × 3 / 2 bytes.
            CopyRows(read.Chroma.Staging, read.Chroma.Height, destination + ((long)read.Width * read.Height),
                read.Width / 2 * 2);
        }
    }

    /// <summary>O target da imagem inteira no tamanho do codificador — recriado só quando
    /// o tamanho muda.</summary>
    void EnsureFit(int width, int height)
    {
        // The fit target is rebuilt only when the encoder size changes. ReleaseTargets also nulls
        // it, so a program resize rebuilds it too.
        if (_fit is not null && _fitWidth == width && _fitHeight == height)
            return;
        _fitRead?.Dispose();
        _fitView?.Dispose();
        _fit?.Dispose();
        var device = _gpu.Device;
        _fit = device.CreateTexture2D(Format.B8G8R8A8_UNorm, (uint)width, (uint)height, 1, 1,
            null, BindFlags.RenderTarget | BindFlags.ShaderResource);
        _fitView = device.CreateRenderTargetView(_fit);
        _fitRead = device.CreateShaderResourceView(_fit);
        _fitWidth = width;
        _fitHeight = height;
    }

    void CopyForReadBack(ID3D11Texture2D? staging, ID3D11Texture2D target)
    {
        _gpu.Context.CopyResource(staging ?? EnsureStaging(), target);
        // Each read-back copy gets its own event and flush, so ReadBack waits only for this frame.
        Submit();
    }

    /// <summary>
    /// Marca o pedido, coloca o sinal no fim da fila e a envia — sob o cadeado da GPU.
    /// </summary>
    void Submit()
    {
        var context = _gpu.Context;
        // The mark is taken before the event is queued, and the flush sends both. WaitForGpu
        // relies on the latest _mark, so one Submit per read batch keeps a single wait valid for
        // every copy issued before it.
        _mark = _gpu.Mark();
        context.End(_done!);
        context.Flush();
    }

    /// <summary>Espera o sinal desta leitura: primeiro pela marca, depois consultando o
    /// sinal, por tempo limitado.</summary>
    void WaitForGpu()
    {
        // First waits up to 250 ms on the mark. If that fails or there is no mark, it polls the
        // query. After about 4000 polls (49 yields, then roughly 4 s of 1 ms sleeps) it returns
        // without error, even if the GPU has not finished.
        if (_mark != 0 && _gpu.WaitFor(_mark, _wake, 250))
            return;

        var spins = 0;
        while (true)
        {
            bool ready;
            lock (_gpu.Sync)
                ready = _gpu.Context.IsDataAvailable(_done!, AsyncGetDataFlags.DoNotFlush);
            if (ready)
                return;
            // Tempo limitado: cerca de 4000 voltas, as primeiras só cedendo a vez, as
            // demais dormindo 1 ms.
            if (++spins > 4000)
                return;
            if (spins < 50)
                Thread.Yield();
            else
                Thread.Sleep(1);
        }
    }

    /// <summary>Lê os pixels do programa de volta para <see cref="Canvas"/>.</summary>
    unsafe void ReadBack()
    {
        WaitForGpu();
        fixed (byte* destination = Canvas)
            CopyRows(_staging!, Height, destination, Width * 4);
    }

    unsafe void CopyRows(ID3D11Texture2D staging, int rows, byte* destination, int rowBytes)
    {
        MappedSubresource mapped;
        lock (_gpu.Sync)
            mapped = _gpu.Context.Map(staging, 0, MapMode.Read, MapFlags.None);
        try
        {
            var source = (byte*)mapped.DataPointer;
            for (var row = 0; row < rows; row++)
                Buffer.MemoryCopy(source + (row * (long)mapped.RowPitch), destination + ((long)row * rowBytes), rowBytes, rowBytes);
        }
        finally
        {
            lock (_gpu.Sync)
                _gpu.Context.Unmap(staging, 0);
        }
    }

    void ReleaseTargets()
    {
        _readA?.Dispose();
        _readB?.Dispose();
        _viewA?.Dispose();
        _viewB?.Dispose();
        _scratchA?.Dispose();
        _scratchB?.Dispose();
        _targetRead?.Dispose();
        _targetView?.Dispose();
        _target?.Dispose();
        _staging?.Dispose();
        _scaled?.Dispose();
        _luma?.Dispose();
        _chroma?.Dispose();
        _fitRead?.Dispose();
        _fitView?.Dispose();
        _fit?.Dispose();
        // Fields are nulled after disposal so the Ensure methods recreate them instead of reusing
        // released objects.
        _fit = null;
        _fitView = null;
        _fitRead = null;
        _readA = _readB = null;
        _viewA = _viewB = null;
        _scratchA = _scratchB = null;
        _targetRead = null;
        _targetView = null;
        _target = null;
        _staging = null;
        _scaled = _luma = _chroma = null;
        // O sinal (_done) fica: só o Dispose o libera.
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        // The flag makes a second Dispose do nothing.
        _disposed = true;
        lock (_gpu.Sync)
        {
            ReleaseTargets();
            _done?.Dispose();
            _done = null;
        }
        // The wait handle is released outside the GPU lock because it is not a GPU object.
        _wake.Dispose();
    }

    // Uma conversão da leitura (com escala ou NV12): target, staging e view,
    // reaproveitados a cada quadro e recriados quando o tamanho troca.
    sealed class Pass : IDisposable
    {
        public ID3D11Texture2D Target = null!;
        public ID3D11Texture2D Staging = null!;
        public ID3D11RenderTargetView View = null!;
        public int Width, Height, BytesPerPixel;

        public static Pass Make(ID3D11Device device, Format format, int width, int height, int bytesPerPixel)
        {
            var pass = new Pass { Width = width, Height = height, BytesPerPixel = bytesPerPixel };
            // The pass target is bound only as a render target. It is read back through its
            // staging copy, never sampled.
            pass.Target = device.CreateTexture2D(format, (uint)width, (uint)height, 1, 1, null,
                BindFlags.RenderTarget);
            pass.View = device.CreateRenderTargetView(pass.Target);
            pass.Staging = device.CreateTexture2D(format, (uint)width, (uint)height, 1, 1, null,
                BindFlags.None, ResourceOptionFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read);
            return pass;
        }

        public void Dispose()
        {
            View.Dispose();
            Target.Dispose();
            Staging.Dispose();
        }
    }

    readonly record struct ScaledRead(Pass? Pass, int Width, int Height);

    readonly record struct Nv12Read(Pass Luma, Pass Chroma, int Width, int Height);
}
