using System.Xml.Serialization;

namespace RalvaNo.Core.Models;

/// <summary>File-playback video encoder. Auto resolves once per machine by smoke test
/// (GPU before x264); the concrete options are for manual override.</summary>
public enum VideoEncoder { X264, Nvenc, Amf, Qsv, Auto }

/// <summary>Texture format identifier of a HAP frame section.</summary>
public enum HapFormat : byte {
    /// <summary>
    /// The numeric values are the HAP section type bytes and are not in sequence, so they must not
    /// be renumbered or reordered.
    /// </summary>
    Bc1 = 11,
    Bc3 = 14,
    YCoCg = 15,
    Bc4 = 1,
    Bc7 = 12
}
