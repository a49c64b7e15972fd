using System.Buffers.Binary;

namespace RalvaNo.Core.Sync;

/// <summary>
/// Length-prefixed framing for every sync channel. Each frame is:
/// - a 4-byte big-endian payload length, counted from the kind byte;
/// - one kind byte (1 = JSON, 2 = file data: an 8-byte offset then raw bytes);
/// - the payload.
/// </summary>
public static class FrameCodec
{
    public const byte KindJson = 1;
    public const byte KindData = 2;

    public static byte[] Encode(byte kind, ReadOnlySpan<byte> payload)
    {
        var frame = new byte[5 + payload.Length];
        // The length counts the kind byte too, so an empty payload encodes as length 1.
        BinaryPrimitives.WriteUInt32BigEndian(frame, (uint)(payload.Length + 1));
        frame[4] = kind;
        payload.CopyTo(frame.AsSpan(5));
        return frame;
    }

    public static byte[] EncodeData(long offset, ReadOnlySpan<byte> bytes)
    {
        var payload = new byte[8 + bytes.Length];
        // The offset is written as unsigned; a negative offset round-trips through ParseData
        // unchanged.
        BinaryPrimitives.WriteUInt64BigEndian(payload, (ulong)offset);
        bytes.CopyTo(payload.AsSpan(8));
        return Encode(KindData, payload);
    }

    public static (long Offset, ReadOnlyMemory<byte> Bytes) ParseData(ReadOnlyMemory<byte> payload)
    {
        // Only the 8-byte offset is required; an empty data block is valid.
        if (payload.Length < 8) throw new InvalidDataException("Bloco de arquivo inválido.");
        return ((long)BinaryPrimitives.ReadUInt64BigEndian(payload.Span), payload[8..]);
    }
}

/// <summary>
/// Incremental frame decoder: feed it whatever a socket read returned and it
/// yields every complete frame, buffering the partial tail for the next feed.
/// </summary>
public sealed class FrameDecoder
{
    /// <summary>
    /// It leaves room for a 16 MiB payload plus a small header.
    /// </summary>
    public int MaxFrame { get; init; } = SyncProtocol.MaxJsonFrame + 16;

    private byte[] _buffer = new byte[64 * 1024];
    private int _length;

    public void Feed(ReadOnlySpan<byte> data, Action<byte, ReadOnlyMemory<byte>> onFrame)
    {
        if (_length + data.Length > _buffer.Length)
        {
            // At least doubles, so growth is amortised even across many small feeds.
            var bigger = new byte[Math.Max(_buffer.Length * 2, _length + data.Length)];
            Buffer.BlockCopy(_buffer, 0, bigger, 0, _length);
            _buffer = bigger;
        }
        data.CopyTo(_buffer.AsSpan(_length));
        _length += data.Length;

        var offset = 0;
        while (_length - offset >= 4)
        {
            var n = BinaryPrimitives.ReadUInt32BigEndian(_buffer.AsSpan(offset));
            // A zero length could not hold a kind byte, and an oversized length is rejected before
            // any buffering. Both make the stream unusable, so the decoder throws.
            if (n < 1 || n > MaxFrame)
                throw new InvalidDataException($"Quadro inválido na sincronia ({n} bytes).");
            // The frame is incomplete, so the tail waits for the next feed.
            if (_length - offset - 4 < n) break;

            var kind = _buffer[offset + 4];
            if (kind is not FrameCodec.KindJson and not FrameCodec.KindData)
                throw new InvalidDataException($"Tipo de quadro desconhecido ({kind}).");
            // Copy the payload out: it outlives the shift that recycles the buffer.
            var payload = _buffer.AsSpan(offset + 5, (int)n - 1).ToArray();
            // Advanced before the callback, so a throwing callback leaves the offset past this
            // frame. The shift below does not run in that case.
            offset += 4 + (int)n;
            onFrame(kind, payload);
        }

        if (offset > 0)
        {
            // The unparsed tail is compacted to the front. The buffer never shrinks.
            Buffer.BlockCopy(_buffer, offset, _buffer, 0, _length - offset);
            _length -= offset;
        }
    }
}
