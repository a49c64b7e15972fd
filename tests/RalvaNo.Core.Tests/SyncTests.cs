/*
 * Checks the sync layer from the wire up. FrameCodec and FrameDecoder cut a byte stream into
 * kinded frames, and SyncEnvelope wraps typed bodies in JSON. SyncDocumentBuilder, DocumentDiffer
 * and DocumentPatcher carry a master's project to a mirror as revision-numbered patches, and
 * SyncProjector turns a mirror into something playable here. RoleResolver decides which of two
 * nodes leads, and SyncStore keeps a node identity on disk. The last test links two full
 * SyncEngine instances over loopback through a Host that runs posted work inline and records what
 * reaches it.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using RalvaNo.Core.Models;
using RalvaNo.Core.Sync;

namespace RalvaNo.Core.Tests;

public class SyncTests
{
    [Fact]
    public void FramesSurviveArbitrarySplitsAndCarryFileData()
    {
        // Three frames back to back: a JSON frame, a data frame at offset -2 with three bytes, and
        // an empty JSON frame.
        var stream = FrameCodec.Encode(FrameCodec.KindJson, "{}"u8).Concat(FrameCodec.EncodeData(-2, [9, 8, 7]))
            .Concat(FrameCodec.Encode(FrameCodec.KindJson, [])).ToArray();
        var frames = new List<(byte Kind, byte[] Payload)>();
        var decoder = new FrameDecoder();
        // Feeding three bytes at a time cuts through headers and payloads, so the decoder must
        // keep partial frames between calls and report each one only once it is complete.
        for (int i = 0; i < stream.Length; i += 3)
            decoder.Feed(stream.AsSpan(i, Math.Min(3, stream.Length - i)), (k, p) => frames.Add((k, p.ToArray())));

        Assert.Equal([FrameCodec.KindJson, FrameCodec.KindData, FrameCodec.KindJson], frames.Select(f => f.Kind));
        Assert.Equal("{}"u8.ToArray(), frames[0].Payload);
        var (offset, bytes) = FrameCodec.ParseData(frames[1].Payload);
        Assert.Equal(-2, offset);
        Assert.Equal(new byte[] { 9, 8, 7 }, bytes.ToArray());
        Assert.Empty(frames[2].Payload);
        // A 7-byte data payload is refused.
        Assert.Throws<InvalidDataException>(() => FrameCodec.ParseData(new byte[7]));
    }

    /// <summary>
    /// A bare five-byte frame, a frame of unknown kind 3, and a 40-byte JSON frame against the
    /// MaxFrame of 32 set below; each makes Feed throw rather than skip.
    /// </summary>
    public static TheoryData<byte[]> BadFrames() => new()
    {
        new byte[] { 0, 0, 0, 0, 1 },
        FrameCodec.Encode(3, [1]),
        FrameCodec.Encode(FrameCodec.KindJson, new byte[40]),
    };

    [Theory]
    [MemberData(nameof(BadFrames))]
    public void BadFramesBreakTheStream(byte[] frame)
        => Assert.Throws<InvalidDataException>(() => new FrameDecoder { MaxFrame = 32 }.Feed(frame, (_, _) => { }));

    [Fact]
    public void EnvelopeRoundTripsItsBody()
    {
        var id = Guid.NewGuid();
        // Encode takes type, sequence, term, send time and body; the role enum is written as its
        // name, not as a number.
        var env = SyncEnvelope.Decode(SyncEnvelope.Encode("Hello", 3, 2, 1.5, new HelloBody { NodeId = id, Role = SyncRole.Master }));
        Assert.Equal(("Hello", 3L, 2L, 1.5), (env.Type, env.Seq, env.Term, env.SentAt));
        Assert.Equal(id, env.BodyAs<HelloBody>()!.NodeId);
        Assert.Contains("\"Master\"", env.Body.GetRawText());
        // An envelope without a body still decodes and BodyAs gives null, while the document
        // "null" is refused.
        Assert.Null(SyncEnvelope.Decode("{\"Type\":\"Bye\"}"u8).BodyAs<ByeBody>());
        Assert.Throws<InvalidDataException>(() => SyncEnvelope.Decode("null"u8));
    }

    /// <summary>
    /// Only paths ending in a.mp4 count as present here; everything else is missing.
    /// </summary>
    private static SyncFileRef? Here(string path) => path.EndsWith("a.mp4") ? new SyncFileRef { Size = 10, Key = "k" } : null;

    [Fact]
    public void DiffAndPatchCarryTheMasterDocumentToTheMirror()
    {
        var docId = Guid.NewGuid();
        var a = MediaItem.FromFile("/m/a.mp4");
        var b = MediaItem.FromNdi("CAM");
        var project = new Project { Name = "Show", Items = { a, b } };
        // Revision 4 holds one present file and the FromNdi item, which adds no file entry.
        var last = SyncDocumentBuilder.Build(project, docId, IdentityMap.Instance, Here);
        last.Rev = 4;
        Assert.False(Assert.Single(last.Files).Missing);

        // Between the two builds a is renamed, c is added ahead of it, b is dropped and the fade
        // time changes.
        a.Name = "Abertura";
        var c = MediaItem.FromFile("/m/c.mp4");
        project.Items = [c, a];
        project.Settings.Transition.FadeMs = 900;
        var next = SyncDocumentBuilder.Build(project, docId, IdentityMap.Instance, Here);

        // The patch moves from revision 4 to 5, upserts the new c and the renamed a, removes b,
        // names only the Transition settings section and lists c's file as missing.
        var patch = DocumentDiffer.Diff(last, next)!;
        Assert.Equal((4L, 5L), (patch.BaseRev, patch.Rev));
        Assert.Equal([c.Id, a.Id], patch.Upsert!.Select(i => i.Id).OrderBy(i => i == a.Id));
        Assert.Equal([b.Id], patch.Remove!);
        Assert.Equal(["Transition"], patch.SettingsSections!);
        Assert.True(Assert.Single(patch.Files!).Missing);

        // Applying the patch to a copy of the old document must reproduce the new one's items,
        // settings and file paths.
        var mirror = SyncJson.Clone(last);
        Assert.True(DocumentPatcher.Apply(mirror, patch));
        Assert.Equal(5, mirror.Rev);
        Assert.Equal(SyncJson.SerializeString(next.Items), SyncJson.SerializeString(mirror.Items));
        Assert.Equal(SyncJson.SerializeString(next.Settings), SyncJson.SerializeString(mirror.Settings));
        Assert.Equal(next.Files.Select(f => f.Path).Order(), mirror.Files.Select(f => f.Path).Order());
        // Two equal documents give no patch at all.
        Assert.Null(DocumentDiffer.Diff(next, next));
    }

    [Fact]
    public void PatchIsRefusedOnARevisionOrDocumentMismatch()
    {
        var mirror = new SyncDocument { DocId = Guid.NewGuid(), Rev = 3, Name = "A" };
        var before = SyncJson.SerializeString(mirror);
        // A base revision other than the mirror's current one, or another document id, is refused
        // and leaves the mirror untouched.
        Assert.False(DocumentPatcher.Apply(mirror, new DocPatchBody { DocId = mirror.DocId, BaseRev = 2, Rev = 3, Name = "B" }));
        Assert.False(DocumentPatcher.Apply(mirror, new DocPatchBody { DocId = Guid.NewGuid(), BaseRev = 3, Rev = 4, Name = "B" }));
        Assert.Equal(before, SyncJson.SerializeString(mirror));
    }

    [Fact]
    public void ProjectionBindsFilesAndDevicesOrHoldsSlates()
    {
        // Five items, one per outcome: a file present here, a file not yet copied, an unresolved
        // FromNdi-kind source, a capture device mapped to another one, and a composite whose layer
        // uses the missing file.
        var here = new SyncItem { Id = Guid.NewGuid(), Kind = MediaKind.File, Path = "media\\a.mp4" };
        var copying = new SyncItem { Id = Guid.NewGuid(), Kind = MediaKind.File, Path = "media/b.mp4" };
        var ndi = new SyncItem { Id = Guid.NewGuid(), Kind = MediaKind.Ndi, Path = "PC (CAM)" };
        var cam = new SyncItem { Id = Guid.NewGuid(), Kind = MediaKind.Capture, Path = "fmt://dshow?video=Cam" };
        var layer = new CompositeLayer { Kind = LayerSourceKind.File, Source = "media/b.mp4" };
        var comp = new SyncItem { Id = Guid.NewGuid(), Kind = MediaKind.Composite, Layers = [layer] };
        var mirror = new SyncDocument { Items = [here, copying, ndi, cam, comp] };
        mirror.Settings.Output.WaitScreenImagePath = "media/wait.png";
        var memory = new ProjectionMemory();

        // The first lambda finds only the backslash path locally; the second maps capture devices
        // and leaves every other resource unresolved.
        var r = SyncProjector.Project(mirror,
            f => f.Path == "media\\a.mp4" ? "/local/a.mp4" : null,
            rr => rr.Kind == ResourceKind.Capture
                ? new ResourceResolution { State = ResourceState.Mapped, Local = "fmt://dshow?video=Other" }
                : new ResourceResolution { State = ResourceState.Unresolved },
            memory);

        Assert.Equal("/local/a.mp4", r.Items[0].Path);
        // A file not present here plays a Copying slate and is marked as copying; the unresolved
        // Ndi item shows a no-input slate and raises one blocking conflict.
        Assert.Equal(SyncSlate.Copying(copying.Id, null), r.Items[1].Path);
        Assert.True(r.ItemStates[copying.Id].Copying);
        Assert.True(SyncSlate.IsNoInput(r.Items[2].Path));
        Assert.True(Assert.Single(r.Conflicts).Blocking);
        Assert.Equal("fmt://dshow?video=Other", r.ItemStates[cam.Id].MappedTo);
        Assert.Equal(SyncSlate.Copying(comp.Id, layer.Id), r.Items[4].Layers[0].Source);
        // b.mp4 is listed once although both the item and the layer need it, and the wait image is
        // pending too, so its path is cleared from the projected settings.
        Assert.Equal(["media/b.mp4", "media/wait.png"], r.PendingFiles.Select(f => f.Path));
        Assert.Equal("wait.png", r.PendingFiles[1].Name);
        Assert.Null(r.Settings.Output.WaitScreenImagePath);
        // Projection leaves the mirror's layer unchanged, and the memory keeps the mirror path
        // behind each local path.
        Assert.Equal("media/b.mp4", layer.Source);
        Assert.Equal("media\\a.mp4", memory.ItemValue(here.Id, null, "/local/a.mp4"));
    }

    /// <summary>
    /// Builds one side of a role comparison; by default the node has term 1, intends to rejoin, has
    /// no document and has something on air.
    /// </summary>
    private static RoleView View(SyncRole role, HelloIntent intent = HelloIntent.Rejoin, long term = 1,
        bool promoted = false, SyncRole last = SyncRole.Standalone, Guid? doc = null, string? onAir = "x",
        bool changed = false, string node = "00000000-0000-0000-0000-000000000001") => new()
    {
        NodeId = Guid.Parse(node), Role = role, Term = term, Promoted = promoted, LastRole = last,
        DocId = doc, OnAir = onAir, Changed = changed, Intent = intent,
    };

    private static readonly Guid Doc = Guid.NewGuid();
    private const string Higher = "00000000-0000-0000-0000-000000000002";

    /// <summary>
    /// With the same document the higher term wins, and on equal terms the lower node id wins. A
    /// promoted master yields even with term 9, different documents give two masters, and when both
    /// sides were last masters no one leads.
    /// </summary>
    public static TheoryData<string, RoleView, RoleView, RoleOutcome> Roles() => new()
    {
        { "remote yields", View(SyncRole.Slave, HelloIntent.LinkAsSlave), View(SyncRole.Slave, HelloIntent.LinkAsSlave), RoleOutcome.LocalMaster },
        { "local yields", View(SyncRole.Master, HelloIntent.LinkAsSlave), View(SyncRole.Standalone), RoleOutcome.RemoteMaster },
        { "one master", View(SyncRole.Standalone), View(SyncRole.Master), RoleOutcome.RemoteMaster },
        { "other docs", View(SyncRole.Master, doc: Doc), View(SyncRole.Master, doc: Guid.NewGuid()), RoleOutcome.DualMaster },
        { "promoted yields", View(SyncRole.Master, doc: Doc, promoted: true, term: 9), View(SyncRole.Master, doc: Doc, onAir: "X"), RoleOutcome.RemoteMaster },
        { "higher term", View(SyncRole.Master, doc: Doc, term: 5, node: Higher), View(SyncRole.Master, doc: Doc, term: 3), RoleOutcome.LocalMaster },
        { "same term lower id", View(SyncRole.Master, doc: Doc, node: Higher), View(SyncRole.Master, doc: Doc), RoleOutcome.RemoteMaster },
        { "last master", View(SyncRole.Standalone, last: SyncRole.Master), View(SyncRole.Standalone), RoleOutcome.LocalMaster },
        { "both last master", View(SyncRole.Standalone, last: SyncRole.Master), View(SyncRole.Slave, last: SyncRole.Master), RoleOutcome.NoMaster },
    };

    [Theory]
    [MemberData(nameof(Roles))]
    public void RoleResolution(string _, RoleView local, RoleView remote, RoleOutcome expected)
        => Assert.Equal(expected, RoleResolver.Resolve(local, remote));

    [Fact]
    public void AStoreFileLockedAtStartIsNotOverwritten()
    {
        // the empty file does not parse, so the first store replaces it
        var path = Path.GetTempFileName();
        // The first store saves; a second one opened while the file is held with no sharing must
        // not overwrite it, so a third store reads back the first node id.
        var first = new SyncStore(path);
        first.Save();
        using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            new SyncStore(path).Save();
        Assert.Equal(first.NodeId, new SyncStore(path).NodeId);
        File.Delete(path);
    }

    /// <summary>Runs what the engine posts right away and records what reaches the screen.</summary>
    private sealed class Host : ISyncHost
    {
        public SyncEngine? Engine;
        public SyncDocument? Publish;
        /// <summary>
        /// The engines fill these queues while the test thread polls them, hence concurrent
        /// collections.
        /// </summary>
        public readonly ConcurrentQueue<(SyncRole, RoleChangeReason)> Roles = new();
        public readonly ConcurrentQueue<ProjectionUpdate> Projections = new();
        /// <summary>
        /// Runs posted work at once on the calling thread.
        /// </summary>
        public void Post(Action action) => action();
        /// <summary>
        /// Hands the engine a fresh clone of the document on each call.
        /// </summary>
        public void PublishNow() { if (Publish is { } d) Engine!.PublishDocument(SyncJson.Clone(d)); }
        public void OnStatusChanged() { }
        public void OnRoleChanged(SyncRole role, RoleChangeReason reason) => Roles.Enqueue((role, reason));
        public void ApplyProjection(ProjectionUpdate update) => Projections.Enqueue(update);
        public void ApplyLive(LiveState live) { }
        public void ApplyEvent(SyncEvent ev, double lateMs) { }
        public void ApplyCompositionEvent(CompositionEventBody ev, double lateMs) { }
        public void ApplyOperatorPrefs(OperatorPrefsBody prefs) { }
        public void OnSwapRequested(Guid requestId) { }
        public void OnStreamStopRequested(Guid requestId) { }
        public void OnStreamHandoverReady(List<int> slots) { }
        public void OnStreamHandoverFailed(string message) { }
        public void OnConsentRequested(string peer, string address) { }
    }

    private sealed class TestClock : IMonotonicClock
    {
        private readonly Stopwatch _watch = Stopwatch.StartNew();
        /// <summary>
        /// Starts at 1000 ms and follows real elapsed time.
        /// </summary>
        public double NowMs => 1000 + _watch.Elapsed.TotalMilliseconds;
    }

    /// <summary>
    /// Polls every 20 ms and fails after 5 s.
    /// </summary>
    private static void Until(Func<bool> condition)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.ElapsedMilliseconds < 5000, "tempo esgotado");
            Thread.Sleep(20);
        }
    }

    [Fact]
    public void TwoEnginesLinkOverLoopbackAndTheSlaveGetsTheProject()
    {
        var media = Directory.CreateTempSubdirectory("ralvano-sync-");
        // Port 0 everywhere, no beacon ever sent (its interval never elapses), no automatic redial.
        var timings = new SyncTimings { BeaconIntervalMs = int.MaxValue };
        // Creates an engine for a host and stores it in host.Engine so PublishNow can reach it;
        // both engines share the media folder, the PIN and the timings.
        SyncEngine Make(Host host, string name) => host.Engine = new SyncEngine(host,
            new SyncSettings { Port = 0, DiscoveryPort = 0, Pin = "4321", AutoRejoin = false, MediaFolder = media.FullName, MachineName = name },
            new SyncStore(null), new SyncIdentity { App = "1.0" }, clock: new TestClock(), timings: timings);

        var doc = new SyncDocument { DocId = Guid.NewGuid(), Name = "Show", Items = [SyncItem.From(MediaItem.FromComposite("Abertura"))] };
        // Only the master host has a document to publish.
        var masterHost = new Host { Publish = doc };
        var slaveHost = new Host();
        var master = Make(masterHost, "A");
        var slave = Make(slaveHost, "B");
        try
        {
            master.Start();
            slave.Start();
            // Port 0 lets the system pick one, so the slave can dial only after the master reports
            // it.
            Until(() => master.ListeningPort > 0);

            slave.ConnectAsSlave($"127.0.0.1:{master.ListeningPort}");

            Until(() => slaveHost.Projections.Count > 0);
            Assert.Equal([(SyncRole.Master, RoleChangeReason.Linked)], masterHost.Roles);
            Assert.Equal([(SyncRole.Slave, RoleChangeReason.Linked)], slaveHost.Roles);
            var update = Assert.Single(slaveHost.Projections);
            // The first projection replaces everything and carries the master's document id, name
            // and single item.
            Assert.True(update.ReplaceAll);
            Assert.Equal((doc.DocId, "Show"), (update.DocId, update.Name));
            Assert.Equal("Abertura", Assert.Single(update.Projection.Items).Name);
            // Status flags can lag behind the projection, so they are polled rather than checked
            // once.
            Until(() => slave.Status.Role == SyncRole.Slave && slave.Status.Connected && master.Status.Connected);
        }
        finally
        {
            // The slave is disposed before the master, and the temp media folder is removed last.
            slave.Dispose();
            master.Dispose();
            media.Delete(true);
        }
    }
}
