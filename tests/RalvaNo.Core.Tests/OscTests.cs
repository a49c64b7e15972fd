/*
 * Checks the OSC codec and the address map in both directions. OscCodec turns messages and bundles
 * into padded big-endian bytes and back. For any malformed packet, Parse returns an empty result
 * rather than a partial one; the Bundle helper builds raw bundles by hand so size fields and
 * nesting can be broken on purpose. ResolumeOscMap.Map turns incoming addresses into commands,
 * queries or ignored inputs, which Describe flattens into short strings. Going out, State lists
 * every message for a composition snapshot, Changes filters that list against a per-address
 * dictionary of what was already sent, and Answer and Match serve query patterns from the list.
 */
using System.Buffers.Binary;
using System.Globalization;
using RalvaNo.Core.Api;
using RalvaNo.Core.Osc;

namespace RalvaNo.Core.Tests;

public class OscTests
{
    [Fact]
    public void MessageWireFormatIsPaddedBigEndian()
    {
        // "/ab" plus its terminator fills exactly 4 bytes and ",is" plus terminator another 4. 258
        // is written as 0,0,1,2, and "abcd" needs a terminator, so it grows to 5 bytes and is
        // padded with zeros to 8, for 20 bytes in all.
        var bytes = OscCodec.Encode(new OscMessage("/ab", OscValue.Int(258), OscValue.String("abcd")));
        byte[] expected = [(byte)'/', (byte)'a', (byte)'b', 0, (byte)',', (byte)'i', (byte)'s', 0,
            0, 0, 1, 2, (byte)'a', (byte)'b', (byte)'c', (byte)'d', 0, 0, 0, 0];
        Assert.Equal(expected, bytes);
    }

    [Fact]
    public void EveryArgumentTypeRoundTripsThroughABundle()
    {
        // One argument of each supported kind, including a non-ASCII string and the largest long
        // value, so a single round trip covers every tag.
        var m1 = new OscMessage("/x", OscValue.Int(-7), OscValue.Float(0.25f), OscValue.String("olá"),
            OscValue.Blob([1, 2, 3, 4, 5]), OscValue.Bool(true), OscValue.Bool(false), OscValue.Null,
            OscValue.Int64(long.MaxValue), OscValue.Double(-1.5));
        var m2 = new OscMessage("/y");
        // Parse flattens the bundle into its messages in order; the comparison needs OscMessage to
        // compare by value, because the parsed messages are new instances.
        var parsed = OscCodec.Parse(OscCodec.EncodeBundle([m1, m2]));
        Assert.Equal([m1, m2], parsed);
        Assert.Equal(",ifsbTFNhd", parsed[0].Tags);
        // True, false and null appear only in the tag string and add no value text; floats and
        // doubles print six decimals and the blob prints as hex.
        Assert.Equal("/x ,ifsbTFNhd -7 0.250000 \"olá\" 0x0102030405 9223372036854775807 -1.500000", parsed[0].ToString());
    }

    /// <summary>
    /// Builds a bundle by hand: the "#bundle" header, eight zero bytes in the time-tag slot, then
    /// each element as a 4-byte big-endian length followed by its bytes.
    /// </summary>
    private static byte[] Bundle(params byte[][] elements)
    {
        var b = new List<byte>("#bundle\0"u8.ToArray());
        b.AddRange(new byte[8]);
        foreach (var e in elements)
        {
            var size = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(size, e.Length);
            b.AddRange(size);
            b.AddRange(e);
        }
        return b.ToArray();
    }

    /// <summary>
    /// One packet per way of breaking the format, each expected to parse to nothing.
    /// </summary>
    public static TheoryData<string, byte[]> Malformed()
    {
        // A 12-byte message: "/ok" padded to 4, ",i" padded to 4, then the int.
        var ok = OscCodec.Encode(new OscMessage("/ok", OscValue.Int(1)));
        var deep = ok;
        // Wrapping MaxBundleDepth + 1 times puts the message one level deeper than allowed.
        for (int i = 0; i < OscCodec.MaxBundleDepth + 1; i++) deep = Bundle(deep);
        var tooMany = Bundle(Enumerable.Repeat(ok, OscCodec.MaxMessages + 1).ToArray());
        var badSize = Bundle(ok);
        // Bytes 16 to 19 hold the first element's size; setting the low byte to 99 declares 99
        // bytes when only 12 follow.
        badSize[19] = 99;
        // The last case pairs a good message with one whose int tag has no bytes, so a single
        // broken element empties the whole result.
        return new()
        {
            { "empty", [] },
            { "no slash", OscCodec.Encode(new OscMessage("x")) },
            { "unknown tag", [(byte)'/', (byte)'a', 0, 0, (byte)',', (byte)'q', 0, 0, 0, 0, 0, 0] },
            { "truncated int", ok[..^1] },
            { "element past end", badSize },
            { "too deep", deep },
            { "too many", tooMany },
            { "one bad element", Bundle(ok, [(byte)'/', (byte)'a', 0, 0, (byte)',', (byte)'i', 0, 0]) },
        };
    }

