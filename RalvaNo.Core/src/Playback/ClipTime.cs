using System.Globalization;

namespace RalvaNo.Core.Playback;

/// <summary>
/// Where a clip is in its own lifetime ("mostrar o tempo do clipe").
///
/// The clock counts the clip's <i>own</i> media position — elapsed or remaining — between its
/// In and Out points (or its whole length when there is no trim). That is the time the operator
/// cuts by: how long until this logo or video leaves, measured from the clip rather than from
/// the programme.
///
/// Pure functions, so the format is decided in one place apart from where it is drawn.
///
/// Format is hh:mm:ss.cs, with a leading minus for the countdown.
/// </summary>
public static class ClipTime
{
    /// <summary>The clip on screen (a slot or a selection). The default mode.</summary>
    public const string Selected = "Selected";

    /// <summary>What is on air.</summary>
    public const string Program = "Program";

    /// <summary>A composition layer as a clock source: the prefix plus the 1-based layer number.
    /// <see cref="Layer"/> builds it and <see cref="LayerOf"/> reads it back.</summary>
    private const string LayerPrefix = "Layer:";

    public const string Title = "TEMPO DO CLIPE";
    public const string SelectedLabel = "Clipe selecionado";
    public const string ProgramLabel = "Programa";
    public static string Layer(int number)
        => LayerPrefix + number.ToString(CultureInfo.InvariantCulture);

    /// <summary>The 1-based layer a <see cref="Layer"/> source names, or null — including
    /// <b>zero</b>: there is no layer zero to name.</summary>
    public static int? LayerOf(string? source)
    {
        // Ordinal match keeps the prefix test independent of the current culture.
        if (source is null || !source.StartsWith(LayerPrefix, StringComparison.Ordinal)) return null;
        // Invariant, no sign: a crafted project file must not glide in "+1" or "۱" or a space.
        // The count is built the same way Layer() wrote it.
        return int.TryParse(source.AsSpan(LayerPrefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n >= 1
            ? n
            : null;
    }
    public const string OnAirBadge = "NO AR";
    public const string PreviewBadge = "PREVIEW";

    public const string NoTime = "--:--:--.--";
    public const string NothingSelected = "nenhum";
    public const string EmptyCell = "célula vazia";
    public const string NothingOnAir = "nada no ar";

    public const string Countdown = "Regressivo (tempo que falta)";
    public const string CountUp = "Progressivo (tempo decorrido)";
    public const string ClickTip = "Clique para alternar regressivo / progressivo";
    public const string Hide = "Esconder o tempo do clipe";
    public const string Show = "Mostrar o tempo do clipe";
    public const string ToggleTip = "Mostrar / esconder o TEMPO DO CLIPE junto deste painel";

    /// <summary>
    /// The warning window: within the last ten seconds of a clip on air that does not loop,
    /// <see cref="Warns"/> is true.
    /// </summary>
    public const double WarnMs = 10_000;

    /// <summary>Which source the clock actually measures for the requested one.</summary>
    /// <remarks>
    /// Program counts only outside a composition; a layer source counts only inside a composition
    /// and while the layer is within <paramref name="layerCount"/>. Everything else counts the
    /// selection.
    /// </remarks>
    public static string Effective(string? source, bool composition, int layerCount)
    {
        if (source == Program) return composition ? Selected : Program;
        // A layer number above layerCount, or any layer outside a composition, falls back to the
        // selection.
        if (LayerOf(source) is { } layer) return composition && layer <= layerCount ? Layer(layer) : Selected;
        return Selected;
    }

    /// <summary>The clock's mode label ("regressivo"/"progressivo").</summary>
    public static string ModeLabel(bool countUp) => countUp ? "progressivo" : "regressivo";

    /// <summary>Which clip a clock row is measuring, named for what it is.</summary>
    public static string SourceLabel(string? source) => source switch
    {
        Program => ProgramLabel,
        _ when LayerOf(source) is { } layer => CompositionText.LayerTitle(null, layer),
        _ => SelectedLabel,
    };

    /// <summary>The clock panel's heading, built from the pieces that actually apply (blank ones
    /// dropped, the rest trimmed and joined by " · ").</summary>
    public static string Heading(params string[] parts)
        => string.Join(" · ", parts.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim()));

    /// <summary>
    /// The clock text to the hundredth of a second. Elapsed is FLOORED and remaining CEILED, so a
    /// count-up never shows the end before it is reached and a countdown never shows zero before
    /// the clip is over. No length gives <see cref="NoTime"/>.
    /// </summary>
    public static string Clock(double elapsedMs, double lengthMs, bool countUp)
    {
        // Written as !(x > 0) so a NaN length is caught as well as zero and negatives.
        if (!(lengthMs > 0)) return NoTime;
        // A non-finite elapsed counts as 0, and the value is clamped into [0, length] before
        // rounding.
        var clamped = Math.Clamp(double.IsFinite(elapsedMs) ? elapsedMs : 0d, 0d, lengthMs);
        // The 1e-7 nudge absorbs floating error, so 1230ms exactly is 123 centiseconds and not
        // 122; remaining 1234.5ms of 2000 elapsed 765.5 ceils to 124.
        var cs = countUp
            ? (long)Math.Floor(clamped / 10d + 1e-7)
            : (long)Math.Ceiling((lengthMs - clamped) / 10d - 1e-7);
        cs = Math.Max(0L, cs);
        // Centiseconds split into fields: 366100 cs gives 01:01:01.00 (360000 per hour, 6000 per
        // minute, 100 per second).
        var body = string.Format(CultureInfo.InvariantCulture,
            "{0:00}:{1:00}:{2:00}.{3:00}",
            cs / 360000, (cs / 6000) % 60, (cs / 100) % 60, cs % 100);
        return countUp ? body : "-" + body;
    }

    /// <summary>Progress bar fraction: 0 at elapsed 0, 1 at end. Unknown when there is no length.</summary>
    public static double Progress(double elapsedMs, double lengthMs)
        => lengthMs > 0 && double.IsFinite(elapsedMs) ? Math.Clamp(elapsedMs / lengthMs, 0, 1) : 0;

    /// <summary>
    /// The clip's own length: its out point, else its full length, cut back to its in point.
    /// A clip with no out point counts its whole probed duration. A clip <i>with</i> an out point
    /// is trimmed to it when that is shorter than the duration (or the duration is unknown).
    /// </summary>
    public static double LengthMs(double durationSeconds, double inSeconds, double outSeconds, bool hasOutPoint)
    {
        // A zero, negative or NaN duration counts as unknown (0).
        var duration = durationSeconds > 0 ? durationSeconds : 0d;
        // With duration 60 s, an out point of 45 s gives end 45; an out point of 90 s is capped to
        // 60; with duration unknown, 90 s is used as is.
        var end = hasOutPoint && outSeconds > 0
            ? (duration > 0 && outSeconds < duration ? outSeconds : (duration > 0 ? duration : outSeconds))
            : duration;
        // A negative in point counts as 0, and an in point past the end gives length 0; e.g. end
        // 45, in 5 gives 40000 ms.
        return end > 0 ? Math.Max(0, end - Math.Max(0, inSeconds)) * 1000d : 0;
    }

    /// <summary>True when the clock should warn: it is on air, not looping (a loop has
    /// no end), the clip has a length, and the residual is inside the warning window.</summary>
    public static bool Warns(double elapsedMs, double lengthMs, bool onAir, bool loops)
        => onAir && !loops && lengthMs > 0 && lengthMs - Math.Clamp(elapsedMs, 0, lengthMs) <= WarnMs;
}
