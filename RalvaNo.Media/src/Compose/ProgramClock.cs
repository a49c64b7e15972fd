namespace RalvaNo.Media.Compose;

/// <summary>
/// The step-driven clock: position is FRAMES, published once per rendered frame together
/// with the frame rate.
/// </summary>
public static class ProgramClock
{
    /// <summary>
    /// Before the first publish, readers see tick 0 at 30 fps.
    /// </summary>
    private static State s_frame = new(0, 30.0);

    /// <summary>
    /// One reading of the clock: the published frame tick and fps TOGETHER, in one object, so a
    /// reader can never combine a tick from one publish with an fps from another.
    /// </summary>
    private sealed record State(long Tick, double Fps);

    /// <summary>
    /// The published clock (tick, fps) as one coherent pair (see <see cref="State"/>).
    /// </summary>
    public static (long Tick, double Fps) Current
    {
        get { var s = Volatile.Read(ref s_frame); return (s.Tick, s.Fps); }
    }

    /// <summary>
    /// A fresh immutable State is swapped in whole, so readers never see a half-written pair.
    /// </summary>
    public static void Publish(long tick, double fps) => Volatile.Write(ref s_frame, new State(tick, fps));

    /// <summary>
    /// The shared wall-time offset, stored as ticks and read and written atomically.
    /// </summary>
    private static long s_wallOffsetTicks;

    public static TimeSpan WallOffset
    {
        get => TimeSpan.FromTicks(Interlocked.Read(ref s_wallOffsetTicks));
        // A TimeSpan is a 64-bit value, so the ticks are stored through Interlocked to avoid torn
        // reads on 32-bit runtimes.
        set => Interlocked.Exchange(ref s_wallOffsetTicks, value.Ticks);
    }
}
