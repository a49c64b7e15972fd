namespace RalvaNo.Core.Playback;

/// <summary>
/// Pure playback math shared by the engine, the previews, and the tests —
/// isolated so the curve and the quantization can be tested without
/// media or a renderer.
/// </summary>
public static class FadeMath
{
    /// <summary>Fade steps per layer transition.</summary>
    public const int Steps = 256;

    /// <summary>S-curve ease-in/out over an in-progress fade.</summary>
    public static double Eased(double elapsedMs, int ms)
    {
        // A zero or negative duration ends the fade at once, giving full mix.
        if (ms <= 0) return 1.0;
        var x = elapsedMs / ms;
        if (double.IsNaN(x)) return 1.0;   // NaN clock: not a mix
        // Elapsed time before the start or after the end is held at 0 or 1.
        x = Math.Clamp(x, 0.0, 1.0);
        // Smoothstep: at x = 0.25 the result is 0.0625 × 2.5 = 0.15625, and the curve is symmetric
        // around x = 0.5, which gives 0.5.
        return x * x * (3 - 2 * x);
    }

    /// <summary>
    /// Rounds a mix to the nearest fade step (<see cref="Steps"/>).
    /// </summary>
    public static double Quantize(double mix) => Math.Round(mix * Steps) / Steps;
}
