/*
 * Compiles the HLSL program held in Source into one vertex stage and nine pixel stages on the
 * given Direct3D 11 device and keeps them for drawing. Each stage is compiled on its own from the
 * same source by entry point name, so all of them share one constant buffer layout at register b0,
 * the textures t0 to t2 and the sampler s0. A draw binds Quad with one pixel stage and issues a
 * four-vertex triangle strip. The vertex stage builds its corners from SV_VertexID alone, so it
 * needs no vertex input. Dispose releases all ten shader objects.
 */
using System.Numerics;
using System.Windows;
using SharpGen.Runtime;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace RalvaNo.Media.Gpu;

/// <summary>
/// The compiled shader program: the HLSL source, the quad vertex stage that draws a triangle strip over the
/// destination rectangle, and the pixel stages drawn through it (layers in BGRA, YUV and HAP, solid color,
/// dissolve, group mix, and the YUV conversions for the encoders and NDI out).
/// </summary>
internal sealed class GpuShaders : IDisposable
{
    /// <summary>
    /// Corner positions come from dst, and texture coordinates are picked from uvRect by orient.
    /// Example: vertex 3 (bottom-right) with orient 1 gives sx = 1, sy = 1, then tu = sy = 1 and tv
    /// = 1 - sx = 0, so that corner shows uvRect.z, uvRect.y, the source's top-right, as one
    /// clockwise turn requires.
    /// </summary>
    public ID3D11VertexShader Quad { get; }
    /// <summary>
    /// Samples through sample_area: when either taps count is above 1, both counts are truncated to
    /// integers and a grid centred on uv is averaged. For taps (3, 2) the x offsets are -1, 0 and
    /// +1 tapStep and the y offsets are -0.5 and +0.5, for six fetches each clamped to clampRect. A
    /// picture without alpha gets alpha 1 before the key.
    /// </summary>
    public ID3D11PixelShader LayerBgra { get; }
    /// <summary>
    /// Chroma key inside key_and_fade compares the squared CbCr distance with simSq and hiSq and
    /// only takes a square root in the soft band. Example: sim255 40, blend255 20 and distance 50
    /// give k = 0.5, which halves the alpha. With spill on, dominant 1 clamps green to the mean of
    /// red and blue, 0 clamps blue, and any other value clamps red.
    /// </summary>
    public ID3D11PixelShader LayerYuv { get; }
    /// <summary>
    /// kind 2 and 3 decode scaled YCoCg. scale = blue × 255/8 + 1, so blue 0 gives scale 1. Co and
    /// Cg are centred on 128/255 before dividing. The result is premultiplied by multiplying rgb by
    /// alpha before the key.
    /// </summary>
    public ID3D11PixelShader LayerHap { get; }
    /// <summary>
    /// Returns the color uniform unchanged: no texture, key or opacity applies.
    /// </summary>
    public ID3D11PixelShader Solid { get; }
    /// <summary>
    /// Only rgb is interpolated and alpha is forced to 1. mixValue 0 gives the outgoing frame and 1
    /// the incoming one; 0.25 gives 75 % outgoing plus 25 % incoming.
    /// </summary>
    public ID3D11PixelShader Mix { get; }
    /// <summary>
    /// Writes limited-range Y into red only. Black maps to 16/255 and white to 235/255.
    /// </summary>
    public ID3D11PixelShader ToLuma { get; }
    /// <summary>
    /// Writes Cb into red and Cr into green. A grey input gives 128/255 in both.
    /// </summary>
    public ID3D11PixelShader ToChroma { get; }
    /// <summary>
    /// Unlike Mix, alpha is interpolated too, so the result keeps the clips' transparency for the
    /// blend state to use.
    /// </summary>
    public ID3D11PixelShader GroupMix { get; }
    /// <summary>
    /// Each output texel carries two picture pixels, so the target it draws into must be half the
    /// picture's width.
    /// </summary>
    public ID3D11PixelShader ToUyvy { get; }

    /// <summary>
    /// Compiles in a fixed order. The first stage that fails to compile throws, and construction
    /// stops there.
    /// </summary>
    public GpuShaders(ID3D11Device device)
    {
        Quad = device.CreateVertexShader(Compile("quad_vertex", "vs_5_0"));
        LayerBgra = device.CreatePixelShader(Compile("layer_bgra", "ps_5_0"));
        LayerYuv = device.CreatePixelShader(Compile("layer_yuv", "ps_5_0"));
        LayerHap = device.CreatePixelShader(Compile("layer_hap", "ps_5_0"));
        Solid = device.CreatePixelShader(Compile("solid", "ps_5_0"));
        Mix = device.CreatePixelShader(Compile("mix_frames", "ps_5_0"));
        ToLuma = device.CreatePixelShader(Compile("to_luma", "ps_5_0"));
        ToChroma = device.CreatePixelShader(Compile("to_chroma", "ps_5_0"));
        GroupMix = device.CreatePixelShader(Compile("group_mix", "ps_5_0"));
        ToUyvy = device.CreatePixelShader(Compile("to_uyvy", "ps_5_0"));
    }

