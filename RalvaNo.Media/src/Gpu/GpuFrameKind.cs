namespace RalvaNo.Media.Gpu;

/// <summary>What a <see cref="GpuFrame"/> holds. The HAP values are the layer_hap shader's kind.</summary>
public enum GpuFrameKind
{
    HapRgb = 0,      // DXT1, opaque
    HapRgba = 1,     // DXT5 or BC7, straight alpha
    HapQ = 2,        // scaled YCoCg in DXT5
    HapQAlpha = 3,   // HAP Q plus an RGTC1 alpha plane
    Bgra,
    Yuv8,            // NV12
    Yuv10,           // P010
}
