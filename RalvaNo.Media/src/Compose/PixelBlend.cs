using RalvaNo.Core.Models;

namespace RalvaNo.Media.Compose;

/// <summary>
/// The compositor's blend primitives. Everything works on premultiplied BGRA8
/// with a fixed 16.16 factor pipeline and rounded integer math.
/// </summary>
internal static class PixelBlend
{
    // Rec.601 luma weights as 16.16 fixed point.
    internal const int LumaR = 13933;   // 0.299 * 65536
    internal const int LumaG = 46871;   // 0.587 * 65536
    internal const int LumaB = 4732;    // 0.114 * 65536

    /// <summary>/255 with rounding for x in [0, 255*255].</summary>
    internal static int Div255(int x)
    {
        // Example: x = 255*255 = 65025 gives 65153, then (65153 + 254) >> 8 = 255, matching 65025
        // / 255 exactly.
        x += 128;
        return (x + (x >> 8)) >> 8;
    }

    /// <summary>
    /// Example: opacity 0.5 gives factor 32768; 1.0 gives 65536, which is one past 16 bits, so
    /// products are kept in int only for 8-bit inputs.
    /// </summary>
    internal static int Factor(double opacity)
        => (int)Math.Round(Math.Clamp(opacity, 0, 1) * 65536);

    private static byte Sat(int v) => v < 0 ? (byte)0 : v > 255 ? (byte)255 : (byte)v;

    /// <summary>
    /// Blends one premultiplied source pixel over a premultiplied destination
    /// pixel per the BlendMode. Normal is the plain source-over blend. With
    /// accumulate=false the result is opaque; with accumulate=true it is the
    /// conventional destination-alpha blend.
    /// </summary>
    internal static unsafe void Put(byte* d, int cb, int cg, int cr, int ca, BlendMode mode,
                                    bool accumulate)
    {
        switch (mode)
        {
            case BlendMode.Add:
                d[0] = Sat(d[0] + cb);
                d[1] = Sat(d[1] + cg);
                d[2] = Sat(d[2] + cr);
                break;
            case BlendMode.Screen:
                d[0] = Sat(cb + d[0] - Div255(d[0] * cb));
                d[1] = Sat(cg + d[1] - Div255(d[1] * cg));
                d[2] = Sat(cr + d[2] - Div255(d[2] * cr));
                break;
            case BlendMode.Multiply:
            {
                // Multiply scales the destination by the source color plus its uncovered share, so
                // a transparent source leaves the destination unchanged.
                int na = 255 - ca;
                d[0] = Sat(Div255(d[0] * (cb + na)));
                d[1] = Sat(Div255(d[1] * (cg + na)));
                d[2] = Sat(Div255(d[2] * (cr + na)));
                break;
            }
            default:
                int t = 255 - ca;
                d[0] = Sat(cb + Div255(d[0] * t));
                d[1] = Sat(cg + Div255(d[1] * t));
                d[2] = Sat(cr + Div255(d[2] * t));
                break;
        }
        // Without accumulate the output alpha is forced to 255, which is only right when the
        // canvas is already opaque.
        d[3] = accumulate ? Sat(ca + Div255(d[3] * (255 - ca))) : (byte)255;
    }

    /// <summary>
    /// The whole-layer composite over width*height pixels.
    /// </summary>
    public static unsafe void Layer(byte* dst, int dstStride, byte* src, int srcStride,
                                    int width, int height, bool hasAlpha, double opacity,
                                    BlendMode mode, bool accumulate)
    {
        int o = Factor(opacity);
        if (o <= 0)
        {
            return;
        }
        // Luma key: the layer's factor is scaled per pixel by its luma relative
        // to its alpha; pixels at or above full luma keep the full factor.
        bool luma = mode == BlendMode.LumaKey;
        for (int y = 0; y < height; y++)
        {
            byte* s = src + (long)y * srcStride;
            byte* d = dst + (long)y * dstStride;
            for (int x = 0; x < width; x++, s += 4, d += 4)
            {
                int a = hasAlpha ? s[3] : 255;
                // Fully transparent source pixels are skipped; in premultiplied form they
                // contribute nothing in any mode.
                if (a == 0)
                {
                    continue;
                }
                long f = o;
                if (luma)
                {
                    // Luma is compared against alpha << 16 because premultiplied color can never
                    // exceed alpha, so lum / bound is the unpremultiplied luma in [0, 1].
                    long lum = LumaR * s[2] + LumaG * s[1] + LumaB * *s;
                    long bound = (long)a << 16;
                    if (lum < bound)
                    {
                        // Example: half luma at full factor 65536 gives f = 32768, halving the
                        // layer there.
                        f = f * lum / bound;
                    }
                    if (f <= 0)
                    {
                        continue;
                    }
                }
                int fa = (int)f;
                // Each channel times a 16.16 factor is rounded back to 8 bits: 200 * 32768 + 32768
                // >> 16 = 100.
                Put(d, ((*s * fa) + 32768) >> 16, ((s[1] * fa) + 32768) >> 16,
                    ((s[2] * fa) + 32768) >> 16, ((a * fa) + 32768) >> 16, mode, accumulate);
            }
        }
    }

