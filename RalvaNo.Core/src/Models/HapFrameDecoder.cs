/*
 * Decodes a packet of length-prefixed sections into one or two texture byte arrays. The arrays are
 * kept between calls and reused. Decode checks whether the first section holds two images; if not,
 * it reads the whole packet as one image. Each image gives its format in the low nibble of the
 * section type and its storage in the high nibble: stored, a single Snappy block, or a chunk
 * table. Texture and Formats stay valid only until the next Decode.
 */
using System.Buffers.Binary;

namespace RalvaNo.Core.Models;

public sealed class HapFrameDecoder
{
    /// <summary>
    /// _formats and _lengths are cleared on each Decode, while _buffers keeps its arrays so later
    /// frames can reuse them. A texture may be shorter than its array, which is why _lengths is
    /// kept.
    /// </summary>
    private readonly List<HapFormat> _formats = [];
    private readonly List<byte[]> _buffers = [];
    private readonly List<int> _lengths = [];

    /// <summary>O que <see cref="Decode"/> acabou de ler, um por textura.</summary>
    public IReadOnlyList<HapFormat> Formats => _formats;

    /// <summary>A textura pedida, sem cópia.</summary>
    public ReadOnlySpan<byte> Texture(int index) => _buffers[index].AsSpan(0, _lengths[index]);

    public bool Decode(ReadOnlySpan<byte> packet)
    {
        _formats.Clear();
        _lengths.Clear();
        var pos = 0;
        if (!Section(packet, ref pos, packet.Length, out var type, out var start, out var length))
            return false;
        // Type 0x0D holds images inside its body. The packet is rejected unless exactly two images
        // decode there.
        if (type == 0x0D)
        {
            var limit = start + length;
            pos = start;
            while (pos < limit && _formats.Count < 2)
                if (!DecodeImage(packet, ref pos, limit)) return false;
            return _formats.Count == 2;
        }
        // For any other type the first section is itself the image, so parsing starts again from
        // the beginning of the packet.
        pos = 0;
        return DecodeImage(packet, ref pos, packet.Length);
    }

    internal static bool Section(ReadOnlySpan<byte> p, ref int pos, int end, out byte type, out int start, out int length)
    {
        type = 0;
        start = 0;
        length = 0;
        if (pos + 4 > end) return false;
        // The header is a 3-byte little-endian length followed by a type byte; for example, 10 00
        // 00 A1 is a 16-byte body of type 0xA1.
        long len = p[pos] | (p[pos + 1] << 8) | (p[pos + 2] << 16);
        type = p[pos + 3];
        pos += 4;
        // A 3-byte length of zero means a 4-byte little-endian length follows, which allows bodies
        // of 16 MiB and more.
        if (len == 0)
        {
            if (pos + 4 > end) return false;
            len = (uint)(p[pos] | (p[pos + 1] << 8) | (p[pos + 2] << 16) | (p[pos + 3] << 24));
            pos += 4;
        }
        // The body must end at or before end; on success pos moves past the body.
        if (len > end - pos) return false;
        start = pos;
        length = (int)len;
        pos += length;
        return true;
    }

    private bool DecodeImage(ReadOnlySpan<byte> p, ref int pos, int end)
    {
        if (!Section(p, ref pos, end, out var type, out var start, out var length))
            return false;
        if (!HapFormats.IsKnown(type & 0x0F))
            return false;
        var format = (HapFormat)(byte)(type & 0x0F);
        // Each decoded image fills the next texture slot, so in a two-image packet the second
        // image goes into slot 1.
        var index = _formats.Count;
        var data = p.Slice(start, length);
        switch (type & 0xF0)
        {
            // Stored data is copied as it is.
            case 0xA0:
                var raw = Reserve(index, data.Length);
                if (raw is null) return false;
                data.CopyTo(raw);
                return Finish(index, format, data.Length);
            // One Snappy block: its header gives the size to reserve before decompressing.
            case 0xB0:
                if (!Snappy.TryGetUncompressedLength(data, out var len, out _))
                    return false;
                var snappy = Reserve(index, len);
                if (snappy is null || !Snappy.Decompress(data, snappy.AsSpan(0, len)))
                    return false;
                return Finish(index, format, len);
            case 0xC0:
                return DecodeChunks(data, index, format);
        }
        return false;
    }

