using RalvaNo.Media.Streaming;

namespace RalvaNo.Media.Tests;

public class VirtualCameraTests
{
    [Fact]
    public void AFrameLargerThanTheCameraIsFitInsteadOfDropped()
    {
        // The advanced output asks for 2560: the camera gets it scaled down, the proportions kept.
        Assert.Equal((1920, 1080), VirtualCamera.FrameSize(2560, 1440));
        Assert.Equal((1080, 1920), VirtualCamera.FrameSize(1440, 2560));
        Assert.Equal((1280, 720), VirtualCamera.FrameSize(1280, 720));
    }
}
