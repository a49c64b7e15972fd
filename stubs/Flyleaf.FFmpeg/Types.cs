// Shim for Flyleaf.FFmpeg (not served by any registry): the enums and structs the Media code names,
// with the values of FFmpeg.AutoGen 7.1.1, so the two can be cast into each other.
using AG = FFmpeg.AutoGen;

namespace Flyleaf.FFmpeg;

public enum AVColorSpace
{
    Bt709 = (int)AG.AVColorSpace.AVCOL_SPC_BT709,
    Fcc = (int)AG.AVColorSpace.AVCOL_SPC_FCC,
    Bt470bg = (int)AG.AVColorSpace.AVCOL_SPC_BT470BG,
    Smpte170m = (int)AG.AVColorSpace.AVCOL_SPC_SMPTE170M,
    Smpte240m = (int)AG.AVColorSpace.AVCOL_SPC_SMPTE240M,
    Bt2020Ncl = (int)AG.AVColorSpace.AVCOL_SPC_BT2020_NCL,
    Bt2020Cl = (int)AG.AVColorSpace.AVCOL_SPC_BT2020_CL,
}

public enum AVColorRange
{
    Jpeg = (int)AG.AVColorRange.AVCOL_RANGE_JPEG,
}

public enum AVPixelFormat
{
    Yuv420p = (int)AG.AVPixelFormat.AV_PIX_FMT_YUV420P,
    Yuyv422 = (int)AG.AVPixelFormat.AV_PIX_FMT_YUYV422,
    Uyvy422 = (int)AG.AVPixelFormat.AV_PIX_FMT_UYVY422,
    Nv12 = (int)AG.AVPixelFormat.AV_PIX_FMT_NV12,
    Bgra = (int)AG.AVPixelFormat.AV_PIX_FMT_BGRA,
}

public enum AVHWDeviceType
{
    D3d11va = (int)AG.AVHWDeviceType.AV_HWDEVICE_TYPE_D3D11VA,
}

/// <summary>FF_THREAD_* for AVCodecContext.thread_type, which AutoGen types as int.</summary>
public static class ThreadTypeFlags
{
    public const int Slice = AG.ffmpeg.FF_THREAD_SLICE;
}

[Flags]
public enum SwsFlags
{
    Bilinear = AG.ffmpeg.SWS_BILINEAR,
}

/// <summary>Same layout as AVCodecHWConfig in libavcodec/codec.h, with this shim's enums.</summary>
public struct AVCodecHWConfig
{
    public AVPixelFormat pix_fmt;
    public int methods;
    public AVHWDeviceType device_type;
}

/// <summary>Opaque libswscale context.</summary>
public struct SwsContext
{
}
