/*
 * Checks the ffmpeg side of recording and streaming: the argument list FfmpegSession builds for a
 * job, encoder fallback order and refusal detection, parsing of progress output, and how an ffmpeg
 * executable or library folder is recognised. The folder tests run on empty files that InFolder
 * creates in a fresh temporary directory.
 */
using RalvaNo.Core.Models;
using RalvaNo.Media.Engine;
using RalvaNo.Media.Streaming;

namespace RalvaNo.Media.Tests;

public class StreamingTests
{
    /// <summary>
    /// Passes only if run appears as one unbroken stretch of args, so each flag must sit directly
    /// before its value, in this order.
    /// </summary>
    static void Has(List<string> args, params string[] run)
        => Assert.Contains(Enumerable.Range(0, args.Count - run.Length + 1), i => args.Skip(i).Take(run.Length).SequenceEqual(run));

    [Fact]
    public void RecordingToAFileWithoutAudio()
    {
        var job = new EncodeJob
        {
            FrameWidth = 1920, FrameHeight = 1080, FrameRate = 30, Encoder = VideoEncoder.X264,
            OutWidth = 1280, OutHeight = 720, VideoBitrateKbps = 6000, Target = @"C:\rec\show.mp4",
        };
        // The last two arguments are the video and audio pipe names; a null audio pipe leads to
        // -an.
        var args = FfmpegSession.BuildArguments(job, VideoEncoder.X264, @"\\.\pipe\v", null);
        Has(args, "-f", "rawvideo", "-pix_fmt", "nv12", "-video_size", "1920x1080", "-framerate", "30", "-i", @"\\.\pipe\v");
        Has(args, "-vf", "scale=1280:720:in_color_matrix=bt601:out_color_matrix=bt601");
        Has(args, "-c:v", "libx264");
        // -bufsize is twice the bitrate (6000k → 12000k), and -g 60 here is two seconds at 30 fps.
        Has(args, "-b:v", "6000k", "-maxrate", "6000k", "-bufsize", "12000k", "-g", "60");
        // With ColorMatrix unset, the BT.601 tag smpte170m is written; the next test sets 1 and
        // gets bt709.
        Has(args, "-colorspace", "smpte170m");
        Has(args, "-an", "-movflags", "+faststart", @"C:\rec\show.mp4");
        Assert.DoesNotContain("flv", args);
    }

    [Fact]
    public void StreamingToRtmpWithAudioFromTheChosenAdapter()
    {
        var job = new EncodeJob
        {
            FrameWidth = 1280, FrameHeight = 720, FrameRate = 30, ColorMatrix = 1, Encoder = VideoEncoder.Nvenc,
            VideoBitrateKbps = 4000, AudioBitrateKbps = 16, CaptureAudio = true,
            Target = "rtmp://live.example/app/key", LocalAddress = "192.168.0.10",
        };
        var args = FfmpegSession.BuildArguments(job, VideoEncoder.Nvenc, "v", "a");
        // Audio arrives as 16-bit stereo PCM at 48 kHz on the second input. The 16 kbps asked for
        // comes out below as 32k.
        Has(args, "-f", "s16le", "-ar", "48000", "-ac", "2", "-i", "a", "-map", "0:v:0", "-map", "1:a:0");
        Has(args, "-c:v", "h264_nvenc");
        Has(args, "-colorspace", "bt709");
        Has(args, "-c:a", "aac", "-b:a", "32k");
        Has(args, "-local_addr", "192.168.0.10", "-f", "flv", "-flvflags", "no_duration_filesize", "rtmp://live.example/app/key");
        // No output size is set, so there is no scale filter.
        Assert.DoesNotContain("-vf", args);
        Assert.DoesNotContain("+faststart", args);
    }

    // The compositor's frames are thinned to 1 in N; -r only when the rates still differ.
    [Theory]
    [InlineData(60, 30, "30", null)]
    [InlineData(50, 30, "25", "30")]
    [InlineData(29.97, 30, "29.97", null)]
    [InlineData(30, 0, "30", null)]
    public void InputRateFollowsTheFrameStep(double frameRate, int fps, string inRate, string? outRate)
    {
        // Stepping 60 down to 30 takes every 2nd frame. 50 to 30 also steps by 2, giving 25, so -r
        // 30 follows. 29.97 is near enough to 30 for no -r, and Fps 0 keeps the full rate.
        var job = new EncodeJob { FrameWidth = 640, FrameHeight = 360, FrameRate = frameRate, Fps = fps, Target = "x.mp4" };
        var args = FfmpegSession.BuildArguments(job, VideoEncoder.X264, "v", null);
        Has(args, "-framerate", inRate);
        Assert.Equal(outRate, args.IndexOf("-r") is var i and >= 0 ? args[i + 1] : null);
    }

