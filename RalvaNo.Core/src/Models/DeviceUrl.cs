using System.Globalization;
using System.Text.RegularExpressions;

namespace RalvaNo.Core.Models;

/// <summary>
/// A device playback URL — «fmt://dshow?video=NAME&amp;framerate=60&amp;video_size=1920x1080» — split
/// into its format and flat options. The UI writes these URLs, so the UI reads them back here
/// rather than slicing them apart.
/// </summary>
public sealed class DeviceUrl
{
    /// <summary>True for a desktop region URL, which carries geometry rather than a device.</summary>
    public static bool IsScreen(string url)
        => url.StartsWith("fmt://gdigrab", StringComparison.OrdinalIgnoreCase);

    public string Format { get; init; } = string.Empty;

    /// <summary>Flat, unescaped options in URL order. Keys compare case-insensitively.</summary>
    public Dictionary<string, string> Options { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Parses a device URL; anything else yields an empty format.</summary>
    public static DeviceUrl Parse(string url)
    {
        const string Prefix = "fmt://";
        // The prefix check ignores case, while the format name is lower-cased below.
        if (!url.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            return new DeviceUrl();

        var body = url[Prefix.Length..];
        var q = body.IndexOf('?');
        var format = q < 0 ? body : body[..q];

        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (q >= 0)
            foreach (var pair in body[(q + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=');
                var key = eq < 0 ? pair : pair[..eq];
                // A key with no '=' maps to an empty string.
                var value = eq < 0 ? string.Empty : pair[(eq + 1)..];
                // A malformed escape sequence keeps the raw text instead of failing the parse.
                try { value = Uri.UnescapeDataString(value); } catch { /* keep the raw value */ }
                // A repeated key keeps its last value.
                options[key] = value;
            }

        return new DeviceUrl { Format = format.ToLowerInvariant(), Options = options };
    }

    public string? Get(string key) => Options.TryGetValue(key, out var v) ? v : null;

    /// <summary>
    /// The format the URL asks the driver for; zero for any part it leaves out or that does
    /// not parse.
    /// </summary>
    public (int Width, int Height, int Fps) RequestedFormat()
    {
        var width = 0;
        var height = 0;
        var fps = 0;

        if (Get("video_size") is { } size)
        {
            // Example: "1920x1080" yields 1920 and 1080; any other shape leaves both at zero.
            var parts = size.Split('x');
            if (parts.Length == 2)
            {
                // A failed TryParse leaves zero, matching the summary.
                int.TryParse(parts[0], out width);
                int.TryParse(parts[1], out height);
            }
        }

        if (Get("framerate") is { } rate
            && double.TryParse(rate, NumberStyles.Float, CultureInfo.InvariantCulture, out var r))
            fps = (int)Math.Round(r);

        return (width, height, fps);
    }

    /// <summary>
    /// The device's plain name — what match-by-name searches for. The archive carries names, not
    /// these URLs, so backslashes and encoding must not decide a match.
    /// Null for anything that is not a device: a path, an NDI name.
    /// </summary>
    public string? DeviceName(string itemName)
    {
        switch (Format)
        {
            case "dshow":
                var video = Get("video");
                // A dshow URL with no video option names no device.
                if (string.IsNullOrEmpty(video)) return null;
                // Device paths are not names — the item's name is all it has.
                return video.StartsWith("@device_", StringComparison.OrdinalIgnoreCase)
                    ? StripFormatSuffix(itemName) : video;
            case "avfoundation":
                // Falls back to the video option when the name option is empty.
                return string.IsNullOrEmpty(Get("name")) ? Get("video") : Get("name");
            default:
                // Other formats fall back to the item name, minus any format suffix; a blank name
                // gives null.
                return Get("video") ?? Get("name")
                    ?? (string.IsNullOrWhiteSpace(itemName) ? null : StripFormatSuffix(itemName));
        }
    }

    /// <summary>
    /// The plain device name with the capture-format suffix removed: «Capture Card» and
    /// «Capture Card (1920x1080@30)» are one source.
    /// </summary>
    public static string StripFormatSuffix(string name)
        => Regex.Replace(name, @"\s*\(\d+x\d+(@[\d.,]+)?\)\s*$", string.Empty).Trim();

    /// <summary>
    /// A desktop region as a playback URL — same construction and field order as the UI's own
    /// builder, so the archive and both machines name the region identically. The defaults (all
    /// zero) are the entire desktop at 30 fps without a cursor.
    /// </summary>
    public static string ScreenUrl(int x = 0, int y = 0, int width = 0, int height = 0,
                                   int fps = 30, bool cursor = false)
        => $"fmt://gdigrab?url=desktop&framerate={fps}&offset_x={x}&offset_y={y}&video_size={width}x{height}&draw_mouse={(cursor ? 1 : 0)}";
}
