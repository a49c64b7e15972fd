using RalvaNo.Core.Models;

namespace RalvaNo.Core.Sync;

/// <summary>
/// A portable reference to a device, screen, NDI source or audio input, scoped to the item,
/// layer or input it belongs to.
/// </summary>
public sealed class ResourceRef
{
    /// <summary>
    /// Kind is part of Scope, so the same item holds separate scopes per kind.
    /// </summary>
    public ResourceKind Kind { get; set; }
    public Guid ItemId { get; set; }

    /// <summary>Set for a device layer; the projection then binds the layer's own device.</summary>
    public Guid? LayerId { get; set; }

    /// <summary>Set for an audio input — audio has no playlist item to hang the reference off.</summary>
    public Guid? InputId { get; set; }

    /// <summary>
    /// The mapping-memory scope: one per reference — kind, item, layer, audio input together
    /// make it unique.
    /// </summary>
    public string Scope => $"{Kind}|{ItemId}|{LayerId}|{InputId}";

    /// <summary>The address on the referring machine — search key and kept address.</summary>
    public string Remote { get; set; } = string.Empty;

    /// <summary>Display name for the dialog, and the natural placeholder label.</summary>
    public string Label { get; set; } = string.Empty;

    /// <summary>The name of the item or input the reference belongs to, for the dialog's header.</summary>
    public string ItemName { get; set; } = string.Empty;

    /// <summary>The device kind a full layer or item source resolves to — capture, screen or
    /// NDI, read off its own address.</summary>
    public static ResourceKind KindOfItem(MediaItem m)
        => m.Kind == MediaKind.Ndi ? ResourceKind.Ndi : DeviceUrl.IsScreen(m.Path) ? ResourceKind.Screen : ResourceKind.Capture;

    public static ResourceKind KindOfLayer(CompositeLayer l)
        => l.Kind == LayerSourceKind.Ndi ? ResourceKind.Ndi : DeviceUrl.IsScreen(l.Source) ? ResourceKind.Screen : ResourceKind.Capture;
}

public sealed class ResourceResolution
{
    public ResourceState State { get; init; }

    /// <summary>The local address to use when the state allows playback; may be null.</summary>
    public string? Local { get; init; }
}

/// <summary>
/// One local capture device as both the UI and the sync matcher see it: the playback URL the
/// project format stores and any fixed formats the driver offers.
/// </summary>
public sealed class LocalCapture
{
    public string Name { get; set; } = string.Empty;

    /// <summary>A playback URL of the project format, with no geometry — opening it tries the
    /// driver's own default mode, which is not guaranteed to be one of <see cref="Formats"/>.</summary>
    public string Url { get; set; } = string.Empty;

    /// <summary>
    /// The driver's fixed modes (e.g. a webcam's 1920x1080@60). Empty when the driver offers no
    /// enumeration — the device then still looks up by name.
    /// </summary>
    public List<LocalCaptureFormat> Formats { get; set; } = new();
}

/// <summary>One fixed mode together with its own playback URL, so the UI can offer it directly.</summary>
public sealed class LocalCaptureFormat
{
    public int Width { get; set; }
    public int Height { get; set; }
    public int Fps { get; set; }

    /// <summary>The playback URL that opens this mode — <see cref="DeviceUrl.DeviceName"/> reads
    /// the plain name back out of it.</summary>
    public string Url { get; set; } = string.Empty;
}

/// <summary>One monitor, as geometry rather than the driver's URL — the projector needs the
/// numbers, the transport URL is built from them.</summary>
public sealed class LocalScreen
{
    public int Number { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
}

/// <summary>
/// This machine's device inventory, shared by the UI's placeholder offers, the sync matcher
/// and bare-address resolution — one answer to "does this machine have the device".
/// </summary>
public sealed class LocalResources
{
    /// <summary>False when NDI could not be initialised; resolution then leaves NDI references
    /// unresolved rather than silently mapping them onto whatever the empty list holds.</summary>
    public bool NdiReady { get; set; }

    public string Platform { get; set; } = string.Empty;
    public List<LocalCapture> Captures { get; set; } = new();
    public List<LocalScreen> Screens { get; set; } = new();
    public List<string> NdiSources { get; set; } = new();
    public List<string> AudioInputs { get; set; } = new();
}
