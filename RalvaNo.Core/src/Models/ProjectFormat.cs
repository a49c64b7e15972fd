using System.IO;

namespace RalvaNo.Core.Models
{
    /// <summary>Plans the conversion of a video to the program's format: output size,
    /// frame rate and codec, with the estimated size and a free target path.</summary>
    public static class ProjectFormat
    {
        /// <summary>Whether the file qualifies as a candidate at all.</summary>
        public static bool CanConvert(MediaItem m) =>
            m.Kind == MediaKind.File && m.Width > 0 && m.Height > 0 && m.Fps > 0;

        /// <summary>The bitrate used both to run H.264 and to estimate its size.</summary>
        public static int H264Kbps(int width, int height, double fps) =>
            (int)Math.Round(Math.Min(80000, Math.Max(4000, width * height * fps * 0.25 / 1000.0)), MidpointRounding.AwayFromZero);

        /// <summary>Plans the conversion, or returns null when there's nothing to do.</summary>
        public static ConversionPlan? Plan(MediaItem m, FrameRateChoice program, ConversionCodec codec, string? folder = null, string? sourceMatrix = null, Func<string, bool>? exists = null)
        {
            // Only videos with known positive size and rate are planned; anything else yields null
            // rather than a plan.
            if (!CanConvert(m)) return null;
            // Tests pass their own probe so the target search can run without touching the disk.
            exists ??= File.Exists;

            // The output size fits the item's geometry within the source,
            // cut down to the item's current crop when it has one.
            double srcW = m.Width, srcH = m.Height;
            ConversionPlan.CropRect? crop = null;
            double cropW = srcW, cropH = srcH;
            if (m.Geometry is { HasCrop: true } fg)
            {
                // Each side is clamped to 0–0.95 so a bad crop value can't push the rectangle
                // outside the frame.
                var l = Math.Clamp(fg.CropLeft, 0, 0.95);
                var rg = Math.Clamp(fg.CropRight, 0, 0.95);
                var t = Math.Clamp(fg.CropTop, 0, 0.95);
                var b = Math.Clamp(fg.CropBottom, 0, 0.95);
                var cx = (int)Math.Round(srcW * l, MidpointRounding.AwayFromZero);
                var cy = (int)Math.Round(srcH * t, MidpointRounding.AwayFromZero);
                // The kept fraction never drops below 5% and the crop is at least 2 px wide, e.g.
                // 1920 with left .5 and right .5 keeps 96 px.
                var cw = Math.Max(2, (int)Math.Round(srcW * Math.Max(.05, 1 - l - rg), MidpointRounding.AwayFromZero));
                var ch = Math.Max(2, (int)Math.Round(srcH * Math.Max(.05, 1 - t - b), MidpointRounding.AwayFromZero));
                // Width and height are cut to what remains after the offset so the rectangle stays
                // inside the source.
                crop = new ConversionPlan.CropRect(cx, cy, Math.Min(cw, m.Width - cx), Math.Min(ch, m.Height - cy));
                cropW = crop.Width;
                cropH = crop.Height;
            }
            // Without saved geometry the item is fitted to the source size.
            var g = m.Geometry ?? InputGeometry.Fit(srcW, srcH);
            // At least 1 so the scale ratio never divides by zero.
            var fitW = Math.Max(1, g.Width);
            var fitH = Math.Max(1, g.Height);
            var s = Math.Min(1, Math.Min(cropW / fitW, cropH / fitH)); // caps, never scale up
            var step = ConversionCodecs.IsHap(codec) ? 4 : 2;
            // HAP sizes snap to multiples of 4 and H.264 sizes to multiples of 2, never below 16;
            // e.g. 1277 px becomes 1280 for HAP and 1278 for H.264.
            int Snap(double px) => Math.Max(16, (int)Math.Round(px / step, MidpointRounding.AwayFromZero) * step);
            var width = Snap(fitW * s);
            var height = Snap(fitH * s);
            // A clip more than 5% slower than the program keeps its own rate, so 24 fps under a 30
            // fps program is not resampled.
            var low = m.Fps < program.Fps * 0.95;
            var fps = low ? m.Fps : program.Fps;           // below the program's, keep the clip's own
            // A resample rate is set only when the rates differ by at least 0.001 and the clip
            // isn't kept at its own rate.
            string? rate = low || Math.Abs(m.Fps - program.Fps) < 0.001 ? null : program.Rational;

            // Already in condition, nothing to compress or resample.
            bool same = ConversionCodecs.IsHap(codec) ? m.Codec.Equals("hap", StringComparison.OrdinalIgnoreCase)
                                                      : m.Codec.Equals("h264", StringComparison.OrdinalIgnoreCase);
            // Null means the file already has the codec, size and rate and needs no crop.
            if (same && crop is null && width == m.Width && height == m.Height && rate is null) return null;

            // A copy of the item's geometry goes with the plan.
            var gCopy = m.Geometry is { } og ? new InputGeometry { X = og.X, Y = og.Y, Width = og.Width, Height = og.Height } : null;
            var srcLabel = new VideoFormat(m.Width, m.Height, m.Fps).Label;
            var outLabel = new VideoFormat(width, height, fps).Label;
            // An unknown codec adds nothing to the summary.
            var source = m.Codec.Length == 0 ? "" : " " + m.Codec.ToUpperInvariant();
            var summary = $"{srcLabel}{source} → {outLabel} {ConversionCodecs.Label(codec)}";
            if (crop is not null) summary += " (com o crop do ajuste)";

            // Sizes from the bitrate actually used times the duration when
            // known (unknown counts as zero).
            double seconds = Math.Max(0, m.Duration.TotalSeconds);
            // HAP is estimated per pixel per frame (0.45 bytes, HAP Q 0.9); H.264 is kbps×125
            // bytes per second, e.g. 4000 kbps for 10 s gives 5,000,000 bytes.
            double video = codec switch
            {
                ConversionCodec.Hap => width * (double)height * .45 * fps * seconds,
                ConversionCodec.HapQ => width * (double)height * .9 * fps * seconds,
                _ => H264Kbps(width, height, fps) * 125d * seconds,
            };
            // Audio is 192,000 bytes/s next to HAP and 24,000 bytes/s next to H.264.
            double audio = (ConversionCodecs.IsHap(codec) ? 192000 : 24000) * seconds;

            return new ConversionPlan
            {
                Codec = codec,
                Width = width,
                Height = height,
                Fps = fps,
                Rate = rate,
                Crop = crop,
                Geometry = gCopy,
                Target = TargetPath(folder is null ? m.Path : Path.Combine(folder, Path.GetFileName(m.Path)), outLabel + " " + ConversionCodecs.Label(codec), ConversionCodecs.FileExtension(codec), exists),
                EstimatedBytes = (long)(video + audio),
                Summary = summary,
                Chunks = HapChunks(height),
                // Without a given matrix, a source below 720 lines is taken as Rec. 601,
                // anything else as Rec. 709.
                Matrix = sourceMatrix ?? (m.Height < 720 ? "bt601" : "bt709"),
            };
        }

