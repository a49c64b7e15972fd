/*
 * Builds DirectShow device URLs for an MJPG and a YUY2 mode and parses them back, expecting only
 * the compressed MJPG mode to name a decoder codec.
 */
using RalvaNo.Media.Capture;
using RalvaNo.Media.Video;
using AG = FFmpeg.AutoGen;

namespace RalvaNo.Media.Tests;

public class CaptureCodecTests
{
    [Fact]
    public void AChosenMjpgModeAsksDshowForItsCodecARawModeForNone()
    {
        var mjpg = DirectShowDevices.BuildUrl("Cam", "", false, 1920, 1080, 30, "MJPG");
        var yuy2 = DirectShowDevices.BuildUrl("Cam", "", false, 1920, 1080, 30, "YUY2");
        Assert.Equal(AG.AVCodecID.AV_CODEC_ID_MJPEG, SourceUrl.Parse(mjpg).VideoCodec);
        Assert.Equal(AG.AVCodecID.AV_CODEC_ID_NONE, SourceUrl.Parse(yuy2).VideoCodec);
    }
}
