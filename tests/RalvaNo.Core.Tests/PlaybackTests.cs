/*
 * Checks the timing pieces behind playback. LayerClock is started once and then fed periodic
 * observations of time and position. Each Observe returns a LayerTick of flags, and later calls
 * depend on what earlier ones recorded, such as the loop count and whether autopilot already
 * fired. ClipTime, FadeMath and Playlist are checked with worked numbers. EventTimer is driven by
 * a hand-advanced TimeProvider so its elapsed time is exact.
 */
using RalvaNo.Core.Models;
using RalvaNo.Core.Playback;
using RalvaNo.Core.Timers;

namespace RalvaNo.Core.Tests;

public class PlaybackTests
{
    [Fact]
    public void OnceClearClipFadesWithinItsTransitionThenEndsOnce()
    {
        var clock = new LayerClock();
        // Starts at time 0 at position 0 for a 5000 ms clip, autopilot off, with a 1000 ms
        // transition.
        clock.Start(0, 0, 5000, "OnceClear", AutopilotPlan.Off, 1000);

        Assert.Equal(LayerTick.None, clock.Observe(100, 3000, false));
        // At 4200 ms, 800 ms from the end and so inside the 1000 ms transition, only the third
        // flag is set.
        Assert.Equal(new LayerTick(false, false, true, false), clock.Observe(200, 4200, false));
        Assert.Equal(new LayerTick(false, false, false, true), clock.Observe(300, 4990, true));
        // The end was already reported at 4990, so reaching 5000 reports nothing more.
        Assert.Equal(LayerTick.None, clock.Observe(400, 5000, true));
        Assert.True(clock.Ended);
        Assert.Equal(0, clock.RemainingMs);
    }

    [Fact]
    public void LoopsPlanFiresLeadMsBeforeTheEndOfItsLastPassOnce()
    {
        var clock = new LayerClock();
        // Two passes of 5000 ms with a 500 ms lead, so the change is 10000 ms away at the start.
        clock.Start(0, 0, 5000, "Loop", AutopilotPlan.Create("Next", "Loops", 2), 500);
        Assert.Equal(10000, clock.ChangeInMs);
        Assert.True(clock.Warn(10));

        Assert.False(clock.Observe(1000, 4600, false).Acts);
        Assert.False(clock.Observe(1050, 4400, false).Wrapped);   // small jitter is no wrap
        // A jump from 4400 back to 100 counts as a wrap, so one pass is done and 5000 − 100 = 4900
        // ms remain in the last pass.
        Assert.True(clock.Observe(1100, 100, false).Wrapped);
        Assert.Equal(1, clock.Loops);
        Assert.Equal(4900, clock.ChangeInMs);

        Assert.False(clock.Observe(1900, 4400, false).FireAutopilot);
        Assert.True(clock.Observe(2000, 4450, false).FireAutopilot);   // 550 left ≤ 500 + 60
        // Autopilot fires once per plan; after that, ChangeInMs has no value and Warn is false.
        Assert.False(clock.Observe(2100, 4600, false).FireAutopilot);
        Assert.Null(clock.ChangeInMs);
        Assert.False(clock.Warn(10));
    }

    [Fact]
    public void SecondsPlanFiresAtItsDeadlineAndAdoptionReArmsIt()
    {
        // The three-second plan puts the deadline 3000 ms after the start at 0, so 2999 does not
        // fire and 3000 does.
        var clock = new LayerClock { Follower = true };
        clock.Start(0, 0, 0, "Loop", AutopilotPlan.Create("Next", "Seconds", 3), 0);
        Assert.False(clock.Observe(2999, 0, false).FireAutopilot);
        Assert.True(clock.Observe(3000, 0, false).FireAutopilot);
        // TakeMissed hands over the pending tick once and is empty on the next call.
        Assert.Equal(new LayerTick(false, true, false, false), clock.TakeMissed(4000));
        Assert.Equal(LayerTick.None, clock.TakeMissed(4000));

        clock.Adopt(3100, 1000, 0);   // started 1000 ms ago: the deadline moves to 5100
        Assert.False(clock.Observe(5000, 0, false).FireAutopilot);
        // At 5000 ms, 100 ms remain before the moved deadline of 5100.
        Assert.Equal(100, clock.AutopilotDueMs);
        Assert.True(clock.Observe(5100, 0, false).FireAutopilot);
        Assert.Equal(LayerTick.None, clock.TakeMissed(7200));
    }

