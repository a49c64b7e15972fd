using System.Text.Json;
using System.Text.Json.Serialization;
using RalvaNo.Core.Models;

namespace RalvaNo.Core.Projects;

/// <summary>
/// The saved <c>.pmixproj</c> project. Backing files are written as paths <b>relative</b> to the
/// project folder (with the absolute one kept as a fallback), so moving the folder to another
/// drive keeps it valid. Loading prefers the relative path, falls back to
/// the absolute one, then to the file's name in the folder it sits in; a file still missing stays
/// as it was.
/// </summary>
public static class ProjectSerializer
{
    private sealed class ProjectFile
    {
        public int FormatVersion { get; set; } = 1;
        public string Name { get; set; } = string.Empty;
        public List<ItemRecord> Items { get; set; } = new();
        public ProjectSettings Settings { get; set; } = new();
    }

    private sealed class ItemRecord
    {
        public Guid Id { get; set; }
        public MediaKind Kind { get; set; }
        public string Path { get; set; } = string.Empty;
        // Optional + after Path, so any project saved before the folder could move still loads —
        // its absolute Path still stands.
        public string? RelativePath { get; set; }
        public string Name { get; set; } = string.Empty;
        public TimeSpan Duration { get; set; }
        public long SizeBytes { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public double Fps { get; set; }
        public string Codec { get; set; } = string.Empty;
        public bool Loop { get; set; }
        public TimeSpan InPoint { get; set; }
        public TimeSpan OutPoint { get; set; }
        public int FadeInMs { get; set; }
        public int FadeOutMs { get; set; }
        // Declared with a default so projects saved before grouping still load.
        public bool Collapsed { get; set; }
        // Linked playback (see MediaItem.NextId) — optional and after the older members, so any
        // project saved before autoplay still loads (an absent NextId is just "don't chain").
        public Guid? NextId { get; set; }
        public TransitionKind NextTransition { get; set; }
        public int NextAfterSeconds { get; set; }
        // A composition's extra layers — optional, so a project without composites leaves them out.
        public List<CompositeLayer>? Layers { get; set; }
        // The composition's geometry — optional and after the original members, so a
        // composite saved by an older build still loads.
        public InputGeometry? Geometry { get; set; }
    }

    // Indented for readability; enums are written by name. Named floats round-trip (a NaN frame
    // rate is written as "NaN" rather than invalid JSON).
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        // Null-valued members (a clip's Layers, a composition's Geometry, the playback link) are
        // omitted instead of written as null — the file reads as the project actually is.
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        Converters = { new JsonStringEnumConverter() },
    };

    public static string Serialize(Project project, string? projectFilePath)
    {
        // A null path means no folder is known, so no relative paths are written and every source
        // keeps only its absolute path.
        var baseDir = projectFilePath is null ? null : Path.GetDirectoryName(Path.GetFullPath(projectFilePath));
        var file = new ProjectFile
        {
            FormatVersion = project.FormatVersion,
            Name = project.Name,
            Settings = project.Settings,
            Items = project.Items.Select(i => new ItemRecord
            {
                Id = i.Id,
                Kind = i.Kind,
                Path = i.Path,
                RelativePath = i.IsFileBacked && baseDir is not null ? MakeRelative(baseDir, i.Path) : null,
                Name = i.Name,
                Duration = i.Duration,
                SizeBytes = i.SizeBytes,
                Width = i.Width,
                Height = i.Height,
                Fps = i.Fps,
                Codec = i.Codec,
                Loop = i.Loop,
                InPoint = i.InPoint,
                OutPoint = i.OutPoint,
                FadeInMs = i.FadeInMs,
                FadeOutMs = i.FadeOutMs,
                Collapsed = i.Collapsed,
                NextId = i.NextId,
                NextTransition = i.NextTransition,
                NextAfterSeconds = i.NextAfterSeconds,
                // A composite's outlets point at other backing files — the same move has to be
                // able to open it, so their sources are recorded as paths relative to this folder
                // too (with the absolute one after them as the fallback). Only composites carry
                // any.
                Layers = i.Kind == MediaKind.Composite
                    ? i.Layers.Select(RelativizeLayer(baseDir)).ToList()
                    : null,
                Geometry = i.Geometry,
            }).ToList(),
        };
        return JsonSerializer.Serialize(file, Options);
    }

