namespace RalvaNo.Core.Models;

/// <summary>A rectangle in integer pixel coordinates, with right/bottom edges.</summary>
public readonly record struct PixelRect(int X, int Y, int W, int H)
{
    /// <summary>
    /// Right and Bottom are exclusive: X + W, Y + H.
    /// </summary>
    public int Right => X + W;
    public int Bottom => Y + H;
}
