namespace RalvaNo.Media.Gpu;

/// <summary>The layout a <see cref="SlotTexture"/> shows, which picks the pixel shader.</summary>
internal enum SlotKind { Bgra, I420, Nv12, P010, Packed, Gpu }