    [Theory]
    [MemberData(nameof(Malformed))]
    public void MalformedPacketsParseToNothing(string _, byte[] packet) => Assert.Empty(OscCodec.Parse(packet));

    /// <summary>
    /// Maps a compact spec to an argument: the first character picks the kind and the rest is
    /// parsed with the invariant culture, so "f0.5" is the float 0.5, "s+" is the string "+", and
    /// any other first character gives a null argument.
    /// </summary>
    private static OscValue Arg(string spec) => spec[0] switch
    {
        'i' => OscValue.Int(int.Parse(spec[1..], CultureInfo.InvariantCulture)),
        'f' => OscValue.Float(float.Parse(spec[1..], CultureInfo.InvariantCulture)),
        's' => OscValue.String(spec[1..]),
        'T' => OscValue.Bool(true),
        'F' => OscValue.Bool(false),
        _ => OscValue.Null,
    };

    /// <summary>
    /// Flattens a mapped input into one line. A command is its kind followed only by the fields
    /// that are set (layer L, column C, tab T, on=, rel=, and v= with up to three decimals). A
    /// query is "?" plus its pattern, and an ignored input is "!" plus its reason.
    /// </summary>
    private static string Describe(OscInput input) => input switch
    {
        OscInput.Command { Value: var c } => string.Join(" ", new[]
        {
            c.Kind.ToString(), c.Layer is null ? null : "L" + c.Layer, c.Column is null ? null : "C" + c.Column,
            c.Tab is null ? null : "T" + c.Tab, c.On is null ? null : "on=" + c.On,
            c.Relative is null ? null : "rel=" + c.Relative,
            c.Value is null ? null : "v=" + c.Value.Value.ToString("0.###", CultureInfo.InvariantCulture),
        }.Where(x => x is not null)),
        OscInput.Query q => "?" + q.Pattern,
        OscInput.Ignored i => "!" + i.Reason,
        _ => "",
    };

    /// <summary>
    /// Worked cases: the leading zero in "clips/03" still yields column 3, a master level of 1.5
    /// comes out as 1, and a transition value of 0.25 becomes 2500. A string "?" argument or a
    /// leading "?" turns an address into a query, and a relative "+" or "*" needs a value after it.
    /// </summary>
    [Theory]
    [InlineData("/composition/layers/2/clips/03/connect", "i1", "TriggerClip L2 C3")]
    [InlineData("/composition/layers/2/clips/3/select", "", "SelectClip L2 C3")]
    [InlineData("/composition/columns/4/connect", "T", "TriggerColumn C4")]
    [InlineData("/composition/decks/2/select", "", "SelectTab T2")]
    [InlineData("/composition/connectnextcolumn", "f0.5", "NextColumn")]
    [InlineData("/composition/disconnectall", "i0", "!valor 0")]
    [InlineData("/composition/disconnectall", "F", "!valor 0")]
    [InlineData("/composition/layers/0/clear", "", "!número de camada, coluna ou deck inválido")]
    [InlineData("/composition/master", "f1.5", "SetMaster v=1")]
    [InlineData("/composition/video/opacity", "f0.25", "SetMaster v=0.25")]
    [InlineData("/composition/audio/volume", "i0", "SetAudioMaster v=0")]
    [InlineData("/composition/layers/1/video/opacity", "s+,f0.5", "SetOpacity L1 rel=+ v=0.5")]
    [InlineData("/composition/layers/1/master", "s*,i2", "SetOpacity L1 rel=* v=2")]
    [InlineData("/composition/layers/1/master", "s+", "!sem valor")]
    [InlineData("/composition/layers/1/master", "sx", "!valor inválido")]
    [InlineData("/composition/layers/1/transition/duration", "f0.25", "SetTransition L1 v=2500")]
    [InlineData("/composition/layers/3/bypassed", "", "!sem valor")]
    [InlineData("/composition/layers/3/bypassed", "F", "SetBypass L3 on=False")]
    [InlineData("/composition/layers/3/solo", "f-1", "SetSolo L3 on=True")]
    [InlineData("/composition/layers/3/solo", "s!", "SetSolo L3")]
    [InlineData("?/composition/master", "", "?/composition/master")]
    [InlineData("/composition/master", "s?", "?/composition/master")]
    [InlineData("/layers/1/clear", "", "!endereço desconhecido")]
    [InlineData("/composition/layers/1/effects", "", "!sem suporte no Peldetec Studio")]
    [InlineData("/composition/columns/1/explode", "", "!sem suporte no Peldetec Studio")]
    public void MapTurnsAddressesIntoCommands(string address, string args, string expected)
    {
        // An empty spec means no arguments; otherwise each comma-separated spec becomes one
        // argument.
        OscValue[] values = args.Length == 0 ? [] : args.Split(',').Select(Arg).ToArray();
        Assert.Equal(expected, Describe(ResolumeOscMap.Map(new OscMessage(address, values))));
    }

