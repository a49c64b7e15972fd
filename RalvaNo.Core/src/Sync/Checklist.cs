using RalvaNo.Core.Models;

namespace RalvaNo.Core.Sync;

/// <summary>
/// The Peer Setup Checklist: one lightweight local snapshot of the
/// things that decide whether a show is ready to go live.
/// </summary>
public sealed class ChecklistLocal
{
    /// <summary>
    /// This is the role this machine plays on the link.
    /// </summary>
    public SyncRole Role { get; init; }

    public bool OutputActive { get; init; }
    public int CanvasWidth { get; init; }
    public int CanvasHeight { get; init; }
    public int MonitorWidth { get; init; }
    public int MonitorHeight { get; init; }

    /// <summary>The audio capture device name.</summary>
    public string? AudioDevice { get; init; }

    /// <summary>Whether the license is valid.</summary>
    public bool LicenseOk { get; init; }

    /// <summary>The license text as stored, or empty when no license is entered.</summary>
    public string LicenseText { get; init; } = "";
    /// <summary>Free bytes on the recording save folder, or -1 when no folder is set/reachable.</summary>
    public long FreeDiskBytes { get; init; } = -1;

    /// <summary>The recording bitrate, kbps.</summary>
    public int RecordKbps { get; init; }

    public bool EncodeAtProgramSize { get; init; }
    public bool RecordWithMaster { get; init; }

    /// <summary>How many streams are configured.</summary>
    public int StreamsConfigured { get; init; }

    /// <summary>The resolution the encoders render at.</summary>
    public int EncodeWidth { get; init; }
    public int EncodeHeight { get; init; }

    /// <summary>Whether a hardware H.264 encoder is present on this machine.</summary>
    public bool HardwareEncoder { get; init; }

    /// <summary>
    /// It is null when outputs were not gathered, which is separate from an empty list.
    /// </summary>
    public IReadOnlyList<ChecklistOutput>? Outputs { get; init; }

    /// <summary>The LED sender on this machine: resolution and layout. Absent when the
    /// project declares none.</summary>
    public ScreenLayout? LedLayout { get; init; }
    public bool LedNdi { get; init; }
}

/// <summary>
/// One configured/running output, as the checklist sees it.
/// </summary>
public sealed class ChecklistOutput
{
    /// <summary>
    /// This identifies the output within the snapshot.
    /// </summary>
    public string Key { get; init; } = "";
    public string Title { get; init; } = "";
    /// <summary>True for an NDI sender.</summary>
    public bool Ndi { get; init; }
    public string NdiName { get; init; } = "";

    public bool Active { get; init; }
    /// <summary>The engine's own reason when it refused to start, null when it did not.</summary>
    public string? NdiError { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public double Fps { get; init; }
    /// <summary>NDI receivers connected right now, sampled by the caller from its own engine.</summary>
    public int Connections { get; init; }

    public ScreenLayout? Layout { get; init; }
    public string MonitorLabel { get; init; } = "";
    public int MonitorWidth { get; init; }
    public int MonitorHeight { get; init; }
}