    private static byte[] Compile(string entryPoint, string profile)
    {
        // The file name is only used to label compiler messages, and the errors blob may be null
        // on success.
        Result result = Compiler.Compile(Source, entryPoint, "ralvano.hlsl", profile, out Blob blob, out Blob? errors);
        // A using block over a null blob does nothing, so no null check is needed before it.
        using (errors)
        using (blob)
        {
            // The message prefers the compiler's own text and falls back to the result description
            // when no error blob came back.
            if (result.Failure || blob == null)
                throw new InvalidOperationException($"Shader {entryPoint}: {errors?.AsString() ?? result.Description}");
            // The bytecode is returned as a managed array taken before the using blocks dispose
            // the blob.
            return blob.AsBytes();
        }
    }

    public void Dispose()
    {
        Quad.Dispose();
        LayerBgra.Dispose();
        LayerYuv.Dispose();
        LayerHap.Dispose();
        Solid.Dispose();
        Mix.Dispose();
        ToLuma.Dispose();
        ToChroma.Dispose();
        GroupMix.Dispose();
        ToUyvy.Dispose();
    }

    /// <summary>
    /// The HLSL scalars pack into 16-byte registers: four float4 fields, then groups of four
    /// scalars, with pad0 and pad1 completing their registers. That makes 10 registers (160 bytes),
    /// and whatever fills b0 must match that order and size.
    /// </summary>
    public const string Source = @"cbuffer LayerUniforms : register(b0)
{
    float4 dst;
    float4 uvRect;
    float4 color;
    float4 clampRect;
    float opacity;
    int hasAlpha;
    int keyed;
    float keyCb;
    float keyCr;
    float simSq;
    float hiSq;
    float sim255;
    float blend255;
    int spill;
    int dominant;
    int colorMatrix;
    int fullRange;
    float mixValue;
    int kind;
    float pad0;
    float2 tapStep;
    float2 taps;
    int orient;
    int lumaKey;
    float2 pad1;
};

Texture2D tex0 : register(t0);
Texture2D tex1 : register(t1);
Texture2D tex2 : register(t2);
SamplerState smp : register(s0);

struct VOut
{
    float4 pos : SV_Position;
    float2 uv : TEXCOORD0;
};

// Triangle strip over the destination rectangle: 0 = top-left, 1 = top-right, 2 = bottom-left, 3 = bottom-right.
// Each corner shows a corner of the source rectangle: its own (orient 0), or the one an output slice's turn and
// mirror bring there (turned clockwise, then mirrored left to right: the screen corner is mapped back, mirror
// first). The texture coordinate is picked, never computed, so orient 0 samples exactly what it always did.
VOut quad_vertex(uint vid : SV_VertexID)
{
    VOut o;
    o.pos = float4((vid & 1) ? dst.z : dst.x, (vid & 2) ? dst.w : dst.y, 0.0, 1.0);
    int sx = (int)(vid & 1);
    int sy = (int)((vid >> 1) & 1);
    if (orient >= 4) sx = 1 - sx;
    int turns = orient & 3;
    int tu = sx;
    int tv = sy;
    if (turns == 1) { tu = sy; tv = 1 - sx; }
    else if (turns == 2) { tu = 1 - sx; tv = 1 - sy; }
    else if (turns == 3) { tu = 1 - sy; tv = sx; }
    o.uv = float2(tu != 0 ? uvRect.z : uvRect.x, tv != 0 ? uvRect.w : uvRect.y);
    return o;
}

float4 fetch(Texture2D t, float2 uv)
{
    return t.SampleLevel(smp, clamp(uv, clampRect.xy, clampRect.zw), 0);
}

// A picture reduced a lot (multiview cells, thumbnails, small PiP) is averaged over its footprint, like the
// CPU's swscale, instead of picking 2×2 texels per pixel (which shimmers).
float4 sample_area(Texture2D t, float2 uv)
{
    if (taps.x <= 1.0 && taps.y <= 1.0) return fetch(t, uv);
    int nx = (int)taps.x;
    int ny = (int)taps.y;
    float2 start = uv - tapStep * (float2(nx, ny) - 1.0) * 0.5;
    float4 acc = 0;
    [loop] for (int j = 0; j < ny; j++)
    {
        [loop] for (int i = 0; i < nx; i++) acc += fetch(t, start + tapStep * float2(i, j));
    }
    return acc / (nx * ny);
}

// Luma key (the ""Luma key"" blend): the dark parts become transparent, the alpha multiplied by the luminance
// (BT.709) of the straight color, which is premultiplied again. The same as c * min(1, luma(c.rgb) / c.a).
float4 luma_key(float4 c)
{
    if (c.a <= 0.0) return float4(0.0, 0.0, 0.0, 0.0);
    float3 rgb = c.rgb / c.a;
    float a = c.a * saturate(dot(rgb, float3(0.2126, 0.7152, 0.0722)));
    return float4(rgb * a, a);
}

// Chroma key (same math as the CPU compositor: distance to the key color in the CbCr plane, BT.601, soft band
// above the similarity threshold, optional spill clamp), then the luma key when asked, then the layer opacity.
// Premultiplied RGBA in and out.
float4 key_and_fade(float4 c)
{
    if (keyed != 0)
    {
        float a = c.a;
        if (a <= 0.0) return float4(0.0, 0.0, 0.0, 0.0);
        float3 rgb = a < 1.0 ? c.rgb / a : c.rgb;
        float3 v = floor(rgb * 255.0 + 0.5);
        float cb = 128.0 + floor((-38.0 * v.r - 74.0 * v.g + 112.0 * v.b) / 256.0);
        float cr = 128.0 + floor((112.0 * v.r - 94.0 * v.g - 18.0 * v.b) / 256.0);
        float dcb = cb - keyCb;
        float dcr = cr - keyCr;
        float distSq = dcb * dcb + dcr * dcr;
        float k;
        if (distSq <= simSq) k = 0.0;
        else if (distSq >= hiSq || blend255 <= 0.0255) k = 1.0;
        else k = (sqrt(distSq) - sim255) / blend255;
        if (k <= 0.0) return float4(0.0, 0.0, 0.0, 0.0);
        if (spill != 0)
        {
            if (dominant == 1) { float lim = floor((v.r + v.b) / 2.0); v.g = min(v.g, lim); }
            else if (dominant == 0) { float lim = floor((v.r + v.g) / 2.0); v.b = min(v.b, lim); }
            else { float lim = floor((v.g + v.b) / 2.0); v.r = min(v.r, lim); }
        }
        float na = floor(a * 255.0 * k + 0.5) / 255.0;
        c = float4((v / 255.0) * na, na);
    }
    if (lumaKey != 0) c = luma_key(c);
    return c * opacity;
}

// BGRA pictures (decoders, NDI, screen capture, images, timers and text): premultiplied when hasAlpha.
float4 layer_bgra(VOut i) : SV_Target
{
    float4 c = sample_area(tex0, i.uv);
    if (hasAlpha == 0) c.a = 1.0;
    return key_and_fade(c);
}

float3 ycbcr_to_rgb(float y, float2 cbcr)
{
    if (fullRange == 0)
    {
        y = (y - 16.0 / 255.0) * (255.0 / 219.0);
        cbcr = (cbcr - 128.0 / 255.0) * (255.0 / 224.0);
    }
    else
    {
        cbcr = cbcr - 0.5;
    }
    float3 rgb;
    if (colorMatrix == 0) rgb = float3(y + 1.402 * cbcr.y, y - 0.344136 * cbcr.x - 0.714136 * cbcr.y, y + 1.772 * cbcr.x);
    else if (colorMatrix == 2) rgb = float3(y + 1.4746 * cbcr.y, y - 0.16455 * cbcr.x - 0.57135 * cbcr.y, y + 1.8814 * cbcr.x);
    else rgb = float3(y + 1.5748 * cbcr.y, y - 0.1873 * cbcr.x - 0.4681 * cbcr.y, y + 1.8556 * cbcr.x);
    return saturate(rgb);
}

// YUV as the source made it: kind 1 = 4:2:0 in three planes (Y, U, V), 2 = Y and interleaved UV (NV12),
// 3 = packed 4:2:2 (UYVY, YUY2) the sampler unpacks: green = Y, red = Cb, blue = Cr.
float4 layer_yuv(VOut i) : SV_Target
{
    if (kind == 3)
    {
        float3 p = sample_area(tex0, i.uv).rgb;
        return key_and_fade(float4(ycbcr_to_rgb(p.g, p.rb), 1.0));
    }
    float y = sample_area(tex0, i.uv).r;
    float2 cbcr = kind == 1 ? float2(sample_area(tex1, i.uv).r, sample_area(tex2, i.uv).r) : sample_area(tex1, i.uv).rg;
    return key_and_fade(float4(ycbcr_to_rgb(y, cbcr), 1.0));
}

// HAP: block-compressed textures the sampler decodes. kind 0 = DXT1 (opaque), 1 = DXT5/BC7 (straight alpha),
// 2 = HAP Q (scaled YCoCg in DXT5: Co, Cg, scale, Y), 3 = HAP Q plus an RGTC1 alpha texture. Out: premultiplied.
float4 layer_hap(VOut i) : SV_Target
{
    float4 c = sample_area(tex0, i.uv);
    float4 rgba;
    if (kind >= 2)
    {
        float scale = c.b * (255.0 / 8.0) + 1.0;
        float co = (c.r - 0.50196078431373) / scale;
        float cg = (c.g - 0.50196078431373) / scale;
        float yy = c.a;
        rgba = float4(saturate(float3(yy + co - cg, yy + cg, yy - co - cg)), 1.0);
        if (kind == 3) rgba.a = sample_area(tex1, i.uv).r;
    }
    else
    {
        rgba = c;
        if (kind == 0) rgba.a = 1.0;
    }
    return key_and_fade(float4(rgba.rgb * rgba.a, rgba.a));
}

float4 solid(VOut i) : SV_Target
{
    return color;
}

// Encoders: the composed frame (texture 0) in YUV, limited range, BT.709 (colorMatrix 1) or BT.601.
float3 rgb_to_ycbcr(float3 rgb)
{
    float kr = colorMatrix == 1 ? 0.2126 : 0.299;
    float kb = colorMatrix == 1 ? 0.0722 : 0.114;
    float y = kr * rgb.r + (1.0 - kr - kb) * rgb.g + kb * rgb.b;
    float cb = (rgb.b - y) / (2.0 * (1.0 - kb));
    float cr = (rgb.r - y) / (2.0 * (1.0 - kr));
    return float3((16.0 + 219.0 * y) / 255.0, (128.0 + 224.0 * cb) / 255.0, (128.0 + 224.0 * cr) / 255.0);
}

float4 to_luma(VOut i) : SV_Target
{
    return float4(rgb_to_ycbcr(tex0.SampleLevel(smp, i.uv, 0).rgb).x, 0.0, 0.0, 1.0);
}

// Half size: the bilinear sample between four pixels is their average.
float4 to_chroma(VOut i) : SV_Target
{
    float3 c = rgb_to_ycbcr(tex0.SampleLevel(smp, i.uv, 0).rgb);
    return float4(c.y, c.z, 0.0, 1.0);
}

// Dissolve: outgoing (texture 0) and incoming (texture 1) full frames mixed, so a crossfade never dips to black.
float4 mix_frames(VOut i) : SV_Target
{
    float4 a = tex0.SampleLevel(smp, i.uv, 0);
    float4 b = tex1.SampleLevel(smp, i.uv, 0);
    return float4(lerp(a.rgb, b.rgb, mixValue), 1.0);
}

// A layer of the composition (Modo ProLume) drawn through two full frames: its outgoing (texture 0) and incoming
// (texture 1) clips, each composed over transparent, mixed (so a clip faded into itself does not dip), luma-keyed
// when asked, times the layer's opacity. Premultiplied out: the layer's blend state puts it on the canvas.
float4 group_mix(VOut i) : SV_Target
{
    float4 a = tex0.SampleLevel(smp, i.uv, 0);
    float4 b = tex1.SampleLevel(smp, i.uv, 0);
    float4 c = lerp(a, b, mixValue);
    if (lumaKey != 0) c = luma_key(c);
    return c * opacity;
}

// NDI out: two pixels of the picture (texture 0) in one texel of a half-width RGBA target, Cb Y0 Cr Y1, which is
// U Y0 V Y1 in memory (UYVY 4:2:2), limited range, BT.709 (colorMatrix 1) or BT.601. The texel point-samples
// the centres of its two pixels (tapStep.x = half a pixel of the picture); the pair shares their average chroma.
float4 to_uyvy(VOut i) : SV_Target
{
    float3 p0 = rgb_to_ycbcr(tex0.SampleLevel(smp, i.uv - float2(tapStep.x, 0.0), 0).rgb);
    float3 p1 = rgb_to_ycbcr(tex0.SampleLevel(smp, i.uv + float2(tapStep.x, 0.0), 0).rgb);
    return float4((p0.y + p1.y) * 0.5, p0.x, (p0.z + p1.z) * 0.5, p1.x);
}";
}
