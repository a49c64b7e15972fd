/*
 * Table-driven checks of small helpers: device URL parsing, key chords, hex colours, arithmetic
 * fields, clock strings, ffmpeg argument building for conversions, and the audio bus mixing math.
 * Each test feeds literal inputs to a static helper or plain object and compares exact outputs, so
 * the data rows act as the specification of edge cases.
 */
using RalvaNo.Core.Audio;
using RalvaNo.Core.Formatting;
using RalvaNo.Core.Models;

namespace RalvaNo.Core.Tests;

public class ModelsTests
{
    /// <summary>
    /// The format is lowercased and %20 is decoded, and a 59.94 framerate becomes 60. A video value
    /// starting with "@" falls back to the label given to DeviceName, without its parenthesised
    /// part. An unparsable size or rate gives zeros, empty parameters are ignored, the last
    /// repeated parameter wins and an invalid escape is kept literally.
    /// </summary>
    [Theory]
    [InlineData("fmt://DShow?video=Cam%20A&framerate=59.94&video_size=1920x1080", "dshow", 1920, 1080, 60, "Cam A")]
    [InlineData("fmt://dshow?video=@device_pnp_x&video_size=big", "dshow", 0, 0, 0, "Placa")]
    [InlineData("fmt://dshow?framerate=abc", "dshow", 0, 0, 0, null)]
    [InlineData("fmt://avfoundation?name=&video=0&video=1", "avfoundation", 0, 0, 0, "1")]
    [InlineData("fmt://v4l2?name=%zz", "v4l2", 0, 0, 0, "%zz")]
    public void DeviceUrlsParse(string url, string format, int w, int h, int fps, string? name)
    {
        var d = DeviceUrl.Parse(url);
        Assert.Equal(format, d.Format);
        Assert.Equal((w, h, fps), d.RequestedFormat());
        Assert.Equal(name, d.DeviceName("Placa (1920x1080@29.97)"));
    }

    /// <summary>
    /// Parsing gives canonical capitalisation; a Win modifier, a missing key and blank text are all
    /// rejected with null.
    /// </summary>
    [Theory]
    [InlineData("ctrl+shift+t", "Ctrl+Shift+T")]
    [InlineData("pagedown", "PageDown")]
    [InlineData("Win+A", null)]
    [InlineData("Ctrl+", null)]
    [InlineData("  ", null)]
    public void KeyChordsParseToTheCanonicalForm(string text, string? expected)
        => Assert.Equal(expected, KeyChord.Parse(text)?.ToString());

    [Fact]
    public void KeyChordDisplayPerPlatform()
    {
        var chord = new KeyChord("Enter", Ctrl: true, Shift: true);
        // On mac, Ctrl shows as ⌘, Shift as ⇧ and Enter as ↩.
        Assert.Equal("⌘⇧↩", chord.Display(mac: true));
        Assert.Equal("Ctrl+Shift+Enter", chord.Display(mac: false));
    }

    /// <summary>
    /// Six digits give alpha 255; eight digits are read alpha first, with surrounding spaces
    /// trimmed. On failure the outputs are 255, 0, 0, 0.
    /// </summary>
    [Theory]
    [InlineData("#FF8000", true, 255, 255, 128, 0)]
    [InlineData(" 80ff0000 ", true, 128, 255, 0, 0)]
    [InlineData("#FFF", false, 255, 0, 0, 0)]
    [InlineData("#GG0000", false, 255, 0, 0, 0)]
    [InlineData(null, false, 255, 0, 0, 0)]
    public void HexColors(string? text, bool ok, int a, int r, int g, int b)
    {
        Assert.Equal(ok, HexColor.TryParse(text, out var pa, out var pr, out var pg, out var pb));
        Assert.Equal((a, r, g, b), ((int)pa, (int)pr, (int)pg, (int)pb));
    }

    [Fact]
    public void HapConversionCropsScalesAndWritesMov()
    {
        var plan = new ConversionPlan
        {
            Codec = ConversionCodec.HapQ, Width = 1280, Height = 720, Rate = "25", Chunks = 4, Matrix = "smpte170m",
            Crop = new ConversionPlan.CropRect(10, 20, 1900, 1060),
        };
        // CropRect(10, 20, 1900, 1060) becomes crop=1900:1060:10:20, so the rect is x, y, width,
        // height; cropping comes before scaling.
        Assert.Equal(["crop=1900:1060:10:20", "scale=1280:720:flags=lanczos:in_color_matrix=smpte170m", "fps=25", "format=rgba"], plan.Filters);
        var args = plan.Arguments("in.mp4", "out.mov", ["-c:v", "libx264"]);
        Assert.Equal("in.mp4", args[args.IndexOf("-i") + 1]);
        Assert.Equal(string.Join(",", plan.Filters), args[args.IndexOf("-vf") + 1]);
        // The caller's libx264 arguments are replaced by the hap encoder with the hap_q format, 4
        // chunks and the snappy compressor, and the output is forced into a mov container.
        Assert.Equal(["-c:v", "hap", "-format", "hap_q", "-chunks", "4", "-compressor", "snappy"], args.Skip(args.IndexOf("-c:v")).Take(8));
        Assert.DoesNotContain("libx264", args);
        Assert.Equal(["-f", "mov", "out.mov"], args.TakeLast(3));
        Assert.Equal("mov", plan.Codec.FileExtension());
    }

