// Stand-in for FlyleafLib (not served by any registry): the capture-device list that
// RalvaNo.Media.Capture.CaptureDevices reads. Capture hardware is a device: the player engine
// is never loaded here, so the list stays empty and DirectShow enumeration covers the devices.
using FlyleafLib.MediaFramework.MediaDevice;

namespace FlyleafLib;

public static class Engine
{
    /// <summary>Whether the player engine was started; it never is in this stand-in.</summary>
    public static bool IsLoaded { get; }

    public static VideoEngine Video { get; } = new();
}

public sealed class VideoEngine
{
    private readonly List<VideoDevice> _capDevices = new();

    /// <summary>Video capture devices found by the last <see cref="RefreshCapDevices"/>.</summary>
    public IReadOnlyList<VideoDevice> CapDevices => _capDevices;

    /// <summary>Enumerates again; with no engine loaded nothing is found.</summary>
    public void RefreshCapDevices()
    {
        _capDevices.Clear();
    }
}