    private bool DecodeChunks(ReadOnlySpan<byte> data, int index, HapFormat format)
    {
        var pos = 0;
        // The chunk body must start with a section of type 0x01 that holds the chunk table.
        if (!Section(data, ref pos, data.Length, out var type, out var start, out var length) || type != 0x01)
            return false;
        byte[]? modes = null;
        int[]? sizes = null, offsets = null;
        var pos2 = start;
        var end2 = start + length;
        while (pos2 < end2)
        {
            if (!Section(data, ref pos2, end2, out var id, out var s, out var l))
                return false;
            // Mode bytes, 32-bit sizes and optional 32-bit offsets are read; other section ids are
            // skipped.
            switch (id)
            {
                case 0x02: modes = data.Slice(s, l).ToArray(); break;
                case 0x03: sizes = ReadU32(data.Slice(s, l)); break;
                case 0x04: offsets = ReadU32(data.Slice(s, l)); break;
            }
        }
        if (modes is null || sizes is null)
            return false;
        var count = modes.Length;
        // Every table must describe the same non-zero number of chunks.
        if (count == 0 || sizes.Length != count || (offsets is not null && offsets.Length != count))
            return false;

        // Chunk data starts right after the table section; offsets are counted from there.
        var blobAfterTable = pos;
        var positions = new int[count];
        var uncompressed = new int[count];
        long runningOffset = 0, uncompressedSum = 0;
        for (var i = 0; i < count; i++)
        {
            // With no offset table, chunks are taken to follow one another, each starting at the
            // running sum of the sizes before it.
            long position = blobAfterTable + (offsets is not null ? offsets[i] : runningOffset);
            runningOffset += sizes[i];
            // A -1 from ReadU32 fails here, either as a negative size or as a position before the
            // data; so does any chunk that runs past the body.
            if (sizes[i] < 0 || position < blobAfterTable || position + sizes[i] > data.Length)
                return false;
            positions[i] = (int)position;
            ReadOnlySpan<byte> slice = data.Slice(positions[i], sizes[i]);
            switch (modes[i])
            {
                // Mode 0x0A is stored as it is; mode 0x0B is Snappy. Any other mode rejects the
                // frame.
                case 0x0A:
                    uncompressed[i] = sizes[i];
                    break;
                case 0x0B:
                    if (!Snappy.TryGetUncompressedLength(slice, out uncompressed[i], out _))
                        return false;
                    break;
                default:
                    return false;
            }
            uncompressedSum += uncompressed[i];
        }
        // This first pass only checks the chunks and adds up their output sizes, so one buffer of
        // the exact total is reserved before anything is written.
        if (uncompressedSum > int.MaxValue)
            return false;

        var texture = Reserve(index, (int)uncompressedSum);
        if (texture is null)
            return false;
        var wrote = 0;
        // The second pass writes the chunks back to back. Decompress fails unless it fills exactly
        // uncompressed[i] bytes.
        for (var i = 0; i < count; i++)
        {
            ReadOnlySpan<byte> slice = data.Slice(positions[i], sizes[i]);
            Span<byte> output = texture.AsSpan(wrote, uncompressed[i]);
            if (modes[i] == 0x0A)
                slice.CopyTo(output);
            else if (!Snappy.Decompress(slice, output))
                return false;
            wrote += uncompressed[i];
        }
        return Finish(index, format, (int)uncompressedSum);
    }

    private static int[] ReadU32(ReadOnlySpan<byte> table)
    {
        // Bytes beyond a multiple of 4 are ignored; the count check in DecodeChunks rejects such
        // tables.
        var value = new int[table.Length / 4];
        for (var i = 0; i < value.Length; i++)
        {
            var v = BinaryPrimitives.ReadUInt32LittleEndian(table.Slice(i * 4, 4));
            // Values above int.MaxValue become -1 so that DecodeChunks can reject them.
            value[i] = v > int.MaxValue ? -1 : (int)v;
        }
        return value;
    }

    private byte[]? Reserve(int index, int length)
    {
        // Refuses negative sizes and sizes over 512 MiB.
        if (length < 0 || length > 512 * 1024 * 1024)
            return null;
        while (_buffers.Count <= index) _buffers.Add(Array.Empty<byte>());
        // Grows an array only when it is too small. Arrays are not zeroed, so every path writes
        // the whole texture length before Finish is called.
        if (_buffers[index].Length < length) _buffers[index] = GC.AllocateUninitializedArray<byte>(length);
        return _buffers[index];
    }

    private bool Finish(int index, HapFormat format, int length)
    {
        _formats.Add(format);
        // Stores a length for each slot; Decode clears this list, so each slot's length is
        // normally appended.
        if (_lengths.Count <= index) _lengths.Add(length);
        else _lengths[index] = length;
        return true;
    }
}