    /// <summary>
    /// The crossfade kernel: canvas receives LERP(a, b, q8 / 256) over whole
    /// intermediates, scaled by the opacity factor and blended per the mode.
    /// Pixels where both sides are zero leave the canvas untouched.
    /// </summary>
    public static unsafe void Mix(byte* canvas, byte* a, byte* b, int pixels, int q8,
                                  double opacity, BlendMode mode)
    {
        int o = Factor(opacity);
        if (o <= 0)
        {
            return;
        }
        q8 = Math.Clamp(q8, 0, 256);
        // The two weights always sum to 256, so the lerp result is in 8.8 fixed point.
        int fa = 256 - q8;
        int fb = q8;
        // Luma key on the lerped pixel: dark pixels contribute proportionally less.
        bool luma = mode == BlendMode.LumaKey;
        uint* pa = (uint*)a, pb = (uint*)b;
        for (int i = 0; i < pixels; i++)
        {
            uint pxA = pa[i], pxB = pb[i];
            // Both sides zero is skipped even without luma, so empty regions never touch the
            // canvas.
            if ((pxA | pxB) == 0)
            {
                continue;
            }
            int B = ((int)pxA & 0xFF) * fa + ((int)pxB & 0xFF) * fb;
            int G = ((int)pxA >> 8 & 0xFF) * fa + ((int)pxB >> 8 & 0xFF) * fb;
            int R = ((int)pxA >> 16 & 0xFF) * fa + ((int)pxB >> 16 & 0xFF) * fb;
            int A = (int)(pxA >> 24) * fa + (int)(pxB >> 24) * fb;
            long f = o;
            if (luma)
            {
                // A zero lerped alpha would divide by a zero bound.
                if (A == 0)
                {
                    continue;
                }
                long lum = (long)LumaR * R + (long)LumaG * G + (long)LumaB * B;
                long bound = (long)A << 16;
                if (lum < bound)
                {
                    f = f * lum / bound;
                }
                if (f <= 0)
                {
                    continue;
                }
            }
            // 8.8 lerp times the 16.16 factor, back to 8 bits with rounding.
            Put(canvas + i * 4L,
                (int)((B * f + (1L << 23)) >> 24), (int)((G * f + (1L << 23)) >> 24),
                (int)((R * f + (1L << 23)) >> 24), (int)((A * f + (1L << 23)) >> 24),
                mode, false);
        }
    }

    /// <summary>
    /// Blends one premultiplied color over the rectangle [x0, x1) x [y0, y1).
    /// </summary>
    public static unsafe void Fill(byte* dst, int stride, int x0, int y0, int x1, int y1,
                                   int cb, int cg, int cr, int ca, BlendMode mode,
                                   bool accumulate)
    {
        for (int y = y0; y < y1; y++)
        {
            byte* d = dst + (long)y * stride + x0 * 4;
            for (int x = x0; x < x1; x++, d += 4)
            {
                Put(d, cb, cg, cr, ca, mode, accumulate);
            }
        }
    }

    /// <summary>
    /// Sets the alpha of every pixel in the rectangle to 255.
    /// </summary>
    public static unsafe void MakeOpaque(byte* dst, int stride, int x, int y, int width,
                                         int height)
    {
        for (int row = 0; row < height; row++)
        {
            // Offset 3 addresses the alpha byte of each BGRA pixel.
            byte* d = dst + (long)(y + row) * stride + x * 4 + 3;
            for (int i = 0; i < width; i++, d += 4)
            {
                *d = 255;
            }
        }
    }
}
