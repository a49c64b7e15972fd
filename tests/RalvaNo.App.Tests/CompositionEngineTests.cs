using RalvaNo.App.CompositionMode;
using RalvaNo.Core.Models;
using RalvaNo.Core.Playback;

namespace RalvaNo.App.Tests;

/// <summary>The rules the grid engine's cut and trim rest on (the engine itself needs a WPF dispatcher).</summary>
public class CompositionEngineTests
{
    [Fact]
    public void ACutHasNoFadeForTheReplacedClipToFinish()
    {
        // Begin takes the layer's transition as the fade; the tick lets the outgoing clip go only when a fade ends.
        var layer = new CompositionLayer { Transition = CompositionOptions.TransitionCut, TransitionMs = 500 };
        var p = new LayerPlayer(layer) { FadeStartMs = 1000, FadeMs = CompositionRules.EffectiveTransitionMs(layer) };
        Assert.Equal(0, p.FadeMs);
        Assert.False(p.Fading(1000));
        Assert.Equal(1, p.Mix(1000));
    }

    [Fact]
    public void AGridClipRunsBetweenItsInAndOut()
    {
        var item = new MediaItem { Kind = MediaKind.File, InPoint = TimeSpan.FromSeconds(2), OutPoint = TimeSpan.FromSeconds(8) };
        double inMs = RuntimePool.InOf(item);
        long outMs = RuntimePool.OutOf(item);
        Assert.Equal((2000d, 8000L), (inMs, outMs));

        // Loop: the runtime jumps back to IN at OUT, and that is one pass.
        var clock = new LayerClock();
        clock.Start(0, inMs, outMs, CompositionOptions.PlayLoop, AutopilotPlan.Off, 0);
        Assert.Equal(6000, clock.DurationMs);
        Assert.False(clock.Observe(100, 7950, false).Wrapped);
        Assert.True(clock.Observe(200, 2000, false).Wrapped);
        Assert.Equal(1, clock.Loops);

        // OnceHold: the runtime stops at OUT, and the layer has ended there.
        clock.Start(0, inMs, outMs, CompositionOptions.PlayOnceHold, AutopilotPlan.Off, 0);
        Assert.True(clock.Observe(100, 8000, true).Ended);
        Assert.Equal(0, clock.RemainingMs);
    }
}
