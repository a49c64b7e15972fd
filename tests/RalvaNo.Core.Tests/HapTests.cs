/*
 * Checks the Snappy block decoder and the HAP frame decoder on byte sequences assembled inline. B
 * concatenates strings, byte arrays and single-byte ints, and Section and LongSection add the
 * section header the decoder reads. Good inputs are compared with known plain text or expected
 * formats; each bad input in the theories only has to make the call return false.
 */
using System.Text;
using RalvaNo.Core.Models;

namespace RalvaNo.Core.Tests;

public class HapTests
{
    /// <summary>
    /// Each int part is cut to one byte and strings become ASCII; any other part type throws.
    /// </summary>
    private static byte[] B(params object[] parts) => parts.SelectMany(p => p switch
    {
        string s => Encoding.ASCII.GetBytes(s),
        byte[] b => b,
        int i => [(byte)i],
        _ => throw new ArgumentException(),
    }).ToArray();

    private static readonly string Digits = "0123456789", Tail = "ABCDEFGHIJKLMNOP";

    /// <summary>
    /// Literal "0123456789", copies of 10 (offset 10), 20 (offset 20) and 3 (offset 1, overlapping),
    /// then a 16-byte literal: every copy width and both literal forms.
    /// </summary>
    private static readonly byte[] Compressed = B(59, (9 << 2), Digits,
        2 | (9 << 2), 10, 0, 2 | (19 << 2), 20, 0, 2 | (2 << 2), 1, 0, 15 << 2, Tail);

    /// <summary>
    /// 40 digits, "999" and the 16-byte tail make 59 bytes, which is the size given to the output
    /// buffer.
    /// </summary>
    private static readonly string Plain = Digits + Digits + Digits + Digits + "999" + Tail;

    [Fact]
    public void SnappyDecodesLiteralsAndEveryCopyWidth()
    {
        var dst = new byte[Plain.Length];
        Assert.True(Snappy.Decompress(Compressed, dst));
        Assert.Equal(Plain, Encoding.ASCII.GetString(dst));

        var abc = B(12, 2 << 2, "abc", 1 | (5 << 2), 3);   // copy-1: 9 bytes, offset 3
        Assert.True(Snappy.Decompress(abc, dst.AsSpan(0, 12)));
        Assert.Equal("abcabcabcabc", Encoding.ASCII.GetString(dst, 0, 12));

        // A literal-length field of 60 means that the length minus one follows in one byte, so 99
        // gives 100 bytes.
        var longLiteral = B(100, 60 << 2, 99, new string('x', 100));
        var hundred = new byte[100];
        Assert.True(Snappy.Decompress(longLiteral, hundred));
        Assert.All(hundred, b => Assert.Equal((byte)'x', b));
    }

    /// <summary>
    /// Each case is named for its defect; the int is the output buffer size the decoder must fill
    /// exactly.
    /// </summary>
    public static TheoryData<string, byte[], int> BadSnappy() => new()
    {
        { "length differs", B(4, 3 << 2, "abcd"), 5 },
        { "zero offset", B(8, 3 << 2, "abcd", 1, 0), 8 },
        { "offset past start", B(8, 3 << 2, "abcd", 1, 5), 8 },
        { "copy past end", B(8, 3 << 2, "abcd", 1 | (7 << 2), 4), 8 },
        { "truncated literal", B(8, 7 << 2, "abc"), 8 },
        { "truncated copy", B(8, 3 << 2, "abcd", 2 | (3 << 2), 4), 8 },
        { "short output", B(8, 3 << 2, "abcd"), 8 },
        { "endless header", B(0x80, 0x80, 0x80, 0x80, 0x80, 0), 0 },
    };

    [Theory]
    [MemberData(nameof(BadSnappy))]
    public void BadSnappyInputIsRefused(string _, byte[] src, int length)
        => Assert.False(Snappy.Decompress(src, new byte[length]));

    /// <summary>
    /// A three-byte little-endian payload length, then the section type byte.
    /// </summary>
    private static byte[] Section(int type, byte[] payload) =>
        B(payload.Length & 0xFF, (payload.Length >> 8) & 0xFF, payload.Length >> 16, type, payload);

    /// <summary>
    /// A zero three-byte length marks the long form, where a four-byte length follows the type
    /// byte.
    /// </summary>
    private static byte[] LongSection(int type, byte[] payload) =>
        B(0, 0, 0, type, BitConverter.GetBytes(payload.Length), payload);

    [Fact]
    public void HapFramesDecodeRawSnappyAndChunkedTextures()
    {
        // One decoder is reused, so Formats and Texture always describe the latest Decode call.
        var decoder = new HapFrameDecoder();
        var block = B("12345678");
        Assert.True(decoder.Decode(LongSection(0xAB, block)));
        Assert.Equal([HapFormat.Bc1], decoder.Formats);
        Assert.Equal(block, decoder.Texture(0).ToArray());

        Assert.True(decoder.Decode(Section(0xBE, Compressed)));
        Assert.Equal([HapFormat.Bc3], decoder.Formats);
        Assert.Equal(Plain, Encoding.ASCII.GetString(decoder.Texture(0)));

        // A chunk table with per-chunk modes and sizes (4 and Compressed.Length): the result shows
        // the first chunk copied as is and the second decompressed.
        var table = Section(0x01, B(
            Section(0x02, B(0x0A, 0x0B)),
            Section(0x03, B(BitConverter.GetBytes(4), BitConverter.GetBytes(Compressed.Length)))));
        Assert.True(decoder.Decode(Section(0xCC, B(table, "rawX", Compressed))));
        Assert.Equal([HapFormat.Bc7], decoder.Formats);
        Assert.Equal("rawX" + Plain, Encoding.ASCII.GetString(decoder.Texture(0)));

        // Type 0x0D carries two textures, a YCoCg one and a Bc4 alpha one.
        Assert.True(decoder.Decode(Section(0x0D, B(Section(0xAF, B("ycocg")), Section(0xA1, B("alpha"))))));
        Assert.Equal([HapFormat.YCoCg, HapFormat.Bc4], decoder.Formats);
        Assert.Equal("alpha", Encoding.ASCII.GetString(decoder.Texture(1)));
        Assert.Equal(8, HapFormat.Bc4.BlockBytes());
        // 1920/4 × 1080/4 blocks × 8 bytes = 480 × 270 × 8 = 1,036,800.
        Assert.Equal(1_036_800, HapFormat.Bc1.TextureBytes(1920, 1080));
    }

    public static TheoryData<string, byte[]> BadHap() => new()
    {
        { "unknown format", Section(0xA7, B("x")) },
        { "unknown storage", Section(0xDB, B("x")) },
        { "past end", B(9, 0, 0, 0xAB, "1234") },
        { "one texture of two", Section(0x0D, Section(0xAB, B("x"))) },
        { "chunk past end", Section(0xCB, B(Section(0x01, B(Section(0x02, B(0x0A)), Section(0x03, BitConverter.GetBytes(9)))), "1234")) },
        { "no sizes", Section(0xCB, B(Section(0x01, B(Section(0x02, B(0x0A)))), "1234")) },
        { "bad chunk mode", Section(0xCB, B(Section(0x01, B(Section(0x02, B(0x0C)), Section(0x03, BitConverter.GetBytes(4)))), "1234")) },
    };

    [Theory]
    [MemberData(nameof(BadHap))]
    public void BadHapFramesAreRefused(string _, byte[] packet) => Assert.False(new HapFrameDecoder().Decode(packet));
}