    /// <summary>
    /// One layer with a connected clip in column 1 and, unless secondCell is false, an unconnected
    /// clip in column 2; the second form lets a clip vanish between two states.
    /// </summary>
    private static CompositionApiSnapshot Snapshot(bool secondCell = true) => new()
    {
        Master = 50,
        Column = 1,
        Columns = [new() { Number = 1, Name = "A" }, new() { Number = 2, Name = "B" }],
        Layers =
        [
            new()
            {
                Number = 1, Opacity = 100, PositionMs = 500, DurationMs = 1000, TransitionMs = 20000,
                Cells = secondCell
                    ? [new() { Column = 1, Name = "Intro", Connected = true }, new() { Column = 2, Name = "Logo" }]
                    : [new() { Column = 1, Name = "Intro", Connected = true }],
            },
        ],
    };

    [Fact]
    public void StateChangesSendOnlyDifferencesResendLivePositionAndResetVanished()
    {
        var sent = new Dictionary<string, OscMessage>();
        // The expected values trace back to the snapshot: master 50 becomes opacity 0.5, position
        // 500 of 1000 becomes 0.5, and a transition of 20000 becomes 1. The connected clip reports
        // 3 while the merely present one reports 1.
        var state = ResolumeOscMap.State(Snapshot());
        Assert.Contains(new OscMessage("/composition/layers/1/clips/1/connected", OscValue.Int(3)), state);
        Assert.Contains(new OscMessage("/composition/layers/1/clips/2/connected", OscValue.Int(1)), state);
        Assert.Contains(new OscMessage("/composition/layers/1/position", OscValue.Float(0.5f)), state);
        Assert.Contains(new OscMessage("/composition/layers/1/transition/duration", OscValue.Float(1)), state);
        Assert.Contains(new OscMessage("/composition/video/opacity", OscValue.Float(0.5f)), state);
        // With an empty dictionary nothing has been sent yet, so every message in the state goes
        // out.
        Assert.Equal(state.Count, ResolumeOscMap.Changes(state, sent).Count);

        // Sent again unchanged, only the layer position and the live clip's transport position are
        // repeated.
        var again = ResolumeOscMap.Changes(state, sent).Select(m => m.Address).ToList();
        Assert.Equal(["/composition/layers/1/position", "/composition/layers/1/clips/1/transport/position"], again);

        // Clip 2 is gone from the new state, so Changes emits a connected value of 0 for its
        // address instead of staying silent.
        var changes = ResolumeOscMap.Changes(ResolumeOscMap.State(Snapshot(secondCell: false)), sent);
        Assert.Contains(new OscMessage("/composition/layers/1/clips/2/connected", OscValue.Int(0)), changes);
    }

    [Fact]
    public void WildcardAnswersSkipEmptyClipsButExactOnesDoNot()
    {
        var state = ResolumeOscMap.State(new CompositionApiSnapshot
        {
            Columns = [new() { Number = 1 }, new() { Number = 2 }],
            Layers = [new() { Number = 1, Cells = [new() { Column = 1, Name = "A" }] }],
        });
        // Column 2 has no cell, so the wildcard skips it, while the exact address for that clip
        // still gets one answer.
        var names = ResolumeOscMap.Answer("/composition/layers/*/clips/*/name", state);
        Assert.Equal(["/composition/layers/1/clips/1/name"], names.Select(m => m.Address));
        Assert.Single(ResolumeOscMap.Answer("/composition/layers/1/clips/2/name", state));
        // with no clip live, the layer position does not answer a wildcard
        Assert.Empty(ResolumeOscMap.Answer("/composition/layers/*/position", state));
        // A '*' does not match an empty segment.
        Assert.False(ResolumeOscMap.Match("/composition/*/master", "/composition//master"));
    }
}
