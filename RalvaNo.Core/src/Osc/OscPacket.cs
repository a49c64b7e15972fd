using System.Buffers.Binary;
using System.Text;

namespace RalvaNo.Core.Osc;

/// <summary>
/// Binary OSC codec. Parsing is bounded: empty packets and packets over 64 KiB are
/// dropped, bundles are flattened into one message list with a depth cap and a
/// message cap, and each bundle element carries a 32-bit size. OSC carries no
/// booleans, so T/F tags are used for them.
/// </summary>
public static class OscCodec
{
    public const int MaxPacketBytes = 65_536;

    /// <summary>Most messages one packet may carry.</summary>
    public const int MaxMessages = 256;

    public const int MaxBundleDepth = 4;

    /// <summary>Parses one datagram into its flattened messages. A datagram with
    /// anything malformed in it comes back empty rather than partially.</summary>
    public static List<OscMessage> Parse(ReadOnlySpan<byte> packet)
    {
        var messages = new List<OscMessage>();
        // Both size bounds are checked before any parsing work is done.
        if (packet.Length == 0 || packet.Length > MaxPacketBytes) return messages;
        // One malformed element empties the whole result, so no partial batch is ever acted on.
        if (!Element(packet, 0, messages)) messages.Clear();
        return messages;
    }

    private static bool Element(ReadOnlySpan<byte> p, int depth, List<OscMessage> into)
    {
        // Anything that does not start with "#bundle" and a NUL is parsed as a message.
        if (p.Length >= BundleTag.Length
            && p[..BundleTag.Length].SequenceEqual(BundleTag))
        {
            // 8-byte time tag, then (size, element)*, with the depth guard.
            if (depth >= MaxBundleDepth || p.Length < 16) return false;
            // The time tag is skipped and not read.
            int o = 16;
            while (o < p.Length)
            {
                // Trailing bytes too short for a size prefix count as malformed.
                if (p.Length - o < 4) return false;
                int size = BinaryPrimitives.ReadInt32BigEndian(p[o..]);
                o += 4;
                // A size of zero, a negative size or one past the remaining bytes fails, so the
                // loop always moves forward and stays in range.
                if (size <= 0 || size > p.Length - o) return false;
                if (!Element(p.Slice(o, size), depth + 1, into)) return false;
                o += size;
            }
            return true;
        }
        // The cap is checked before adding, so a packet with a 257th message fails as a whole.
        if (into.Count >= MaxMessages) return false;
        if (Message(p) is not { } m) return false;
        into.Add(m);
        return true;
    }

    private static OscMessage? Message(ReadOnlySpan<byte> p)
    {
        int o = 0;
        var address = ReadString(p, ref o);
        // Addresses must begin with "/" or "?/".
        if (address is null || !(address.StartsWith('/')
                                 || address.StartsWith("?/", StringComparison.Ordinal)))
            return null;
        var args = new List<OscValue>();
        // A message that ends right after its address is accepted with no arguments.
        if (o >= p.Length) return new(address, args);   // no type-tag string
        var tags = ReadString(p, ref o);
        if (tags is null || tags.Length == 0 || tags[0] != ',') return null;
        for (int i = 1; i < tags.Length; i++)
        {
            switch (tags[i])
            {
                case 'i':
                    if (p.Length - o < 4) return null;
                    args.Add(OscValue.Int(BinaryPrimitives.ReadInt32BigEndian(p[o..])));
                    o += 4;
                    break;
                case 'f':
                    if (p.Length - o < 4) return null;
                    // Kept as raw bits, so unusual float values come back on encode unchanged.
                    args.Add(OscValue.FloatBits(
                        BinaryPrimitives.ReadInt32BigEndian(p[o..])));
                    o += 4;
                    break;
                case 's':
                    if (ReadString(p, ref o) is not { } s) return null;
                    args.Add(OscValue.String(s));
                    break;
                case 'b':
                {
                    if (p.Length - o < 4) return null;
                    int n = BinaryPrimitives.ReadInt32BigEndian(p[o..]);
                    o += 4;
                    if (n < 0 || n > p.Length - o) return null;
                    args.Add(OscValue.Blob(p.Slice(o, n).ToArray()));
                    // Clamped so a final unpadded blob does not move the offset past the end.
                    o = Math.Min(o + Pad(n), p.Length);
                    break;
                }
                // T, F and N take no argument bytes.
                case 'T':
                    args.Add(OscValue.Bool(true));
                    break;
                case 'F':
                    args.Add(OscValue.Bool(false));
                    break;
                // N is nil; h/d are 64-bit numbers.
                case 'N':
                    args.Add(OscValue.Null);
                    break;
                case 'h':
                    if (p.Length - o < 8) return null;
                    args.Add(OscValue.Int64(
                        BinaryPrimitives.ReadInt64BigEndian(p[o..])));
                    o += 8;
                    break;
                case 'd':
                    if (p.Length - o < 8) return null;
                    args.Add(OscValue.DoubleBits(
                        BinaryPrimitives.ReadInt64BigEndian(p[o..])));
                    o += 8;
                    break;
                default:
                    // An unknown tag could have any width, so later bytes could not be framed.
                    return null;   // unknown tag: reject rather than misframe
            }
        }
        return new(address, args);
    }

