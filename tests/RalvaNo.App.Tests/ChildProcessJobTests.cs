/*
 * Checks ChildProcessJob.PriorityFor, which maps a child's current priority class to the one it
 * should run at. On air, Normal is raised to AboveNormal. Off air, AboveNormal drops back to
 * Normal. BelowNormal keeps its class either way.
 */
using System.Diagnostics;
using RalvaNo.App.Services;

namespace RalvaNo.App.Tests;

public class ChildProcessJobTests
{
    [Fact]
    public void OnAirRaisesTheChildrenButLeavesConversionsBelowNormal()
    {
        // ConversionJob starts its ffmpeg at BelowNormal; the job's raise must not undo that.
        uint below = (uint)ProcessPriorityClass.BelowNormal;
        Assert.Equal(below, ChildProcessJob.PriorityFor(below, live: true));
        Assert.Equal(below, ChildProcessJob.PriorityFor(below, live: false));
        Assert.Equal((uint)ProcessPriorityClass.AboveNormal, ChildProcessJob.PriorityFor((uint)ProcessPriorityClass.Normal, live: true));
        Assert.Equal((uint)ProcessPriorityClass.Normal, ChildProcessJob.PriorityFor((uint)ProcessPriorityClass.AboveNormal, live: false));
    }
}
