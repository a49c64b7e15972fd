/*
 * Turns a program frame rate and the measured refresh rate of the LED monitor into one Portuguese
 * status sentence. Divider looks for a whole multiple linking the two rates. Describe uses it to
 * choose between three cases: the rates don't match, they are locked exactly, or they drift
 * slowly. For drift it also estimates how often a frame slips.
 */
namespace RalvaNo.Core.Models;

public static class DisplaySync
{
    public const double Tolerance = 0.002;

    public const double Exact = 0.0002;

    public static int Divider(double fps, double refreshHz)
    {
        if (refreshHz <= 0 || fps <= 0)
            return 0;
        // Returns the first d in 1..4 with fps × d within 0.2% of the refresh rate. For example,
        // 30 fps on 60 Hz is off by 30 at d=1, so the method returns 2.
        for (var d = 1; d <= 4; d++)
            if (Math.Abs(fps * d - refreshHz) <= refreshHz * Tolerance)
                return d;
        return 0;
    }

    /// <summary>Uma frase só faz aviso e painel falarem a mesma coisa.</summary>
    public static string Describe(double fps, double refreshHz)
    {
        if (refreshHz <= 0)
            return "Medindo o monitor do LED…";
        var hz = refreshHz.ToString("0.00", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));
        var rate = VideoFormat.RateLabel(fps);
        var divider = Divider(fps, refreshHz);

        if (divider == 0)
            return $"Monitor do LED em {hz} Hz e programa em {rate}: as taxas não combinam, cada um segue o seu relógio.";

        // Exact is ten times stricter than Tolerance. 60 fps on 59.94 Hz is off by 0.06: that is
        // inside Tolerance (0.12) but outside Exact (0.012), so it falls through to the drift
        // case.
        if (Math.Abs(fps * divider - refreshHz) <= refreshHz * Exact)
            return $"Monitor do LED em {hz} Hz: quadros no ritmo do monitor.";

        // Picks the listed frame rate closest to fps whose multiple lands within Exact of the
        // refresh rate, or null if there is none.
        var quiet = OutputSettings.FrameRateChoices
            .Where(c => Divider(c.Fps, refreshHz) is var d && d > 0 && Math.Abs(c.Fps * d - refreshHz) <= refreshHz * Exact)
            .OrderBy(c => Math.Abs(c.Fps - fps)).Select(c => (FrameRateChoice?)c).FirstOrDefault();
        var drift = quiet.HasValue
            ? Math.Abs(fps * divider - quiet.Value.Fps * Divider(quiet.Value.Fps, refreshHz))
            : Math.Abs(fps * divider - refreshHz);
        // drift is frames gained or lost per second, so 1/drift is seconds per slip. Without a
        // suggestion the value is rounded to a multiple of 5, with a minimum of 5: 1/0.06 = 16.7
        // becomes 15 s.
        var every = quiet.HasValue
            ? Math.Round(1 / drift)
            : Math.Max(5, Math.Round(1 / drift / 5) * 5);
        var quietText = quiet.HasValue ? $" Com o programa em {quiet.Value.Label} isso não acontece." : string.Empty;
        return $"Monitor do LED em {hz} Hz e programa em {rate}: no ritmo do monitor, com um quadro repetido ou pulado a cada {every:0} s.{quietText}";
    }
}