    /// <summary>One NUL-terminated, 4-byte-padded string; null when there is
    /// no terminator in range.</summary>
    private static string? ReadString(ReadOnlySpan<byte> p, ref int off)
    {
        // Searches only from the offset, so a NUL earlier in the packet does not end this string.
        int nul = p[off..].IndexOf((byte)0);
        if (nul < 0) return null;
        var s = Encoding.UTF8.GetString(p.Slice(off, nul));
        // The terminator counts toward the padding: 5 characters plus NUL take 8 bytes, 4
        // characters plus NUL take 8.
        off = Math.Min(off + Pad(nul + 1), p.Length);
        return s;
    }

    /// <summary>
    /// Rounds up to a multiple of 4: 5 becomes 8, and 8 stays 8.
    /// </summary>
    private static int Pad(int n) => (n + 3) & ~3;

    /// <summary>One message, framed as a datagram.</summary>
    public static byte[] Encode(OscMessage m)
    {
        var b = new List<byte>(64);
        Write(b, m);
        return b.ToArray();
    }

    /// <summary>A flat bundle of messages, time tag = immediate (value 1).</summary>
    public static byte[] EncodeBundle(IReadOnlyList<OscMessage> messages)
    {
        var b = new List<byte>(64);
        b.AddRange(BundleTag);
        // Time tag 1 as a 64-bit big-endian value means "immediately".
        WriteInt64(b, 1);
        foreach (var m in messages)
        {
            // Each element is framed with its byte length, matching what the parser reads.
            var inner = Encode(m);
            WriteInt32(b, inner.Length);
            b.AddRange(inner);
        }
        return b.ToArray();
    }

    private static void Write(List<byte> b, OscMessage m)
    {
        WriteString(b, m.Address);
        // The tags are derived from Args, so the order of tags and written values always agree.
        WriteString(b, m.Tags);
        foreach (var v in m.Args)
        {
            switch (v.Tag)
            {
                case 'i':
                case 'f':
                    // Float bits are held zero-extended; this cast takes back the low 32 bits.
                    WriteInt32(b, (int)v.Bits);
                    break;
                case 'h':
                case 'd':
                    WriteInt64(b, v.Bits);
                    break;
                case 's':
                    WriteString(b, v.AsString()!);
                    break;
                case 'b':
                    var blob = v.AsBlob()!;
                    WriteInt32(b, blob.Length);
                    b.AddRange(blob);
                    // Pads the blob data to a multiple of 4 bytes.
                    for (int n = blob.Length; n < Pad(blob.Length); n++) b.Add(0);
                    break;
                // These tags are never produced by the value factories here; they write no bytes.
                case 'c' or 'e' or 'g': break;
            }
        }
    }

    private static void WriteString(List<byte> b, string s)
    {
        var bytes = Encoding.UTF8.GetBytes(s);
        b.AddRange(bytes);
        // Always writes at least one NUL: 4 bytes of text become 8 bytes in total.
        for (int n = bytes.Length; n < Pad(bytes.Length + 1); n++) b.Add(0);
    }

