namespace RalvaNo.Media.Compose;

/// <summary>A composed BGRA frame; the buffer is only valid during the call.</summary>
public delegate void ComposedFrameHandler(byte[] bgra, int w, int h, int stride, long index);

/// <summary>A composed NV12 frame at the encoder size; Retain it to keep it past the call.</summary>
public delegate void Nv12FrameHandler(Nv12Frame frame, long index);
