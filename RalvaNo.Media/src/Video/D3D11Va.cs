using System.Runtime.InteropServices;
using Flyleaf.FFmpeg;
using RalvaNo.Media.Gpu;
using AG = FFmpeg.AutoGen;

namespace RalvaNo.Media.Video;

/// <summary>
/// Decodificação por hardware via D3D11VA (AVHWDeviceType 7).
/// </summary>
internal static class D3D11Va
{
    /// <summary>
    /// Called from native code with a GCHandle to the lock object; the matching Unlock must run on
    /// the same thread, since Monitor.Exit throws otherwise.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    private static unsafe void Lock(void* context) => Monitor.Enter(GCHandle.FromIntPtr((nint)context).Target!);

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    private static unsafe void Unlock(void* context) => Monitor.Exit(GCHandle.FromIntPtr((nint)context).Target!);

    /// <summary>Frees the lock handle when FFmpeg frees the device context.</summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    private static unsafe void Free(AG.AVHWDeviceContext* device) => GCHandle.FromIntPtr((nint)device->user_opaque).Free();

    /// <summary>
    /// Codecs the D3D11 video decoder handles, in 4:2:0 at 8 or 10 bits: the two layouts
    /// <see cref="GpuFrame"/> copies (NV12, P010).
    /// </summary>
    public static unsafe bool Decodes(AVCodecParameters* par) => (AG.AVPixelFormat)par->format switch
    {
        AG.AVPixelFormat.AV_PIX_FMT_YUV420P or AG.AVPixelFormat.AV_PIX_FMT_YUVJ420P or AG.AVPixelFormat.AV_PIX_FMT_NV12
            => par->codec_id is AG.AVCodecID.AV_CODEC_ID_H264 or AG.AVCodecID.AV_CODEC_ID_HEVC or AG.AVCodecID.AV_CODEC_ID_VP9
                or AG.AVCodecID.AV_CODEC_ID_AV1 or AG.AVCodecID.AV_CODEC_ID_MPEG2VIDEO or AG.AVCodecID.AV_CODEC_ID_VC1
                or AG.AVCodecID.AV_CODEC_ID_WMV3,
        // 10 bits only in the profiles the cards decode (HEVC Main10, VP9 profile 2, AV1).
        AG.AVPixelFormat.AV_PIX_FMT_YUV420P10LE or AG.AVPixelFormat.AV_PIX_FMT_P010LE
            => par->codec_id is AG.AVCodecID.AV_CODEC_ID_HEVC or AG.AVCodecID.AV_CODEC_ID_VP9 or AG.AVCodecID.AV_CODEC_ID_AV1,
        _ => false,
    };

    /// <summary>
    /// Gives the codec a D3D11VA device context on the mixing device, so decoded pictures stay
    /// in textures the compositor can copy. FFmpeg takes the device's immediate context under
    /// <see cref="GpuDevice.Sync"/>, the lock every other user of the device holds.
    /// </summary>
    /// <returns>false when the device context could not be set up; the codec then decodes in software.</returns>
    public static unsafe bool Attach(AVCodecContext* ctx, GpuDevice gpu)
    {
        var hw = ffmpeg.av_hwdevice_ctx_alloc(AG.AVHWDeviceType.AV_HWDEVICE_TYPE_D3D11VA);
        if (hw == null) return false;
        var device = (AG.AVHWDeviceContext*)hw->data;
        var d3d = (AG.AVD3D11VADeviceContext*)device->hwctx;
        // FFmpeg releases the device with the context, so it gets its own reference.
        gpu.Device.AddRef();
        d3d->device = (AG.ID3D11Device*)gpu.Device.NativePointer;
        d3d->@lock = new AG.AVD3D11VADeviceContext_lock_func { Pointer = (nint)(delegate* unmanaged[Cdecl]<void*, void>)&Lock };
        d3d->unlock = new AG.AVD3D11VADeviceContext_unlock_func { Pointer = (nint)(delegate* unmanaged[Cdecl]<void*, void>)&Unlock };
        d3d->lock_ctx = (void*)GCHandle.ToIntPtr(GCHandle.Alloc(gpu.Sync));
        device->user_opaque = d3d->lock_ctx;
        device->free = new AG.AVHWDeviceContext_free_func { Pointer = (nint)(delegate* unmanaged[Cdecl]<AG.AVHWDeviceContext*, void>)&Free };
        if (ffmpeg.av_hwdevice_ctx_init(hw) < 0)
        {
            ffmpeg.av_buffer_unref(&hw);
            return false;
        }
        ctx->hw_device_ctx = hw;
        return true;
    }

    /// <summary>
    /// avcodec_get_hw_config lista as configs suportadas pelo codec.
    /// </summary>
    public static unsafe bool Supports(AVCodec* codec)
    {
        // The config list is indexed from zero and ends with a null entry, so the loop stops on
        // the first null.
        for (var i = 0; ; i++)
        {
            var c = Raw.avcodec_get_hw_config(codec, i);
            if ((nint)c == 0) return false;
            // Bit 1 of methods is the hw-device-context method; other methods for D3D11VA are not
            // accepted here.
            if (c->device_type == AVHWDeviceType.D3d11va && (c->methods & 1) != 0) return true;
        }
    }
}