    private static void WriteInt32(List<byte> b, int v)
    {
        Span<byte> t = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(t, v);
        foreach (var x in t) b.Add(x);
    }

    private static void WriteInt64(List<byte> b, long v)
    {
        Span<byte> t = stackalloc byte[8];
        BinaryPrimitives.WriteInt64BigEndian(t, v);
        foreach (var x in t) b.Add(x);
    }

    private static readonly byte[] BundleTag = "#bundle\0"u8.ToArray();
}

/// <summary>One decoded message: an address plus its arguments.</summary>
public sealed record OscMessage(string Address, IReadOnlyList<OscValue> Args)
{
    public OscMessage(string address, params OscValue[] args) : this(address, (IReadOnlyList<OscValue>)args) { }

    /// <summary>Derived from the arguments, so the tag string and the values can
    /// never disagree.</summary>
    public string Tags
    {
        get
        {
            var sb = new StringBuilder(Args.Count + 1).Append(',');
            foreach (var a in Args) sb.Append(a.Tag);
            return sb.ToString();
        }
    }

    /// <summary>Same address (ordinal) and the same arguments in order.</summary>
    public bool Equals(OscMessage? other) =>
        other is not null
        && string.Equals(Address, other.Address, StringComparison.Ordinal)
        && Args.SequenceEqual(other.Args);

    /// <summary>
    /// Hashes only the address and argument count, which stays consistent with the value-based
    /// Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Address, Args.Count);

    /// <summary>The log line: "&lt;Address&gt; &lt;Tags&gt;" followed by each
    /// argument's value.</summary>
    public override string ToString() => OscText.Line(this);
}

/// <summary>Log rendering of decoded OSC, kept beside the codec so it and
/// <see cref="OscMessage.ToString"/> cannot drift apart.</summary>
public static class OscText
{
    /// <summary>"&lt;Address&gt; &lt;Tags&gt;", then " &lt;Value&gt;" for each
    /// argument that renders a value.</summary>
    public static string Line(OscMessage m)
    {
        var sb = new StringBuilder(m.Address).Append(' ').Append(m.Tags);
        foreach (var v in m.Args)
        {
            var abs = Value(v);
            // Values that render empty are skipped, so no stray spaces appear for T, F or N.
            if (abs.Length > 0) sb.Append(' ').Append(abs);
        }
        return sb.ToString();
    }

    /// <summary>Invariant-culture rendering of one argument; empty for tags that
    /// carry no value.</summary>
    public static string Value(OscValue a)
    {
        return a.Tag switch
        {
            'h' or 'i' => a.Bits.ToString(System.Globalization.CultureInfo.InvariantCulture),
            'd' or 'f' => Number(a),
            's' => "\"" + a.AsString()!.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"",
            'b' => "0x" + Convert.ToHexString(a.AsBlob()!),
            _ => "",
        };
    }