    [Theory]
    [InlineData(VideoEncoder.Auto, "Nvenc,Qsv,Amf,X264")]
    [InlineData(VideoEncoder.Amf, "Amf,X264")]
    [InlineData(VideoEncoder.X264, "X264")]
    public void HardwareEncodersFallBackToX264(VideoEncoder requested, string order)
        => Assert.Equal(order, string.Join(",", FfmpegSession.Candidates(requested)));

    /// <summary>
    /// A missing encoder library or an unknown encoder name counts as a refusal; a connection error
    /// from the target does not.
    /// </summary>
    [Theory]
    [InlineData("[h264_nvenc @ 0000] Cannot load nvEncodeAPI64.dll", VideoEncoder.Nvenc, true)]
    [InlineData("Unknown encoder 'h264_qsv'", VideoEncoder.Qsv, true)]
    [InlineData("rtmp://live.example/app: Connection refused", VideoEncoder.Amf, false)]
    public void OnlyAnEncoderFailureCountsAsRefusal(string stderr, VideoEncoder encoder, bool refused)
        => Assert.Equal(refused, FfmpegSession.IsEncoderRefusal(stderr, encoder));

    [Fact]
    public void ProgressBlocksBecomeOneReportEach()
    {
        // Lines collect in block and give null until a progress= line produces a report, with the
        // bitrate shown without decimals. Because the end report carries zeros and a dash, the
        // block must be emptied after each report.
        var block = new Dictionary<string, string>();
        foreach (var line in new[] { "out_time_us=2500000", "bitrate=4500.4kbits/s", "drop_frames=3" })
            Assert.Null(FfmpegSession.ReadProgress(block, line));
        Assert.Equal(new FfmpegProgress(TimeSpan.FromSeconds(2.5), "4500 kbps", 3), FfmpegSession.ReadProgress(block, "progress=continue"));
        Assert.Equal(new FfmpegProgress(TimeSpan.Zero, "—", 0), FfmpegSession.ReadProgress(block, "progress=end"));
    }

    [Theory]
    [InlineData("out_time_us=5000000", 10, 0.5)]
    [InlineData("out_time_ms=2500000", 10, 0.25)]
    [InlineData("out_time=00:00:07.500000", 10, 0.75)]
    [InlineData("frame=  50 fps=25 q=28.0 size=  256kB time=00:00:02.00 bitrate=1048.6kbits/s", 10, 0.2)]
    [InlineData("out_time_us=20000000", 10, 1.0)]
    [InlineData("progress=end", 10, 1.0)]
    [InlineData("out_time_us=N/A", 10, null)]
    [InlineData("speed=1.02x", 10, null)]
    [InlineData("out_time_us=5000000", 0, null)]
    public void ConversionProgressIsTheShareOfTheDuration(string line, double duration, double? expected)
        => Assert.Equal(expected, ConversionJob.ParseProgress(line, duration));

    [Theory]
    [InlineData("bin/ffmpeg", "bin/ffmpeg")]
    [InlineData("ffmpeg.exe;bin/ffmpeg.exe", "ffmpeg.exe")]
    [InlineData("ffprobe.exe;bin/ffplay.exe", null)]
    public void FfmpegIsFoundOnlyInTheGivenFolderOrItsBin(string files, string? found)
        => InFolder(files, dir => Assert.Equal(found is null ? null : Path.Combine(dir, found), FfmpegLocator.Find(dir)));

    /// <summary>
    /// All six versioned libraries must be present, so a missing swresample or avdevice fails, as
    /// do unversioned names.
    /// </summary>
    [Theory]
    [InlineData("avcodec-61.dll;avformat-61.dll;avutil-59.dll;swscale-8.dll;swresample-5.dll;avdevice-61.dll", true)]
    [InlineData("avcodec-61.dll;avformat-61.dll;avutil-59.dll;swscale-8.dll;avdevice-61.dll", false)]
    [InlineData("avcodec-61.dll;avformat-61.dll;avutil-59.dll;swscale-8.dll;swresample-5.dll", false)]
    [InlineData("avcodec.dll;avformat.dll;avutil.dll;swscale.dll;swresample.dll;avdevice.dll", false)]
    public void FFmpegFolderNeedsAllItsLibraries(string files, bool valid)
        => InFolder(files, dir => Assert.Equal(valid, MediaEngine.FFmpegFolderLooksValid(dir)));

    static void InFolder(string files, Action<string> check)
    {
        // The GUID gives each call its own directory, and the finally deletes it even when check
        // throws.
        var dir = Path.Combine(Path.GetTempPath(), "ralvano-" + Guid.NewGuid().ToString("N"));
        try
        {
            foreach (var f in files.Split(';'))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, f))!);
                File.WriteAllText(Path.Combine(dir, f), "");
            }
            check(dir);
        }
        finally { Directory.Delete(dir, true); }
    }
}
