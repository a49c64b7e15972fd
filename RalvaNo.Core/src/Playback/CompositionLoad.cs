namespace RalvaNo.Core.Playback;

using RalvaNo.Core.Models;

/// Estimates how heavily a composition will load the machine. Only advice is ever shown, so every rule here is a warning rule: no thresholds enforce anything.
public sealed record LoadEstimate(int Decoders, double HapMBps, IReadOnlyList<string> Warnings);

/// The load rules. HAP1 is GPU-decoded, so a layer's raw bitrate dominates what it costs; the cap values are reasoned defaults meant to be retuned against real hardware.
public static class CompositionLoad {
	public const int MaxLayersPlaying = 8;
	public const int MaxHeavyClips = 4;
	public const double MaxHapMBps = 400;
	public const long UhdPixels = 8_294_400;

	/// HAP with DXT5-like alpha lands around 0.45 bytes/pixel/frame; only used when the file's bitrate is unknown.
	public const double HapBytesPerPixel = 0.45;

	/// Estimates a composition's load from the layers that actually play. Each entry carries its effective size and frame rate; zero falls back to the clip's own values.
	public static LoadEstimate Estimate(IEnumerable<(MediaItem Item, int Width, int Height, double Fps)> playing, int canvasWidth = 0, int canvasHeight = 0, bool integratedGpu = false, int heavyCells = 0) {
		int layers = 0, decoders = 0, heavy = 0;
		double mbps = 0;
		foreach (var (item, w, h, fps) in playing) {
			layers++;
			decoders += VideoDecoders(item);
			// A zero or negative override falls back to the clip's own size, so a layer without an
			// effective size is costed at its native resolution.
			int pw = w > 0 ? w : item.Width, ph = h > 0 ? h : item.Height;
			double rf = fps > 0 ? fps : item.Fps;
			var rating = CodecRatings.Of(item);
			// Only Ideal-rated clips add bandwidth; Heavy clips and UHD file sources are counted
			// instead, so one clip never feeds both warnings.
			if (rating == CodecRating.Ideal)
				mbps += BytesPerSecond(item, pw, ph, rf) / 1_000_000.0;
			else if (rating == CodecRating.Heavy || (item.Kind == MediaKind.File && (long)pw * ph >= UhdPixels))
				heavy++;
		}
		var warnings = new List<string>();
		if (layers > MaxLayersPlaying) warnings.Add(CompositionText.LoadLayers(layers));
		if (heavy > MaxHeavyClips) warnings.Add(CompositionText.LoadHeavy(heavy));
		// Rounds half up to whole MB/s, so 400.4 is reported as 400 while still triggering the
		// warning.
		if (mbps > MaxHapMBps) warnings.Add(CompositionText.LoadHap((int)Math.Floor(mbps + 0.5)));
		// The product is taken in long so that two large dimensions cannot overflow int; 3840 by
		// 2160 equals UhdPixels and so does not warn, since the test is strictly greater.
		if (integratedGpu && (long)canvasWidth * canvasHeight > UhdPixels)
			warnings.Add(CompositionText.LoadIntegratedGpu(OneDecimal((double)canvasWidth * canvasHeight / 1_000_000.0)));
		if (heavyCells > 0) warnings.Add(CompositionText.LoadHeavyCells(heavyCells));
		return new LoadEstimate(decoders, mbps, warnings);
	}

	/// How many video decoders a clip needs: a file source is one decoder; a composite counts its file layers.
	public static int VideoDecoders(MediaItem item) => item.Kind switch {
		MediaKind.File => 1,
		MediaKind.Composite => item.Layers.Count(l => l.Kind is LayerSourceKind.File),
		_ => 0,
	};

	/// A file clip's bytes per second: its real average bitrate when probed, otherwise scaled from its own size.
	public static double BytesPerSecond(MediaItem item, int width, int height, double fps) {
		// A probed size and duration win over the per-pixel guess; a zero duration would otherwise
		// divide by zero.
		if (item.SizeBytes > 0 && item.Duration.TotalSeconds > 0)
			return item.SizeBytes / item.Duration.TotalSeconds;
		// For example, 1920 by 1080 at 30 fps gives about 28 MB/s.
		return width * (double)height * fps * HapBytesPerPixel;
	}

	/// The number of cells whose clips are rated Heavy.
	public static int HeavyCells(CompositionSettings s, Func<Guid, MediaItem?> item) {
		int heavy = 0;
		foreach (var layer in s.Layers)
		foreach (var cell in layer.Cells) {
			// Cells whose item cannot be resolved are skipped rather than counted.
			var i = item(cell.ItemId);
			if (i is not null && CodecRatings.Of(i) == CodecRating.Heavy) heavy++;
		}
		return heavy;
	}

	/// Whether a GPU adapter name is an integrated GPU, which shares system memory with the CPU and so drops hardware decoding at UHD. Desktop Intel/AMD APUs share silicon with laptops, so this is a name read rather than a probe. Anything unrecognized is assumed discrete.
	public static bool IsIntegratedGpu(string? adapterName) {
		if (string.IsNullOrWhiteSpace(adapterName)) return false;
		string n = adapterName.Trim().ToLowerInvariant();
		if (n.Contains("basic render") || n.Contains("llvmpipe") || n.Contains("swiftshader")) return true;
		if (n.Contains("intel")) return !IsDiscreteArc(n);
		// Radeon names count as integrated only when they end in "graphics", so a "Radeon RX" card
		// name reads as discrete.
		return n.Contains("radeon") && n.EndsWith("graphics", StringComparison.Ordinal);
	}

	// Intel's "Arc(tm) Graphics" text is the integrated iGPU; discrete cards are "Arc(tm) A380", "Arc A770" and "Arc B580".
	private static bool IsDiscreteArc(string n) {
		int arc = n.IndexOf("arc", StringComparison.Ordinal);
		if (arc < 0) return false;
		string rest = n[(arc + 3)..];
		if (rest.StartsWith("(tm)", StringComparison.Ordinal)) rest = rest[4..];
		rest = rest.TrimStart();
		// Needs a letter a or b followed by three digits, so "arc a770" is discrete while "arc
		// graphics" is not.
		return rest.Length >= 4 && rest[0] is 'a' or 'b' && char.IsAsciiDigit(rest[1]) && char.IsAsciiDigit(rest[2]) && char.IsAsciiDigit(rest[3]);
	}

	/// <summary>
	/// Uses a fixed comma separator and clamps negatives to zero; 8.29 becomes "8,3".
	/// </summary>
	private static string OneDecimal(double v) { long t = (long)Math.Floor(Math.Max(0, v) * 10 + 0.5); return $"{t / 10},{t % 10}"; }
}
