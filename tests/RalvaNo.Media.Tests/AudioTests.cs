/*
 * Exercises OutputRing, a frame queue that pads a short read with silence, drops its oldest frames
 * when a write overflows it, and can start with silence already queued.
 */
using RalvaNo.Media.Audio;

namespace RalvaNo.Media.Tests;

public class AudioTests
{
    [Fact]
    public void RingHandsOnTheSamplesAndPadsAnUnderrunWithSilence()
    {
        var ring = new OutputRing(48000, 480, 0);
        ring.Write([1, 2, 3, 4], 2);
        var dst = new float[8];
        // The 9s prove that the trailing zeros were written by Read and not left over.
        Array.Fill(dst, 9f);
        // Read counts frames: the 8 floats hold 4 two-sample frames, but only 2 were queued, so 2
        // comes back.
        Assert.Equal(2, ring.Read(dst, 4));
        Assert.Equal([1, 2, 3, 4, 0, 0, 0, 0], dst);
    }

    // Mono ring of 10 frames (100 Hz / 10). Positive: write that many frames numbered on from 1;
    // negative: read and drop that many. Then the 10 frames left are read.
    [Theory]
    [InlineData(new[] { 6, 6 }, 3)]
    [InlineData(new[] { 6, -4, 8, 2 }, 7)]
    [InlineData(new[] { 12 }, 3)]
    public void FullRingDropsTheOldestSamples(int[] steps, int firstKept)
    {
        var ring = new OutputRing(100, 1, 0, 1);
        var next = 1;
        foreach (var n in steps)
        {
            // Second case: 1–6 are written and 1–4 are read, so 7–14 fill the ring to 5–14, and
            // then 15–16 push out 5 and 6.
            if (n < 0) { ring.Read(new float[-n], -n); continue; }
            ring.Write(Enumerable.Range(next, n).Select(v => (float)v).ToArray(), n);
            next += n;
        }
        var dst = new float[10];
        Assert.Equal(10, ring.Read(dst, 10));
        Assert.Equal(Enumerable.Range(firstKept, 10).Select(v => (float)v), dst);
    }

    [Theory]
    [InlineData(3, 5)]
    [InlineData(50, 10)]   // never more than the ring holds
    public void PrefillIsSilenceQueuedAheadOfTheFirstWrite(int prefill, int queued)
    {
        var ring = new OutputRing(100, 1, prefill, 1);
        ring.Write([7, 7], 2);
        var dst = new float[20];
        // The prefill counts against the 10-frame capacity, so 50 ends as 8 silent frames before
        // the two 7s.
        Assert.Equal(queued, ring.Read(dst, 20));
        Assert.All(dst[..(queued - 2)], s => Assert.Equal(0, s));
        Assert.Equal([7, 7], dst[(queued - 2)..queued]);
    }
}