    /// <summary>Finite reals below 1e9 in magnitude use a fixed six-digit fraction;
    /// anything else is shown as its raw bits in hex.</summary>
    private static string Number(OscValue a)
    {
        double v = a.AsDouble();
        // Very large values and NaN or infinity show as exact bits, not a rounded number.
        if (!double.IsFinite(v) || Math.Abs(v) >= 1e9)
        {
            var hex = "0x" + (a.Bits).ToString(a.Tag == 'f' ? "X8" : "X16",
                System.Globalization.CultureInfo.InvariantCulture);
            return hex;
        }
        // Example: 1.5 gives 1500000 and renders 1.500000; -0.0000004 rounds to 0 and renders
        // 0.000000 without a sign.
        long u = (long)Math.Floor(v * 1e6 + 0.5);   // round half up to microunits
        var sign = u < 0 ? "-" : "";
        var magnitude = Math.Abs(u);
        var whole = magnitude / 1_000_000;
        var frac = magnitude % 1_000_000;
        return sign + whole.ToString(System.Globalization.CultureInfo.InvariantCulture) +
               "." + frac.ToString("D6", System.Globalization.CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// One OSC argument, by its type tag: i/f/s/b, T/F for booleans, N for nil and
/// h/d for 64-bit values. Unknown tags are rejected at parse.
/// </summary>
public readonly struct OscValue : IEquatable<OscValue>
{
    // default (an unset struct) reads as Null — never Tag '\0'.
    private readonly char _tag;
    /// <summary>
    /// Integers, booleans and the bit patterns of reals all live here; strings and blobs use the
    /// reference.
    /// </summary>
    private readonly long _bits;
    private readonly object? _ref;

    private OscValue(char tag, long bits, object? reference)
    {
        _tag = tag; _bits = bits; _ref = reference;
    }

    /// <summary>The tag character: 'i' int32, 'f' float32, 's' string, 'b' blob,
    /// 'T'/'F' booleans, 'N' nil, 'h' int64, 'd' double.</summary>
    public char Tag => _tag == '\0' ? 'N' : _tag;

    public static OscValue Int(int value) => new('i', value, null);
    /// <summary>
    /// Zero-extended through uint, so bits round-trip through the int cast in the encoder.
    /// </summary>
    public static OscValue Float(float value) => new('f', (uint)BitConverter.SingleToInt32Bits(value), null);
    /// <summary>
    /// A null input is stored as an empty string or empty blob, so the reading accessors never see
    /// null for these tags.
    /// </summary>
    public static OscValue String(string value) => new('s', 0, value ?? "");
    public static OscValue Blob(byte[] value) => new('b', 0, value ?? Array.Empty<byte>());
    public static OscValue Bool(bool value) => new(value ? 'T' : 'F', value ? 1 : 0, null);
    public static OscValue Null => new('N', 0, null);
    /// <summary>64-bit signed int and double.</summary>
    public static OscValue Int64(long value) => new('h', value, null);
    public static OscValue Double(double value) => new('d', BitConverter.DoubleToInt64Bits(value), null);

    /// <summary>Parser path: wire bits, preserved exactly (NaN payloads and
    /// all), with no arithmetic in between.</summary>
    internal static OscValue FloatBits(int bits) => new('f', (uint)bits, null);
    internal static OscValue DoubleBits(long bits) => new('d', bits, null);

    /// <summary>Numeric by type alone, whatever the value.</summary>
    public bool IsNumber => Tag is 'd' or 'f' or 'h' or 'i';

    /// <summary>The whole argument is the string "?".</summary>
    public bool IsQuery => Tag == 's' && (string)_ref! == "?";

    public double AsDouble() => Tag switch
    {
        'i' => _bits,
        'h' or 'T' => _bits,   // long and bool hold their value directly
        'f' => BitConverter.Int32BitsToSingle((int)_bits),
        'd' => BitConverter.Int64BitsToDouble(_bits),
        _ => 0,
    };

    /// <summary>
    /// NaN reads as false, and so does any non-numeric tag other than T.
    /// </summary>
    public bool AsBool() => Tag == 'T' || (IsNumber && AsDouble() is var d && d != 0 && !double.IsNaN(d));
    public string? AsString() => Tag == 's' ? (string?)_ref : null;
    public byte[]? AsBlob() => Tag == 'b' ? (byte[]?)_ref : null;
    /// <summary>
    /// Raw payload, used by the encoder and by the hex rendering.
    /// </summary>
    internal long Bits => _bits;

    // Reals compare by value, strings ordinally, blobs by content, the rest by raw bits.
    public bool Equals(OscValue other) => Tag == other.Tag && Tag switch
    {
        'f' or 'd' => AsDouble() == other.AsDouble(),
        's' => string.Equals((string?)_ref, (string?)other._ref, StringComparison.Ordinal),
        'b' => ((byte[])_ref!).AsSpan().SequenceEqual((byte[])other._ref!),
        _ => _bits == other._bits,   // i, h, T, F, N
    };

    public override bool Equals(object? obj) => obj is OscValue other && Equals(other);

    /// <summary>
    /// Reals hash their value so equal values hash the same, matching Equals, though -0 and +0 hash
    /// alike and NaN never equals itself.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Tag, Tag is 'd' or 'f' ? AsDouble().GetHashCode() : _bits.GetHashCode());

    public static bool operator ==(OscValue a, OscValue b) => a.Equals(b);
    public static bool operator !=(OscValue a, OscValue b) => !a.Equals(b);

    public override string ToString() => OscText.Value(this);
}
