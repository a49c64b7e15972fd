namespace RalvaNo.Core.Formatting;

/// <summary>
/// Relógios da interface: "mm:ss", ou "hh:mm:ss" com horas. Tempos negativos contam como zero.
/// </summary>
public static class TimeFormatting
{
    /// <summary>
    /// Position or length, partial seconds cut: 65.9 s gives "01:05". Hours show when asked for
    /// and always from one hour up, so a 2 h clip never reads "120:00".
    /// </summary>
    public static string Duration(TimeSpan t, bool hours = false) => Clock(WholeSeconds(t, false), hours);

    /// <summary>
    /// Time left with a minus sign, partial seconds rounded up, so it reads "-00:00" only at the
    /// very end.
    /// </summary>
    public static string Remaining(TimeSpan t, bool hours) => "-" + Clock(WholeSeconds(t, true), hours);

    /// <summary>
    /// Event timer text. Rounded up like <see cref="Remaining"/>, so a countdown shows "05:00"
    /// when it starts and "00:00" exactly when it runs out.
    /// </summary>
    public static string Timer(TimeSpan t, bool showHours) => Clock(WholeSeconds(t, true), showHours);

    private static long WholeSeconds(TimeSpan t, bool up)
    {
        if (t <= TimeSpan.Zero) return 0;
        long s = t.Ticks / TimeSpan.TicksPerSecond;
        return up && t.Ticks % TimeSpan.TicksPerSecond != 0 ? s + 1 : s;
    }

    private static string Clock(long s, bool hours) => hours || s >= 3600
        ? $"{s / 3600:00}:{s / 60 % 60:00}:{s % 60:00}"
        : $"{s / 60:00}:{s % 60:00}";
}
