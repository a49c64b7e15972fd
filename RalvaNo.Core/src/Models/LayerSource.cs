using System.Xml.Serialization;

namespace RalvaNo.Core.Models;

/// <summary>The media variant of a layer. Composites (`Composite`) produce no media bytes.</summary>
public enum MediaKind {
    /// <summary>
    /// Composite produces no media bytes, so media-only paths must skip it.
    /// </summary>
    File,
    Capture,
    Ndi,
    Image,
    Composite,
    /// <summary>Continuous audio-only source: one ffmpeg per output runs the whole cue
    /// as a single pass and feeds the live block feed.</summary>
    Audio
}

/// <summary>How a screen capture source grabs the desktop.</summary>
public enum CaptureMethod {
    Auto,
    DesktopDuplication,
    Gdi
}
