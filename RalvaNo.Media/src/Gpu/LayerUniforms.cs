using System.Numerics;
using System.Runtime.InteropServices;

namespace RalvaNo.Media.Gpu;

/// <summary>
/// The constant buffer of every shader stage, byte for byte the cbuffer LayerUniforms in
/// <see cref="GpuShaders.Source"/> (ten 16-byte registers).
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 160)]
internal struct LayerUniforms
{
    [FieldOffset(0)] public Vector4 Dst;        // destination rect in clip space (x0, y0, x1, y1)
    [FieldOffset(16)] public Vector4 Uv;        // source rect in texture coordinates
    [FieldOffset(32)] public Vector4 Color;     // solid fill, premultiplied
    [FieldOffset(48)] public Vector4 Clamp;     // sampling limits
    [FieldOffset(64)] public float Opacity;
    [FieldOffset(68)] public int HasAlpha;
    [FieldOffset(72)] public int Keyed;
    [FieldOffset(76)] public float KeyCb;
    [FieldOffset(80)] public float KeyCr;
    [FieldOffset(84)] public float SimSq;
    [FieldOffset(88)] public float HiSq;
    [FieldOffset(92)] public float Sim255;
    [FieldOffset(96)] public float Blend255;
    [FieldOffset(100)] public int Spill;
    [FieldOffset(104)] public int Dominant;
    [FieldOffset(108)] public int ColorMatrix;
    [FieldOffset(112)] public int FullRange;
    [FieldOffset(116)] public float Mix;
    [FieldOffset(120)] public int Kind;
    [FieldOffset(124)] public float Pad0;
    [FieldOffset(128)] public Vector2 TapStep;
    [FieldOffset(136)] public Vector2 Taps;
    [FieldOffset(144)] public int Orient;
    [FieldOffset(148)] public int LumaKey;
    [FieldOffset(152)] public Vector2 Pad1;
}
