/*
 * Checks project persistence and undo history. ProjectSerializer saves a project so it can be
 * loaded after its folder moves, picking each path through ResolvePath with an existence check
 * passed in. Deserialize takes that check directly, so it runs without real files. ProjectHistory
 * records ProjectState snapshots captured from items and settings, decides whether a new snapshot
 * is an undoable step, and walks back and forth with labels.
 */
using RalvaNo.Core.Models;
using RalvaNo.Core.Projects;

namespace RalvaNo.Core.Tests;

public class ProjectTests
{
    [Fact]
    public void SaveThenLoadAfterMovingTheFolderRelinksItemsAndLayers()
    {
        // Works in a throwaway temp folder that the finally block deletes even when an assertion
        // fails.
        var root = Directory.CreateTempSubdirectory("ralvano-proj-");
        try
        {
            var show = Path.Combine(root.FullName, "show");
            Directory.CreateDirectory(Path.Combine(show, "media"));
            var clip = Path.Combine(show, "media", "a.mp4");
            var logo = Path.Combine(show, "media", "logo.png");
            File.WriteAllText(clip, "x");
            File.WriteAllText(logo, "x");
            var project = new Project { Name = "Show" };
            project.Items.Add(MediaItem.FromFile(clip));
            var comp = MediaItem.FromComposite("Comp");
            comp.Layers.Add(new CompositeLayer { Kind = LayerSourceKind.Image, Source = logo });
            project.Items.Add(comp);
            ProjectSerializer.Save(project, Path.Combine(show, "p" + Project.FileExtension));

            var moved = Path.Combine(root.FullName, "moved");
            // After the move, the saved files can be found only relative to the new location of
            // the project file.
            Directory.Move(show, moved);
            var loaded = ProjectSerializer.Load(Path.Combine(moved, "p" + Project.FileExtension));

            Assert.Equal(Path.Combine(moved, "media", "a.mp4"), loaded.Items[0].Path);
            // The item name comes from the file name without its extension.
            Assert.Equal("a", loaded.Items[0].Name);
            Assert.Equal(Path.Combine(moved, "media", "logo.png"), loaded.Items[1].Layers[0].Source);
            // the project in memory kept its absolute layer source
            Assert.Equal(logo, comp.Layers[0].Source);
        }
        finally { root.Delete(true); }
    }

    /// <summary>
    /// The relative path under the new base wins, then the stored absolute path, then a file of the
    /// same name next to the project. When none exists, the absolute path is returned unchanged.
    /// </summary>
    [Theory]
    [InlineData("rel,abs,sib", "/new/media/a.mp4")]
    [InlineData("abs,sib", "/old/media/a.mp4")]
    [InlineData("sib", "/new/a.mp4")]
    [InlineData("", "/old/media/a.mp4")]
    public void ResolvePathPrefersRelativeThenAbsoluteThenSibling(string present, string expected)
    {
        var exists = new HashSet<string>();
        if (present.Contains("rel")) exists.Add("/new/media/a.mp4");
        if (present.Contains("abs")) exists.Add("/old/media/a.mp4");
        if (present.Contains("sib")) exists.Add("/new/a.mp4");
        Assert.Equal(expected, ProjectSerializer.ResolvePath("/new", "/old/media/a.mp4", "media/a.mp4", exists.Contains));
    }

    [Fact]
    public void LiveSourcesKeepTheirPathAndANullDocumentIsRefused()
    {
        // The FromNdi item keeps its Path "a.mp4" as given, even with an existence check that
        // accepts everything.
        var json = ProjectSerializer.Serialize(new Project { Items = { MediaItem.FromNdi("a.mp4") } }, "/p/x.ralvano");
        var loaded = ProjectSerializer.Deserialize(json, "/q/x.ralvano", _ => true);
        Assert.Equal("a.mp4", loaded.Items[0].Path);
        Assert.Throws<InvalidDataException>(() => ProjectSerializer.Deserialize("null", null));
    }

    /// <summary>
    /// A shared settings object for captures where settings don't matter.
    /// </summary>
    private static readonly ProjectSettings Settings = new();
    private static ProjectState State(params MediaItem[] items) => State(Settings, items);
    private static ProjectState State(ProjectSettings s, params MediaItem[] items) => ProjectState.Capture(items, s);

    [Fact]
    public void UndoAndRedoWalkTheHistoryWithLabels()
    {
        var a = new MediaItem { Name = "A" };
        var b = new MediaItem { Name = "B" };
        var h = new ProjectHistory();
        var s0 = State(a);
        var s1 = State(a, b);
        // The first record is only the baseline and makes no step.
        Assert.False(h.Record(s0));
        Assert.True(h.Record(s1));
        Assert.Equal("inclusão de “B”", h.UndoLabel);

        // Undo is handed the current state and returns the earlier snapshot instance itself.
        var undo = h.Undo(s1)!.Value;
        Assert.Same(s0, undo.State);
        Assert.True(h.CanRedo);
        Assert.Same(s1, h.Redo(s0)!.Value.State);

        h.Undo(s1);
        var renamed = new MediaItem { Id = a.Id, Name = "Z" };
        // A new change after an undo drops the redo branch; the label names the item by its old
        // name.
        Assert.True(h.Record(State(renamed)));
        Assert.False(h.CanRedo);
        Assert.Equal("renomeação de “A”", h.UndoLabel);
    }

    [Fact]
    public void SessionLevelsAndProbeDataAreNotHistorySteps()
    {
        var a = new MediaItem { Name = "A", Path = "/a.mp4" };
        var h = new ProjectHistory();
        var s = new ProjectSettings();
        h.Record(State(s, a));
        // Volume, mute and probed facts such as duration and width change between the two
        // captures, yet no step is made.
        s.Audio.Volume = 10;
        s.Audio.Mute = true;
        var probed = new MediaItem { Id = a.Id, Name = "A", Path = "/a.mp4", Duration = TimeSpan.FromSeconds(9), Width = 1920 };
        Assert.False(h.Record(State(s, probed)));
        Assert.False(h.CanUndo);
    }

    [Fact]
    public void HistoryKeepsAtMostMaxSteps()
    {
        var h = new ProjectHistory();
        var items = new List<MediaItem>();
        // One baseline plus MaxSteps + 5 changes; undoing until nothing is left counts exactly
        // MaxSteps steps, so the oldest ones were dropped.
        h.Record(State(items.ToArray()));
        for (int i = 0; i < ProjectHistory.MaxSteps + 5; i++)
        {
            items.Add(new MediaItem { Name = "i" + i });
            h.Record(State(items.ToArray()));
        }
        int n = 0;
        var now = State(items.ToArray());
        while (h.Undo(now) is { } step) { now = step.State; n++; }
        Assert.Equal(ProjectHistory.MaxSteps, n);
    }
}