    /// <summary>
    /// <paramref name="projectFilePath"/> is where the project was opened from; a backing file's
    /// relative path is resolved against its folder first, then the absolute path is tried, then
    /// a file of the same name in that folder — which is how a moved project stays whole.
    /// </summary>
    public static Project Deserialize(string json, string? projectFilePath, Func<string, bool>? fileExists = null)
    {
        // Tests can pass their own existence check; otherwise the real file system decides which
        // candidate path wins.
        fileExists ??= File.Exists;
        var baseDir = projectFilePath is null ? null : Path.GetDirectoryName(Path.GetFullPath(projectFilePath));
        // A document whose root is the JSON literal null deserializes to null; it is rejected here
        // rather than yielding an empty project.
        var file = JsonSerializer.Deserialize<ProjectFile>(json, Options)
                   ?? throw new InvalidDataException("Arquivo de projeto inválido.");
        var project = new Project { FormatVersion = file.FormatVersion, Name = file.Name, Settings = file.Settings };
        foreach (var r in file.Items)
        {
            var path = r.Path;
            // Only file-backed kinds are resolved against disk; any other kind keeps its recorded
            // Path untouched.
            if (r.Kind is MediaKind.File or MediaKind.Image or MediaKind.Audio)
                path = ResolvePath(baseDir, r.Path, r.RelativePath, fileExists);
            project.Items.Add(new MediaItem
            {
                Id = r.Id == Guid.Empty ? Guid.NewGuid() : r.Id,
                Kind = r.Kind,
                Path = path,
                Name = string.IsNullOrWhiteSpace(r.Name) ? System.IO.Path.GetFileNameWithoutExtension(path) : r.Name,
                Duration = r.Duration,
                SizeBytes = r.SizeBytes,
                Width = r.Width,
                Height = r.Height,
                Fps = r.Fps,
                Codec = r.Codec,
                Loop = r.Loop,
                InPoint = r.InPoint,
                OutPoint = r.OutPoint,
                FadeInMs = r.FadeInMs,
                FadeOutMs = r.FadeOutMs,
                Collapsed = r.Collapsed,
                NextId = r.NextId,
                NextTransition = r.NextTransition,
                NextAfterSeconds = r.NextAfterSeconds,
                Layers = r.Layers?.Select(l => ResolveLayer(baseDir, l, fileExists)).ToList() ?? new(),
                Geometry = r.Geometry,
            });
        }
        return project;
    }

    public static void Save(Project project, string path)
    {
        var json = Serialize(project, path);
        // The folder is created first so saving into a new directory does not fail on write.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, json);
    }

    public static Project Load(string path)
        => Deserialize(File.ReadAllText(path), path);

    /// <summary>The path relative to the project folder if that file exists, else the recorded
    /// absolute path if it exists, else the file of that name in the folder the project sits in,
    /// else the recorded absolute one as before (a file still missing stays broken).</summary>
    internal static string ResolvePath(string? baseDir, string absolute, string? relative, Func<string, bool> fileExists)
    {
        // Relative first: the folder is where the project GOES, so a stale absolute path working
        // on the old drive-letter scheme must not win over the file that actually came along.
        if (baseDir is not null && !string.IsNullOrEmpty(relative))
        {
            // GetFullPath collapses ".." segments, so "..\media\a.mp4" from "D:\proj" checks
            // "D:\media\a.mp4".
            var candidate = Path.GetFullPath(Path.Combine(baseDir, relative));
            if (fileExists(candidate)) return candidate;
        }
        if (fileExists(absolute)) return absolute;
        if (baseDir is not null)
        {
            // The last resort looks for the bare file name directly in the project folder, e.g. a
            // clip copied alongside the project file.
            var sibling = Path.Combine(baseDir, Path.GetFileName(absolute));
            if (fileExists(sibling)) return sibling;
        }
        // Nothing found: the recorded absolute path is returned unchanged so the item keeps what
        // was saved.
        return absolute;
    }

    // ---------------------------------------------------------------------------------------
    // A composite's outlets keep paths into other backing files; a move would strand them even
    // though the project around them still loads. Same rule as the project's own sources: the
    // relative path rides along and the absolute one is the fallback.
    private static Func<CompositeLayer, CompositeLayer> RelativizeLayer(string? baseDir)
        => l =>
        {
            // The layer is cloned so the project in memory keeps its absolute sources; only the
            // written copy is changed.
            var copy = l.Clone();
            if (baseDir is not null && l.Kind is LayerSourceKind.File or LayerSourceKind.Image or LayerSourceKind.Audio)
            {
                var relative = MakeRelative(baseDir, l.Source);
                // One string: `relative|absolute`.
                if (relative is not null) copy.Source = relative + "|" + l.Source;
            }
            return copy;
        };

    /// <summary>The stored source is <c>relative|absolute</c> (or just a bare absolute path from
    /// an older save) — see <see cref="ProjectSerializer.RelativizeLayer"/>.</summary>
    private static CompositeLayer ResolveLayer(string? baseDir, CompositeLayer l, Func<string, bool> fileExists)
    {
        var copy = l.Clone();
        if (l.Kind is LayerSourceKind.File or LayerSourceKind.Image or LayerSourceKind.Audio)
        {
            // Split at most once, so only the first '|' separates the relative part from the
            // absolute one.
            var parts = l.Source.Split('|', 2);
            var relative = parts.Length == 2 ? parts[0] : null;
            // A source with no '|' is treated as a lone absolute path with no relative candidate.
            var absolute = parts.Length == 2 ? parts[1] : parts[0];
            copy.Source = ResolvePath(baseDir, absolute, relative, fileExists);
        }
        return copy;
    }

    /// <summary>Relative to the project folder, or null when there is none: off that
    /// root (another drive or volume) there is no relative path at all, and the stored one stays
    /// absolute.</summary>
    internal static string? MakeRelative(string baseDir, string path)
    {
        try
        {
            var full = Path.GetFullPath(path);
            var baseRoot = Path.GetPathRoot(baseDir);
            // Paths on different roots, such as C:\ and D:\, have no relative form, so null keeps
            // the stored path absolute.
            if (!string.Equals(baseRoot, Path.GetPathRoot(full), StringComparison.OrdinalIgnoreCase)) return null;
            return Path.GetRelativePath(baseDir, full);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
