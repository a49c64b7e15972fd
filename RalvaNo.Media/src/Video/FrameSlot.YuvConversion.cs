using Flyleaf.FFmpeg;
using RalvaNo.Core.Models;

namespace RalvaNo.Media.Video;

/// <summary>Recebe um frame BGRA top-down: ponteiro, tamanho, bytes por linha e se há alfa.</summary>
public delegate void FrameReader(nint data, int width, int height, int stride, bool hasAlpha);

/// <summary>Recebe o frame no formato guardado: para YUV, o plano Y seguido dos planos de croma.</summary>
public delegate void RawFrameReader(FramePixels pixels, nint data, int width, int height, int stride,
    int chromaStride, YuvColor color, bool hasAlpha);

/// <summary>Como <see cref="RawFrameReader"/>, mais a versão lida e as regiões alteradas (null = tudo).</summary>
public delegate void RawFrameChangesReader(FramePixels pixels, nint data, int width, int height, int stride,
    int chromaStride, YuvColor color, bool hasAlpha, long version, IReadOnlyList<PixelRect>? changed);

/// <summary>Edita os texels BGRA em lugar: ponteiro do primeiro e bytes por linha.</summary>
public delegate void BgraEditor(nint data, int stride);

public sealed partial class FrameSlot
{
    /// <summary>
    /// Converte o frame YUV guardado para BGRA em <c>_bgra</c> (packed, 4 bytes por pixel), uma vez
    /// por versão. Chamado sob <c>_lock</c>.
    /// </summary>
    /// <returns>false quando o swscale não aceita o frame.</returns>
    private unsafe bool ConvertYuv()
    {
        if (_bgraVersion == _version) return true;
        var format = _pixels switch
        {
            FramePixels.I420 => AVPixelFormat.Yuv420p,
            FramePixels.Nv12 => AVPixelFormat.Nv12,
            FramePixels.Uyvy => AVPixelFormat.Uyvy422,
            _ => AVPixelFormat.Yuyv422,
        };
        _sws = Raw.sws_getCachedContext(_sws, _w, _h, format, _w, _h, AVPixelFormat.Bgra, SwsFlags.Bilinear, null, null, null);
        if (_sws == null) return false;
        // The frame's matrix and range in, full-range RGB out.
        var table = Raw.sws_getCoefficients(_color.SwsColorspace);
        Raw.sws_setColorspaceDetails(_sws, table, _color.FullRange ? 1 : 0, table, 1, 0, 1 << 16, 1 << 16);
        var size = _w * 4 * _h;
        if (_bgra == null || _bgra.Length < size) _bgra = new byte[size];
        var chromaH = (_h + 1) / 2;
        fixed (byte* src = _buffer, dst = _bgra)
        {
            var srcData = stackalloc byte*[4];
            var srcStride = stackalloc int[4];
            // Planes sit back to back as WriteYuv packed them: Y, then U (or UV), then V.
            srcData[0] = src; srcStride[0] = _stride;
            srcData[1] = src + (long)_stride * _h; srcStride[1] = _chromaStride;
            srcData[2] = srcData[1] + (long)_chromaStride * chromaH; srcStride[2] = _chromaStride;
            var dstData = stackalloc byte*[4];
            var dstStride = stackalloc int[4];
            dstData[0] = dst; dstStride[0] = _w * 4;
            Raw.sws_scale(_sws, srcData, srcStride, 0, _h, dstData, dstStride);
        }
        _bgraVersion = _version;
        return true;
    }
}
