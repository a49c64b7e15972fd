/*
 * Holds the capture, encoder, recording and streaming settings. It also holds the size rules that
 * go with them. ResolveFrameSize falls back to the program canvas and shrinks an oversized canvas
 * to 3840×2160 bounds; Fit centers one frame size inside another using even values. Normalize
 * moves the older single-stream properties into Streams, then keeps that list at exactly
 * MaxStreams named entries. ServiceOf maps a stream back to a listed service name.
 */
namespace RalvaNo.Core.Models;

public sealed class EncodingSettings
{
    /// <summary>
    /// Service names paired with ingest URLs. Normalize uses entry 0 as the default; the entry with
    /// an empty URL is the custom fallback that ServiceOf returns.
    /// </summary>
    public static readonly (string Service, string Url)[] Services =
        [("Mux", "rtmps://global-live.mux.com:443/app"), ("YouTube", "rtmp://a.rtmp.youtube.com/live2"),
         ("Twitch", "rtmp://live.twitch.tv/app"), ("Facebook", "rtmps://live-api-s.facebook.com:443/rtmp"),
         ("Kick", "rtmps://fa723fc1b171.global-contribute.live-video.net"), ("Personalizado", "")];
    public CaptureMethod Capture { get; set; }
    public VideoEncoder Encoder { get; set; } = VideoEncoder.Auto;
    public int Fps { get; set; } = 30;
    public int Width { get; set; } = 1920;
    public int Height { get; set; } = 1080;
    public int AudioBitrateKbps { get; set; } = 160;
    public bool CaptureAudio { get; set; } = true;

    public string RecordFolder { get; set; } = "";
    public int RecordBitrateKbps { get; set; } = 12000;

    public AudioBusId RecordAudioBus { get; set; }

    public const int ProgramSizeMaxWidth = 4096;
    public const int ProgramSizeMaxHeight = 2304;
    public const int BigProgramWidth = 3840;
    public const int BigProgramHeight = 2160;
    public const string ProgramSizeText = "Igual ao programa";
    public const int MaxStreams = 3;

    public static (int Width, int Height) ResolveFrameSize(int width, int height, int canvasWidth, int canvasHeight)
    {
        // A width and height that are both positive are fixed and returned unchanged; zero or
        // negative values mean "same as the program".
        if (width > 0 && height > 0) return (width, height);
        // Only a canvas over 4096 wide or 2304 high is refitted, so a 3840×2160 canvas passes
        // through unchanged.
        if (canvasWidth > ProgramSizeMaxWidth || canvasHeight > ProgramSizeMaxHeight)
            return CompositeCanvas.FitInto(BigProgramWidth, BigProgramHeight, canvasWidth, canvasHeight);
        return (canvasWidth, canvasHeight);
    }

    /// <summary>O tamanho real que a opção 0 × 0 devolve no programa atual, para a aba avisar sem testar; null se já é fixo.</summary>
    public static string? ProgramSizeNote(int width, int height, int canvasWidth, int canvasHeight)
    {
        // Returns null for a fixed size, an unknown canvas, or a canvas that already comes out at
        // its own size.
        if ((width > 0 && height > 0) || canvasWidth <= 0 || canvasHeight <= 0) return null;
        var (w, h) = ResolveFrameSize(width, height, canvasWidth, canvasHeight);
        return w == canvasWidth && h == canvasHeight ? null : $"sai em {w} × {h}";
    }

    public static string ProgramSizeLabel(int canvasWidth, int canvasHeight)
    {
        var note = ProgramSizeNote(0, 0, canvasWidth, canvasHeight);
        return note is null ? ProgramSizeText : $"Igual ao programa ({note})";
    }

    public static (int X, int Y, int Width, int Height) Fit(int frameWidth, int frameHeight, int outWidth, int outHeight)
    {
        if (frameWidth <= 0 || frameHeight <= 0) return (0, 0, outWidth, outHeight);
        // If the frame scaled to the output height is within 2 pixels of the output width, the
        // aspects are treated as equal and the frame fills the output.
        if (Math.Abs((double)frameWidth * outHeight / frameHeight - outWidth) < 2.0) return (0, 0, outWidth, outHeight);
        var scale = Math.Min((double)outWidth / frameWidth, (double)outHeight / frameHeight);
        // Scaled sizes are rounded down to even numbers and kept between 2 and the output size.
        // The 1e-6 stops a product such as 1440.0 from landing just below an integer and losing 2
        // pixels.
        var w = Math.Min(Math.Max((int)(frameWidth * scale + 1e-6) & ~1, 2), outWidth);
        var h = Math.Min(Math.Max((int)(frameHeight * scale + 1e-6) & ~1, 2), outHeight);
        // Centers the frame with even offsets. For example, a 1440×1080 frame in a 1920×1080
        // output gives scale 1, size 1440×1080 and position (240, 0).
        return ((outWidth - w) / 2 & ~1, (outHeight - h) / 2 & ~1, w, h);
    }