    /// <summary>
    /// Counting down, 765.5 ms into a 2000 ms clip leaves 1234.5 ms, shown as -00:00:01.24; a zero
    /// length has no time to show.
    /// </summary>
    [Theory]
    [InlineData(1230, 2000, true, "00:00:01.23")]
    [InlineData(765.5, 2000, false, "-00:00:01.24")]
    [InlineData(0, 0, true, ClipTime.NoTime)]
    public void ClockText(double elapsed, double length, bool countUp, string expected)
        => Assert.Equal(expected, ClipTime.Clock(elapsed, length, countUp));

    /// <summary>
    /// Length runs from in to out, so 45 − 5 = 40 s. An out point past a known duration is capped
    /// at 60 s, but with duration 0 the 90 s out point is taken whole. Without an out point the
    /// duration is used, and an in point past the end or a NaN duration gives 0.
    /// </summary>
    [Theory]
    [InlineData(60, 5, 45, true, 40000)]
    [InlineData(60, 0, 90, true, 60000)]
    [InlineData(0, 0, 90, true, 90000)]
    [InlineData(60, 0, 45, false, 60000)]
    [InlineData(60, 70, 0, false, 0)]
    [InlineData(double.NaN, 0, 0, false, 0)]
    public void ClipLengthIsCutBetweenInAndOut(double duration, double inS, double outS, bool hasOut, double expected)
        => Assert.Equal(expected, ClipTime.LengthMs(duration, inS, outS, hasOut));

    /// <summary>
    /// A layer source is kept only while its number is between 1 and the layer count; "Program" is
    /// kept outside a composition but falls back to "Selected" inside one.
    /// </summary>
    [Theory]
    [InlineData("Layer:3", true, 4, "Layer:3")]
    [InlineData("Layer:5", true, 4, "Selected")]
    [InlineData("Layer:0", true, 4, "Selected")]
    [InlineData("Program", false, 0, "Program")]
    [InlineData("Program", true, 0, "Selected")]
    public void ClockSourceFallsBackToTheSelection(string? source, bool composition, int layers, string expected)
        => Assert.Equal(expected, ClipTime.Effective(source, composition, layers));

    [Fact]
    public void WarningOnlyForAnEndingClipOnAir()
    {
        // 10 s before the end of a 60 s clip warns; 11 s before does not.
        Assert.True(ClipTime.Warns(50000, 60000, onAir: true, loops: false));
        Assert.False(ClipTime.Warns(49000, 60000, onAir: true, loops: false));
    }

    /// <summary>
    /// Smoothstep 3t² − 2t³: 250 of 1000 ms gives t = 0.25 and 0.1875 − 0.03125 = 0.15625; a zero
    /// duration or a NaN elapsed time is already complete at 1.
    /// </summary>
    [Theory]
    [InlineData(250, 1000, 0.15625)]
    [InlineData(10, 0, 1)]
    [InlineData(double.NaN, 1000, 1)]
    public void FadeIsASmoothstep(double elapsed, int ms, double expected)
        => Assert.Equal(expected, FadeMath.Eased(elapsed, ms), 12);

    [Fact]
    public void FadeQuantizesToSteps() => Assert.Equal(128.0 / 256, FadeMath.Quantize(0.5009));