    [Fact]
    public void H264ConversionUsesTheCallersEncoderAndBt709()
    {
        var plan = new ConversionPlan { Codec = ConversionCodec.H264, Width = 1920, Height = 1080 };
        // With no Matrix, H264 scales from bt709 to bt709 and keeps the caller's encoder
        // arguments, adding -colorspace; without encoder arguments there is no -c:v.
        Assert.Equal(["scale=1920:1080:flags=lanczos:in_color_matrix=bt709:out_color_matrix=bt709", "format=yuv420p"], plan.Filters);
        var args = plan.Arguments("a", "b.mp4", ["-c:v", "libx264", "-crf", "18"]);
        Assert.Equal(["-c:v", "libx264", "-crf", "18", "-colorspace", "bt709"], args.Skip(args.IndexOf("-c:v")).Take(6));
        Assert.Equal(["-f", "mp4", "b.mp4"], args.TakeLast(3));
        Assert.DoesNotContain("-c:v", plan.Arguments("a", "b.mp4"));
    }

    /// <summary>
    /// The usual precedence holds, and a comma is the decimal mark: -(1,5*3) is -4.5, which ends as
    /// -5.
    /// </summary>
    [Theory]
    [InlineData("10000/2", 5000)]
    [InlineData("2+3*4", 14)]
    [InlineData("-(1,5*3)", -5)]
    public void MathFieldEvaluates(string text, int expected)
    {
        Assert.True(MathField.TryEval(text, out var value));
        Assert.Equal(expected, value);
    }

    /// <summary>
    /// Empty text, division by zero, an unbalanced parenthesis and a value beyond int range all
    /// fail.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("1/0")]
    [InlineData("2)")]
    [InlineData("3000000000")]
    public void MathFieldRejects(string? text) => Assert.False(MathField.TryEval(text, out _));

    [Fact]
    public void AudioInputsMixIntoTheirSendsAndBussesApplyTheirLevel()
    {
        var input = new AudioInputSettings { Volume = 0.5 };
        input.Sends.Add(new AudioSend { Bus = AudioBusId.Master, Enabled = true });
        input.Sends.Add(new AudioSend { Bus = AudioBusId.A, Enabled = true, Volume = 2, LeftChannel = 5, RightChannel = -1 });
        input.Sends.Add(new AudioSend { Bus = AudioBusId.B, Volume = 1 });
        float[][] busses = [new float[4], new float[4], new float[4]];

        // Both calls end up adding the same four samples at the input's 0.5 level, and neither the
        // fifth sample 9f nor the requested third frame leaves a trace. Master therefore gets 2 ×
        // 0.5 × input. Bus A's gain is 0.5 × 2 = 1, and both of its channels take the input's
        // second channel: 2 × 0.2 = 0.4 and 2 × 0.4 = 0.8. Bus B's send is not enabled, so that
        // bus stays at zero.
        AudioMixMath.Accumulate([0.1f, 0.2f, 0.3f, 0.4f, 9f], 2, 3, input, busses);
        AudioMixMath.Accumulate([0.1f, 0.2f, 0.3f, 0.4f], 2, 2, input, busses);

        Assert.Equal(new[] { 0.1f, 0.2f, 0.3f, 0.4f }, busses[0], (x, y) => Math.Abs(x - y) < 1e-6);
        Assert.Equal(new[] { 0.4f, 0.4f, 0.8f, 0.8f }, busses[1], (x, y) => Math.Abs(x - y) < 1e-6);
        Assert.All(busses[2], v => Assert.Equal(0f, v));

        input.Mute = true;
        // A muted input adds nothing, so master[0] stays at 0.1.
        AudioMixMath.Accumulate([1f, 1f], 2, 1, input, busses);
        Assert.Equal(0.1f, busses[0][0], 6);

        // A bus volume of 2 doubles A to 0.8, 0.8, 1.6, 1.6, and Finish returns the peak of 1.6; a
        // muted bus returns 0 and is zeroed.
        Assert.Equal(1.6f, AudioMixMath.Finish(busses[1], 2, new AudioBusSettings { Volume = 2 }), 5);
        Assert.Equal(1.6f, busses[1][3], 5);
        Assert.Equal(0f, AudioMixMath.Finish(busses[0], 2, new AudioBusSettings { Mute = true }));
        Assert.All(busses[0], v => Assert.Equal(0f, v));
    }

    /// <summary>
    /// 20·log10(0.5) ≈ -6.02 prints with a comma as "-6,0 dB"; zero gives minus infinity.
    /// </summary>
    [Theory]
    [InlineData(0.5, "-6,0 dB")]
    [InlineData(0, "-∞ dB")]
    public void GainAsDecibels(double linear, string expected) => Assert.Equal(expected, AudioMixMath.ToDb(linear));

    /// <summary>
    /// Duration drops the fraction (65.9 s gives 01:05), adds hours from one hour on even when
    /// hours is false, and shows negative values as zero. Remaining and Timer round partial seconds
    /// up (0.1 s gives -00:01, 299.2 s gives 05:00).
    /// </summary>
    [Theory]
    [InlineData("D", 65.9, false, "01:05")]
    [InlineData("D", 7200, false, "02:00:00")]
    [InlineData("D", -3, false, "00:00")]
    [InlineData("R", 0.1, false, "-00:01")]
    [InlineData("T", 299.2, false, "05:00")]
    public void Clocks(string kind, double seconds, bool hours, string expected)
    {
        var t = TimeSpan.FromSeconds(seconds);
        Assert.Equal(expected, kind switch
        {
            "D" => TimeFormatting.Duration(t, hours),
            "R" => TimeFormatting.Remaining(t, hours),
            _ => TimeFormatting.Timer(t, hours),
        });
    }
}
