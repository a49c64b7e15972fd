/*
 * Paints a window's picture on the GPU. Draw clears the target to opaque black and, only when both
 * a texture and a plan are given, passes each planned slice to GpuPainter between Begin and End.
 * DrawSlices rescales each source rectangle from canvas units into texture pixels when the two
 * sizes differ. The sweep helpers place a white bar whose position wraps every SweepSeconds.
 */
using System;
using System.Linq;
using RalvaNo.Core.Models;
using Vortice.Mathematics;

namespace RalvaNo.Media.Gpu;

internal static class ScreenPainter
{
    public const double SweepSeconds = 2;

    public static void Draw(GpuDevice gpu, Vortice.Direct3D11.ID3D11RenderTargetView target, SlotTexture? texture,
        ScreenPlan? plan, int width, int height, int canvasWidth, int canvasHeight)
    {
        GpuPainter.Begin(gpu, width, height);
        var d = gpu.Context;
        d.OMSetRenderTargets(target, null);
        d.ClearRenderTargetView(target, new Color4(0, 0, 0, 1));

        if (texture is not null && plan is not null)
            DrawSlices(gpu, texture, plan, width, height, canvasWidth, canvasHeight);
        GpuPainter.End(gpu);
    }

    public static void DrawSlices(GpuDevice gpu, SlotTexture texture, ScreenPlan plan,
        int width, int height, int canvasWidth, int canvasHeight)
    {
        // Plan rectangles are in canvas units. When the canvas size is unknown (zero or negative)
        // or equals the texture size, they are used as given.
        var verbatim = canvasWidth <= 0 || canvasHeight <= 0 ||
                       (canvasWidth == texture.Width && canvasHeight == texture.Height);
        double sx = verbatim ? 1 : (double)texture.Width / canvasWidth;
        double sy = verbatim ? 1 : (double)texture.Height / canvasHeight;

        foreach (var draw in plan.Draws)
        {
            int x = draw.SrcX, y = draw.SrcY, w = draw.SrcW, h = draw.SrcH;
            if (!verbatim)
            {
                // Example: a 1920x1080 canvas over a 960x540 texture gives sx = 0.5, so SrcX 100
                // and SrcW 200 become x = 50, right = 150 and w = 100.
                x = Math.Clamp((int)Math.Round(draw.SrcX * sx), 0, texture.Width - 1);
                y = Math.Clamp((int)Math.Round(draw.SrcY * sy), 0, texture.Height - 1);
                // The right edge is clamped to at least x + 1 so a rescaled slice is never
                // narrower than one texel. It is also clamped to at most the texture width, so w
                // stays inside the texture.
                w = Math.Clamp((int)Math.Round((draw.SrcX + draw.SrcW) * sx), x + 1, texture.Width) - x;
                h = Math.Clamp((int)Math.Round((draw.SrcY + draw.SrcH) * sy), y + 1, texture.Height) - y;
            }
            // Only verbatim source rectangles can still be empty here. Zero-size destinations are
            // skipped in both modes.
            if (w <= 0 || h <= 0 || draw.Width <= 0 || draw.Height <= 0) continue;
            GpuPainter.DrawPicture(gpu, texture, x, y, w, h,
                draw.X0, draw.Y0, draw.Width, draw.Height, width, height, 1f, null, draw.Orient, false);
        }
    }

    /// <summary>A thin bar scanning across, so a stalled preview is obvious.</summary>
    public static void DrawSweep(GpuDevice gpu, int width, int height, double seconds)
    {
        // The guard keeps NaN or infinite times and empty windows from reaching the position math.
        if (width <= 0 || height <= 0 || double.IsNaN(seconds) || double.IsInfinity(seconds)) return;
        int x = SweepX(width, seconds);
        GpuPainter.FillRect(gpu, x, 0, x + SweepWidth(width), height, width, height,
            new System.Numerics.Vector4(1, 1, 1, 1));
    }

    public static int SweepX(int width, double seconds)
    {
        double phase = seconds / SweepSeconds;
        // The fractional part of the phase sets the position. Example: 3 s over a 2 s sweep gives
        // phase 1.5, so on an 800-pixel window x = 400. Floor keeps the fraction in [0, 1) even
        // for negative times.
        return Math.Clamp((int)((phase - Math.Floor(phase)) * width), 0, Math.Max(0, width - 1));
    }

    /// <summary>At least two pixels wide, scaled with the window.</summary>
    public static int SweepWidth(int width) => Math.Max(2, width / 240);
}
