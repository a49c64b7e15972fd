/*
 * Checks how output slices are planned and drawn. SliceMath.Plan turns slices, source size, design
 * size and output size into a list of draws plus a scale, and SliceBlit.Render copies pixels
 * according to that plan. Tiny BGRA pictures that carry a value in the blue byte make the result
 * easy to read back. Split, SnapRotation and ScreenLayout.From are checked on their own.
 */
using RalvaNo.Core.Models;

namespace RalvaNo.Core.Tests;

public class SliceTests
{
    /// <summary>A BGRA picture whose blue byte is the pixel's value.</summary>
    private static byte[] Picture(int w, int h, Func<int, int, byte> value)
    {
        var p = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++) p[(y * w + x) * 4] = value(x, y);
        return p;
    }

    /// <summary>
    /// Reads back the blue byte of every pixel, in row order.
    /// </summary>
    private static byte[] Blue(byte[] bgra, int w, int h) =>
        Enumerable.Range(0, w * h).Select(i => bgra[i * 4]).ToArray();

    /// <summary>
    /// A two-row slice whose output box is the same size as its input box, so only position, turn
    /// and mirror change.
    /// </summary>
    private static OutputSlice Slice(int inX, int inW, int outX, int rotation = 0, bool flipH = false) => new()
    {
        InX = inX, InY = 0, InW = inW, InH = 2, OutX = outX, OutY = 0, OutW = inW, OutH = 2, Rotation = rotation, FlipH = flipH,
    };

    [Fact]
    public void SlicesSwappedOnTheScreenAreCutAndPlacedExactly()
    {
        // The left and right halves of a 4×2 picture trade places with no scaling, so every draw
        // is exact.
        var plan = SliceMath.Plan([Slice(0, 2, 2), Slice(2, 2, 0)], 4, 2, 4, 2, 4, 2);
        Assert.All(plan.Draws, d => Assert.True(d.Exact));
        var src = Picture(4, 2, (x, y) => (byte)(10 * y + x + 1));
        var dst = SliceBlit.Render(plan, src, 4, 2);
        // Source rows are 1 2 3 4 and 11 12 13 14; after the swap they read 3 4 1 2 and 13 14 11
        // 12.
        Assert.Equal(new byte[] { 3, 4, 1, 2, 13, 14, 11, 12 }, Blue(dst, 4, 2));

        // In an 8×8 output the 4×2 design scales by min(8/4, 8/2) = 2, so it is 8 wide and 4 tall,
        // centred from Y 2 to 6.
        var big = SliceMath.Plan([Slice(0, 2, 2), Slice(2, 2, 0)], 4, 2, 4, 2, 8, 8);
        Assert.Equal(2, big.Scale);
        Assert.Equal((0, 4, 4, 8), (big.Draws[1].X0, big.Draws[1].X1, big.Draws[0].X0, big.Draws[0].X1));
        Assert.Equal((2, 6), (big.Draws[0].Y0, big.Draws[0].Y1));
    }

    /// <summary>
    /// Source 1 2 / 3 4: a 90° turn gives 3 1 / 4 2, 180° gives 4 3 / 2 1, −90° gives 2 4 / 1 3,
    /// and a horizontal mirror gives 2 1 / 4 3.
    /// </summary>
    [Theory]
    [InlineData(90, false, new byte[] { 3, 1, 4, 2 })]
    [InlineData(180, false, new byte[] { 4, 3, 2, 1 })]
    [InlineData(-90, false, new byte[] { 2, 4, 1, 3 })]
    [InlineData(0, true, new byte[] { 2, 1, 4, 3 })]
    public void TurnedAndMirroredSlicesLandTheRightWayRound(int rotation, bool flipH, byte[] expected)
    {
        var plan = SliceMath.Plan([Slice(0, 2, 0, rotation, flipH)], 2, 2, 2, 2, 2, 2);
        var src = Picture(2, 2, (x, y) => (byte)(2 * y + x + 1));
        Assert.Equal(expected, Blue(SliceBlit.Render(plan, src, 2, 2), 2, 2));
    }

    [Fact]
    public void WithoutALayoutTheCanvasIsLetterboxed()
    {
        // With no layout, 1920×1080 fitted to 1280 wide is 720 tall, so (1024 − 720) / 2 = 152
        // rows of bar sit above it and it ends at row 872.
        var plan = SliceMath.Plan(null, 1920, 1080, 1280, 1024);
        Assert.Equal(new SliceDraw(0, 0, 1920, 1080, 0, 152, 1280, 872, 0, false), Assert.Single(plan.Draws));
        Assert.True(plan.Scaled);
        // The same inputs give an equal plan.
        Assert.Equal(plan, SliceMath.Plan(null, 1920, 1080, 1280, 1024));

        var dst = SliceBlit.Render(SliceMath.Plan(null, 2, 1, 2, 2), new byte[8], 0, 0);
        // Every output pixel comes out opaque black.
        Assert.All(Enumerable.Range(0, 4), i => Assert.Equal(new byte[] { 0, 0, 0, 255 }, dst[(i * 4)..(i * 4 + 4)]));
        Assert.Throws<ArgumentException>(() => SliceBlit.Render(plan, new byte[16], 2, 2, 8, 2, 2, new byte[10], 8));
    }

    [Fact]
    public void SplitTilesMeetWithoutGaps()
    {
        // Ten tiles share 3 rows: each covers the full width, each starts where the previous one
        // ended, and their heights add up to 3.
        var tiles = SliceMath.Split(7, 3, 0, 10);
        Assert.Equal(10, tiles.Count);
        Assert.All(tiles, t => Assert.Equal((0, 7), (t.InX, t.InW)));
        for (int i = 1; i < tiles.Count; i++) Assert.Equal(tiles[i - 1].InY + tiles[i - 1].InH, tiles[i].InY);
        Assert.Equal(3, tiles.Sum(t => t.InH));
        Assert.Empty(SliceMath.Split(0, 3, 2, 2));
    }

    [Theory]
    [InlineData(45, 90)]
    [InlineData(-90, 270)]
    public void RotationSnapsToAQuarterTurn(int degrees, int expected) => Assert.Equal(expected, SliceMath.SnapRotation(degrees));

    [Fact]
    public void LayoutKeepsOnlyEnabledSlicesAndAValidDesign()
    {
        var off = Slice(0, 2, 0);
        off.Enabled = false;
        // A layout whose slices are all disabled is null.
        Assert.Null(ScreenLayout.From([off], 100, 100));
        var layout = ScreenLayout.From([off, Slice(0, 1, 0)], 0, 100)!;
        Assert.Equal(2, Assert.Single(layout.Slices).InW);
        // A design width of 0 is not kept.
        Assert.Null(layout.DesignWidth);
    }
}
