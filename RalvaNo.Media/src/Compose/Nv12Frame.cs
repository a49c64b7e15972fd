namespace RalvaNo.Media.Compose;

/// <summary>
/// A reference-counted NV12 frame. Its buffer goes back to the producer once all consumers
/// release it.
/// </summary>
public sealed class Nv12Frame
{
    private readonly Action<Nv12Frame> _free;
    /// <summary>
    /// The creator holds the first reference; each Retain needs one matching Release.
    /// </summary>
    private int _references = 1;

    internal Nv12Frame(byte[] data, int width, int height, Action<Nv12Frame> free)
    {
        Data = data;
        Width = width;
        Height = height;
        _free = free;
    }

    public byte[] Data { get; }
    public int Width { get; }
    public int Height { get; }
    public int Size => Width * Height * 3 / 2;

    public void Retain() => Interlocked.Increment(ref _references);

    public void Release()
    {
        // Only the release that takes the count to zero returns the buffer, so it is freed exactly
        // once.
        if (Interlocked.Decrement(ref _references) == 0)
        {
            _free(this);
        }
    }
}
