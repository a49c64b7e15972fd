// Stand-in for FlyleafLib.MediaFramework.MediaDevice (not served by any registry): a capture
// device and the streams (modes) it offers, as CaptureDevices reads them.
namespace FlyleafLib.MediaFramework.MediaDevice;

public sealed class VideoDevice(string friendlyName, string url, IReadOnlyList<DeviceStreamBase> streams)
{
    public string FriendlyName { get; } = friendlyName;
    public string Url { get; } = url;
    public IReadOnlyList<DeviceStreamBase> Streams { get; } = streams;
}

public abstract class DeviceStreamBase(string url)
{
    /// <summary>URL that opens the device in this mode.</summary>
    public string Url { get; } = url;
}

public sealed class VideoDeviceStream(string url, int width, int height, int frameRate, string subType) : DeviceStreamBase(url)
{
    public int FrameSizeWidth { get; } = width;
    public int FrameSizeHeight { get; } = height;
    public int FrameRate { get; } = frameRate;
    /// <summary>Media subtype, as text or as the FOURCC code in hex.</summary>
    public string SubType { get; } = subType;
}
