// Shim for Flyleaf.FFmpeg's Raw (not served by any registry): each call forwards to FFmpeg.AutoGen 7.1.1,
// or, where AutoGen takes managed arrays and the callers hold pointers, to the native export itself.
using System.Runtime.InteropServices;
using AG = FFmpeg.AutoGen;

namespace Flyleaf.FFmpeg;

public static unsafe class Raw
{
    /// <summary>INT64_MIN, as AG.ffmpeg.AV_NOPTS_VALUE; a constant here so callers can compare without loading FFmpeg.</summary>
    public const long AV_NOPTS_VALUE = long.MinValue;

    public static AG.AVCodecContext* avcodec_alloc_context3(AG.AVCodec* codec) => AG.ffmpeg.avcodec_alloc_context3(codec);

    public static int avcodec_parameters_to_context(AG.AVCodecContext* codec, AG.AVCodecParameters* par)
        => AG.ffmpeg.avcodec_parameters_to_context(codec, par);

    public static int avcodec_open2(AG.AVCodecContext* avctx, AG.AVCodec* codec, AG.AVDictionary** options)
        => AG.ffmpeg.avcodec_open2(avctx, codec, options);

    public static void avcodec_free_context(AG.AVCodecContext** avctx) => AG.ffmpeg.avcodec_free_context(avctx);

    public static AVCodecHWConfig* avcodec_get_hw_config(AG.AVCodec* codec, int index)
        => (AVCodecHWConfig*)AG.ffmpeg.avcodec_get_hw_config(codec, index);

    public static SwsContext* sws_getCachedContext(SwsContext* context, int srcW, int srcH, AVPixelFormat srcFormat,
        int dstW, int dstH, AVPixelFormat dstFormat, SwsFlags flags, AG.SwsFilter* srcFilter, AG.SwsFilter* dstFilter, double* param)
        => (SwsContext*)AG.ffmpeg.sws_getCachedContext((AG.SwsContext*)context, srcW, srcH, (AG.AVPixelFormat)srcFormat,
            dstW, dstH, (AG.AVPixelFormat)dstFormat, (int)flags, srcFilter, dstFilter, param);

    /// <summary>The tables are the int[4] that sws_getCoefficients returns; AutoGen takes them by `in` reference, i.e. as the same pointer.</summary>
    public static int sws_setColorspaceDetails(SwsContext* c, int* inv_table, int srcRange, int* table, int dstRange,
        int brightness, int contrast, int saturation)
        => AG.ffmpeg.sws_setColorspaceDetails((AG.SwsContext*)c, in *(AG.int_array4*)inv_table, srcRange,
            in *(AG.int_array4*)table, dstRange, brightness, contrast, saturation);

    public static int* sws_getCoefficients(int colorspace) => AG.ffmpeg.sws_getCoefficients(colorspace);

    public static int sws_scale(SwsContext* c, byte** srcSlice, int* srcStride, int srcSliceY, int srcSliceH, byte** dst, int* dstStride)
        => (s_swsScale ??= Native<SwsScale>("swscale", "sws_scale"))(c, srcSlice, srcStride, srcSliceY, srcSliceH, dst, dstStride);

    public static void sws_freeContext(SwsContext* swsContext) => AG.ffmpeg.sws_freeContext((AG.SwsContext*)swsContext);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int SwsScale(SwsContext* c, byte** srcSlice, int* srcStride, int srcSliceY, int srcSliceH, byte** dst, int* dstStride);

    private static SwsScale? s_swsScale;

    // Same loader AutoGen uses (libraries from ffmpeg.RootPath, versions from LibraryVersionMap).
    private static T Native<T>(string library, string name) where T : Delegate
        => (AG.DynamicallyLoadedBindings.FunctionResolver ?? AG.FunctionResolverFactory.Create())
            .GetFunctionDelegate<T>(library, name, true);
}