    [Fact]
    public void PlaylistStepsAndMovesClamped()
    {
        // Steps stop at the ends instead of wrapping, and an unknown item restarts at the first
        // one. Move clamps its target to the last index and returns -1 for an unknown item, and
        // FindByPath ignores case.
        var list = new Playlist();
        var a = MediaItem.FromFile("/m/A.mp4");
        var b = MediaItem.FromFile("/m/b.mp4");
        var c = MediaItem.FromFile("/m/c.mp4");
        Assert.Null(list.Next(null));
        list.AddRange([a, b, c]);
        Assert.Same(a, list.Next(null));
        Assert.Same(c, list.Next(c));
        Assert.Same(a, list.Previous(a));
        Assert.Same(a, list.Next(MediaItem.FromFile("/x.mp4")));
        Assert.Equal(2, list.Move(a, 99));
        Assert.Equal([b, c, a], list.Items);
        Assert.Equal(-1, list.Move(MediaItem.FromFile("/x.mp4"), 0));
        Assert.Same(a, list.FindByPath("/M/a.MP4"));
    }

    /// <summary>
    /// A TimeProvider frozen at 10:00 UTC that moves only through Advance, so timer readings are
    /// exact.
    /// </summary>
    private sealed class ManualTime : TimeProvider
    {
        private DateTimeOffset _now = new(2026, 1, 1, 10, 0, 0, TimeSpan.Zero);
        public override DateTimeOffset GetUtcNow() => _now;
        public override TimeZoneInfo LocalTimeZone => TimeZoneInfo.Utc;
        public void Advance(double seconds) => _now = _now.AddSeconds(seconds);
    }

    [Fact]
    public void CountdownRunsPausesAndReachesZeroOnce()
    {
        var time = new ManualTime();
        // Counts down from 10 s; ReachedZero is counted to check how often it fires.
        var timer = new EventTimer(time) { Mode = TimerMode.Countdown, CountdownFrom = TimeSpan.FromSeconds(10) };
        int fired = 0;
        timer.ReachedZero += () => fired++;

        timer.Start();
        time.Advance(4);
        Assert.Equal(TimeSpan.FromSeconds(6), timer.Current);
        // Toggle pauses, so the 100 s that pass afterwards leave 6 s on the timer and the tick
        // fires nothing.
        timer.Toggle();
        time.Advance(100);
        Assert.Equal(TimeSpan.FromSeconds(6), timer.Current);
        timer.Tick();
        Assert.Equal(0, fired);

        timer.Toggle();
        time.Advance(7);
        // Seven more seconds would reach -1 s, but the countdown stops at zero and fires only once
        // however many ticks follow.
        Assert.Equal(TimeSpan.Zero, timer.Current);
        timer.Tick();
        timer.Tick();
        Assert.Equal(1, fired);

        // Adjusting at zero and ticking again raises ReachedZero a second time.
        timer.Adjust(TimeSpan.FromSeconds(-1));
        timer.Tick();
        Assert.Equal(2, fired);

        timer.Pause();
        timer.Start();   // a finished countdown starts again from the full time
        Assert.Equal(TimeSpan.FromSeconds(9), timer.Current);
    }

    [Fact]
    public void RestoreAndClockMode()
    {
        var time = new ManualTime();
        var timer = new EventTimer(time) { Mode = TimerMode.CountUp };
        // A negative restored value reads as zero in count-up mode.
        timer.Restore(TimeSpan.FromSeconds(-3), running: false);
        Assert.Equal(TimeSpan.Zero, timer.Current);
        timer.Restore(TimeSpan.FromSeconds(30), running: true);
        time.Advance(10);
        Assert.Equal(TimeSpan.FromSeconds(40), timer.Current);
        // Clock mode ignores the count and shows the provider's time of day, 10 s after 10:00.
        timer.Mode = TimerMode.Clock;
        Assert.Equal(new TimeSpan(10, 0, 10), timer.Current);
    }
}