    public List<StreamSettings> Streams { get; set; } = [];

    public bool HasConfiguredStream => Streams.Any(s => !string.IsNullOrWhiteSpace(s.Key));

    /// <summary>
    /// Copies every setting except Streams, which starts empty, and the older single-stream
    /// properties, which stay null.
    /// </summary>
    public EncodingSettings WithoutStreams() => new()
    {
        Capture = Capture, Encoder = Encoder, Fps = Fps, Width = Width, Height = Height,
        AudioBitrateKbps = AudioBitrateKbps, CaptureAudio = CaptureAudio, RecordFolder = RecordFolder,
        RecordBitrateKbps = RecordBitrateKbps, RecordAudioBus = RecordAudioBus
    };

    /// <summary>
    /// Older single-stream properties. Normalize reads them once and then sets them to null.
    /// </summary>
    public string? StreamService { get; set; }
    public string? StreamUrl { get; set; }
    public string? StreamKey { get; set; }
    public int? StreamBitrateKbps { get; set; }

    public void Normalize()
    {
        // Migrates only when Streams is empty and there is an older key or URL; missing parts get
        // the YouTube defaults and 4500 kbps.
        if (Streams.Count == 0 && (!string.IsNullOrEmpty(StreamKey) || !string.IsNullOrEmpty(StreamUrl)))
            Streams.Add(new StreamSettings
            {
                Service = StreamService ?? "YouTube", Url = StreamUrl ?? "rtmp://a.rtmp.youtube.com/live2",
                Key = StreamKey ?? "", BitrateKbps = StreamBitrateKbps ?? 4500
            });
        StreamService = StreamUrl = StreamKey = null;
        StreamBitrateKbps = null;
        // Padded entries are named after their position, and their bus is cast from min(count, 3).
        // Starting from an empty list, the three new entries get buses 0, 1 and 2.
        while (Streams.Count < MaxStreams) Streams.Add(new StreamSettings
        {
            Name = $"Stream {Streams.Count + 1}", AudioBus = (AudioBusId)Math.Min(Streams.Count, 3)
        });
        if (Streams.Count > MaxStreams) Streams.RemoveRange(MaxStreams, Streams.Count - MaxStreams);
        for (var i = 0; i < Streams.Count; i++)
            if (string.IsNullOrWhiteSpace(Streams[i].Name)) Streams[i].Name = $"Stream {i + 1}";

        // Runs after padding, so it only touches keyless entries still on the YouTube default
        // service and URL and moves them to the first listed service.
        foreach (var stream in Streams)
            if (string.IsNullOrWhiteSpace(stream.Key) && stream.Service == "YouTube"
                && stream.Url == "rtmp://a.rtmp.youtube.com/live2")
                (stream.Service, stream.Url) = Services[0];
    }

    public static string ServiceOf(StreamSettings s)
    {
        // A listed service name other than the custom one is trusted as it stands; otherwise the
        // URL is used to find the service.
        if (s.Service != "Personalizado" && Services.Any(x => x.Service == s.Service)) return s.Service;
        // Trims the URL and drops trailing slashes before the case-insensitive comparison, so a
        // URL typed with a trailing slash still matches its listed service.
        var url = s.Url.Trim().TrimEnd('/');
        foreach (var (name, known) in Services)
            if (known.Length > 0 && string.Equals(known, url, StringComparison.OrdinalIgnoreCase)) return name;
        return "Personalizado";
    }
}

public sealed class StreamSettings
{
    public string Name { get; set; } = "Stream 1";
    public bool Enabled { get; set; } = true;
    public string Service { get; set; } = "Mux";
    public string Url { get; set; } = "rtmps://global-live.mux.com:443/app";
    public string Key { get; set; } = "";
    public int BitrateKbps { get; set; } = 4500;

    public AudioBusId AudioBus { get; set; }

    public string? NetworkAdapter { get; set; }
    public string? NetworkAdapterName { get; set; }
    /// <summary>
    /// Needs both a URL and a key that are not blank.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(Url) && !string.IsNullOrWhiteSpace(Key);
    /// <summary>
    /// Joins the URL, with any trailing slashes removed, to the trimmed key using a single slash.
    /// With a blank key, only the URL is returned.
    /// </summary>
    public string Target => string.IsNullOrWhiteSpace(Key) ? Url.TrimEnd('/') : Url.TrimEnd('/') + "/" + Key.Trim();
}
