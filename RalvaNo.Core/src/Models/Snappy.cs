/*
 * Decompresses a Snappy block into a buffer whose size the caller already knows.
 * TryGetUncompressedLength reads the size header; callers use it to size the buffer for
 * Decompress. Decompress checks that the buffer size matches and then runs through the literal and
 * copy elements. It uses wide unaligned copies where bounds checks show the extra bytes stay
 * inside the output.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;

namespace RalvaNo.Core.Models;

public static class Snappy
{
    public static bool TryGetUncompressedLength(ReadOnlySpan<byte> src, out int length, out int header)
    {
        length = 0;
        header = 0;
        long value = 0;
        var shift = 0;
        // The size is a little-endian base-128 number of at most 5 bytes; for example, 80 01 gives
        // 128 and a header of 2 bytes.
        for (var i = 0; i < Math.Min(5, src.Length); i++)
        {
            var b = src[i];
            value |= (long)(b & 0x7F) << shift;
            if ((b & 0x80) == 0)
            {
                // Fails on values that do not fit in an int, and on input whose first 5 bytes
                // never end the number.
                if (value > int.MaxValue)
                    return false;
                length = (int)value;
                header = i + 1;
                return true;
            }
            shift += 7;
        }
        return false;
    }

    public static bool Decompress(ReadOnlySpan<byte> src, Span<byte> dst)
    {
        // Decoding starts after the size header, and dst must be exactly the declared size.
        if (!TryGetUncompressedLength(src, out var expected, out var i) || expected != dst.Length)
            return false;
        if (expected == 0)
            return true;

        var end = src.Length;
        ref var s = ref MemoryMarshal.GetReference(src);
        ref var d = ref MemoryMarshal.GetReference(dst);
        var pos = i;
        var outPos = 0;
        while (pos < end)
        {
            var tag = Unsafe.Add(ref s, pos++);
            switch (tag & 3)
            {
                case 0: // Literal
                    var len = tag >> 2;
                    // A maioria dos literais cabe em um passo de 16 bytes.
                    if (len < 16 && pos + 16 <= end && outPos + 16 <= expected)
                    {
                        // Copies 16 bytes although the literal has only len+1. The extra bytes
                        // stay inside dst because of the check above, and later elements overwrite
                        // them, since output is written in order up to expected.
                        Unsafe.WriteUnaligned(ref Unsafe.Add(ref d, outPos),
                            Unsafe.ReadUnaligned<Vector128<byte>>(in Unsafe.Add(ref s, pos)));
                        pos += len + 1;
                        outPos += len + 1;
                        break;
                    }
                    // Lengths 60 to 63 mean the real length minus one is stored in the next 1 to 4
                    // little-endian bytes.
                    if (len >= 60)
                    {
                        var extra = len - 59;
                        if (pos + extra > end)
                            return false;
                        len = 0;
                        for (var k = 0; k < extra; k++)
                            len |= Unsafe.Add(ref s, pos + k) << (8 * k);
                        pos += extra;
                        // A 4-byte length can come out negative. int.MaxValue is refused because
                        // len++ would overflow it.
                        if (len < 0 || len == int.MaxValue)
                            return false;
                    }
                    len++;
                    if (len > end - pos || len > expected - outPos)
                        return false;
                    src.Slice(pos, len).CopyTo(dst.Slice(outPos, len));
                    pos += len;
                    outPos += len;
                    break;

                default: // Cópia
                    int copyLen;
                    int offset;
                    switch (tag & 3)
                    {
                        // Tag type 1 gives lengths 4 to 11 and an 11-bit offset: the top 3 bits of
                        // the tag plus the next byte.
                        case 1:
                            if (pos >= end)
                                return false;
                            copyLen = ((tag >> 2) & 7) + 4;
                            offset = (tag >> 5 << 8) | Unsafe.Add(ref s, pos);
                            pos++;
                            break;
                        // Tag type 2 gives lengths 1 to 64 and a 16-bit little-endian offset.
                        case 2:
                            if (pos + 2 > end)
                                return false;
                            copyLen = (tag >> 2) + 1;
                            offset = Unsafe.Add(ref s, pos) | (Unsafe.Add(ref s, pos + 1) << 8);
                            pos += 2;
                            break;
                        // Tag type 3 has the same length range but a 32-bit offset.
                        default:
                            if (pos + 4 > end)
                                return false;
                            copyLen = (tag >> 2) + 1;
                            offset = Unsafe.Add(ref s, pos) | (Unsafe.Add(ref s, pos + 1) << 8) | (Unsafe.Add(ref s, pos + 2) << 16) | (Unsafe.Add(ref s, pos + 3) << 24);
                            pos += 4;
                            break;
                    }
                    // A copy may only reach back into output already written and must not pass the
                    // declared size.
                    if (offset <= 0 || offset > outPos || copyLen > expected - outPos)
                        return false;
                    var from = outPos - offset;
                    // With offset 16 or more, each 16-byte read ends before the bytes being
                    // written, so overlapping runs still repeat correctly. The 15 bytes of slack
                    // cover a final write past the end of the copy.
                    if (offset >= 16 && outPos + copyLen + 15 <= expected)
                    {
                        for (var k = 0; k < copyLen; k += 16)
                            Unsafe.WriteUnaligned(ref Unsafe.Add(ref d, outPos + k),
                                Unsafe.ReadUnaligned<Vector128<byte>>(in Unsafe.Add(ref d, from + k)));
                    }
                    else if (offset >= 8 && outPos + copyLen + 7 <= expected)
                    {
                        for (var k = 0; k < copyLen; k += 8)
                            Unsafe.WriteUnaligned(ref Unsafe.Add(ref d, outPos + k),
                                Unsafe.ReadUnaligned<ulong>(in Unsafe.Add(ref d, from + k)));
                    }
                    else
                    {
                        // Short offsets need byte-by-byte copying so that each byte sees the one
                        // just written; offset 1 with length 5 after "a" produces "aaaaa".
                        for (var k = 0; k < copyLen; k++)
                            Unsafe.Add(ref d, outPos + k) = Unsafe.Add(ref d, from + k);
                    }
                    outPos += copyLen;
                    break;
            }
        }
        // Input that ends early leaves outPos short of expected, and the block is rejected.
        return outPos == expected;
    }
}