        /// <summary>A free path next to the source: the first of "name (tag).ext",
        /// "name (tag) 2.ext", … that doesn't exist yet.</summary>
        public static string TargetPath(string source, string tag, string ext, Func<string, bool> exists)
        {
            // A bare file name has no directory, so the candidate is combined with an empty
            // folder.
            var dir = Path.GetDirectoryName(source) ?? string.Empty;
            var baseName = Path.GetFileNameWithoutExtension(source);
            // The loop ends only when exists returns false for a candidate.
            for (int i = 1; ; i++)
            {
                var name = i == 1 ? $"{baseName} ({tag}).{ext}" : $"{baseName} ({tag}) {i}.{ext}";
                var candidate = Path.Combine(dir, name);
                if (!exists(candidate)) return candidate;
            }
        }

        /// <summary>The chunk count written into the container: the largest divisor (up to 8)
        /// that the block passes split into whole chunks.</summary>
        public static int HapChunks(int height)
        {
            const int blocks = 4; // lines per row of blocks
            // One block pass covers 4 lines; e.g. 1080 lines give 270 passes.
            var passes = height / blocks;
            // 270 passes split evenly by 6, so 1080 lines give 6 chunks.
            for (int n = 8; n >= 2; n--) if (passes % n == 0) return n; // whole chunks required
            return 1; // one chunk holds everything
        }
    }
}
