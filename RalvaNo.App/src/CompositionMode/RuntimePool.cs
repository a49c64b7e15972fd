using System.Collections.Concurrent;
using System.Threading;
using RalvaNo.App.Composite;
using RalvaNo.App.ViewModels;
using RalvaNo.Core.Models;
using RalvaNo.Core.Playback;
using RalvaNo.Core.Sync;
using RalvaNo.Media.Video;

namespace RalvaNo.App.CompositionMode;

/// <summary>
/// One thread that tears down retired runtimes.
/// </summary>
/// <remarks>
/// A runtime's dispose work must not run on the thread whose pacing depends on the decode slots the
/// runtime still holds. The reaper owns all of it, and never touches shared state: a runtime is
/// removed from the pool before it is handed here.
/// </remarks>
public sealed class RuntimeReaper : IDisposable
{
    /// <summary>
    /// Each entry pairs teardown work with the stopwatch time in ms before which it must not run. A
    /// due time of 0 runs on the next pass.
    /// </summary>
    private readonly BlockingCollection<(Action Work, double DueMs)> _queue = new();
    private readonly Thread                                          _thread;
    private int                                                      _pending;

    public RuntimeReaper()
    {
        _thread = new Thread(Run)
        {
            IsBackground = true,
            Name         = "RalvaNo runtime reaper",
            Priority     = ThreadPriority.BelowNormal
        };
        _thread.Start();
    }

    public int Pending => Volatile.Read(ref _pending);

    public void Enqueue(Action work, double dueMs = 0)
    {
        // The count rises before the add so Pending never reads lower than the queued work, even
        // while the worker is already draining it.
        Interlocked.Increment(ref _pending);
        try
        {
            _queue.Add((work, dueMs));
        }
        catch (InvalidOperationException)
        {
            Interlocked.Decrement(ref _pending);
            RunSafely(work);
        }
    }

    private void Run()
    {
        // Items taken from the queue but not yet due. They stay on this thread only, so the list
        // needs no lock.
        var waiting = new List<(Action Work, double DueMs)>();
        var due     = new List<Action>();

        while (true)
        {
            // With nothing waiting, -1 blocks until new work arrives or the queue completes.
            var timeout = -1;
            if (waiting.Count > 0)
            {
                var earliest = double.PositiveInfinity;
                foreach (var d in waiting) earliest = Math.Min(earliest, d.DueMs);
                // The wait ends at the earliest due time, rounded up so nothing wakes just short
                // of due, and capped at one second. Example: earliest due 40.3 ms away gives a 41
                // ms wait, and one already overdue gives 0.
                timeout = (int)Math.Clamp(Math.Ceiling(earliest - Now), 0, 1000);
            }

            var got = false;
            try
            {
                if (_queue.TryTake(out var item, timeout)) { waiting.Add(item); got = true; }
            }
            catch (ObjectDisposedException) { return; }

            // After CompleteAdding, every waiting item runs at once regardless of its due time, so
            // shutdown is not held back by grace delays.
            var finished = _queue.IsAddingCompleted;
            var now      = Now;
            for (var i = 0; i < waiting.Count;)
            {
                // The index only advances when nothing is removed, because RemoveAt shifts the
                // next item into slot i.
                if (finished || waiting[i].DueMs <= now)
                {
                    due.Add(waiting[i].Work);
                    waiting.RemoveAt(i);
                }
                else i++;
            }

            foreach (var work in due)
            {
                RunSafely(work);
                // The count drops only after the work has run, so Pending > 0 also covers teardown
                // in progress.
                Interlocked.Decrement(ref _pending);
            }
            due.Clear();

            // The thread exits only when the queue is completed and fully drained, and this pass
            // took nothing. Otherwise one more pass runs to flush what was just taken.
            if (!got && finished && waiting.Count == 0 && _queue.Count == 0) return;
        }
    }

    private static double Now => StopwatchClock.Instance.NowMs;

    private static void RunSafely(Action work)
    {
        try { work(); }
        // Nobody owns a dispose failure: logging it would need a layer we do not have, and dying for it
        // would take the process down over source cleanup.
        catch { }
    }

    public void Shutdown(int timeoutMs)
    {
        // Completing the queue wakes a blocked TryTake so the worker can flush and exit. Join
        // waits at most timeoutMs, and the background flag keeps a stuck teardown from holding the
        // process open.
        try { _queue.CompleteAdding(); }
        catch (ObjectDisposedException) { return; }
        _thread.Join(timeoutMs);
    }

    public void Dispose() => Shutdown(3000);
}

/// <summary>
/// One composition member and its runtime, assigned per item by the pool.
/// </summary>
/// <remarks>
/// Single-layer members of the music deck run on the deck's shared runtime (the pool owns its per-column
/// fade gain); every other medium leases its own from the pool. The source keeps one meaning – what still
/// counts as a layer of the composition – but the runtime is no longer 1:1.
/// </remarks>
public sealed class Clip
{
    internal Clip(MediaItemViewModel item, CompositeRenderer runtime, bool shared, int generation)
    {
        Item       = item;
        Runtime    = runtime;
        Shared     = shared;
        Generation = generation;
    }

    /// <summary>The pool generation the clip was leased for. A mid-render invalidation supersedes it.</summary>
    internal int Generation { get; }

    /// <summary>The music deck column the clip lives on; <c>null</c> for leased clips.</summary>
    public Guid? ColumnId { get; internal set; }

    public MediaItemViewModel          Item    { get; }
    public CompositeRenderer           Runtime { get; }

    /// <summary>True if the runtime is the deck's own shared player, leased rather than owned.</summary>
    public bool Shared { get; }

    /// <summary>True if the runtime already sits prepared at the clip's start: skip the co-start seek.</summary>
    public bool Warm { get; internal set; }

    /// <summary>The layer frame versions at assignment; readiness is a version advance, never a retained frame.</summary>
    internal long[] ReadyVersions { get; set; } = [];

    internal bool IsReady => RuntimePool.HasPicture(Runtime, ReadyVersions);

    /// <summary>The column gain this tick commanded; the pool's apply pass sends it off the graph lock.</summary>
    internal float Gain { get; set; } = -1f;

    /// <summary>The committed cut's moment when the runtime was prepared: the Fast Path's in-memory trim.</summary>
    internal double ParkedAtMs { get; set; }

}

/// <summary>
/// Bounded media runtime pool: runtimes are leased by committed tracks or a management preview.
/// </summary>
/// <remarks>
/// Leasing is one decision shared by both decks: a single-layer item on the music deck runs on the deck's
/// prepared runtime, every other medium leases from this pool. The deck supplies all the rest – input and
/// snapshot, timing, fade-out and track apply – off this same thread an instant earlier, so the live output
/// keeps playing through both swaps.
/// </remarks>
public sealed class RuntimePool : IDisposable
{
    /// <summary>
    /// Caps Create calls across Take and Tick combined. Creations made by Take since the last Tick
    /// are subtracted from the next Tick's budget.
    /// </summary>
    public const  int    MaxCreationsPerTick = 2;
    public const  double UnwantedGraceMs     = 2000;
    public const  double MinRetireDelayMs    = 150;
    public const  double PreviewDelayMs      = 150;
    private readonly  System.Windows.Threading.Dispatcher    _dispatcher;
    private readonly  Func<double>                           _frameMs;
    private readonly  Func<int>                              _capacity;
    private readonly  Dictionary<Guid, Warm>                 _warm = new();
    private readonly List<(CompositeRenderer Runtime, double DueMs)> _retiring = [];
    private readonly Dictionary<CompositeRenderer, (int Users, float Gain)> _shared = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<Guid, int> _generations = new();
    private readonly List<MediaItemViewModel> _wanted = [];
    private readonly HashSet<Guid>           _wantedIds = [];
    private int                              _createdSinceTick;
    private Preview?                         _preview;
    private MediaItemViewModel?              _previewWanted;
    private double                           _previewWantedSinceMs;
    public  RuntimePool(System.Windows.Threading.Dispatcher dispatcher, Func<double> frameMs, Func<int> capacity)
    {
        _dispatcher = dispatcher;
        _frameMs    = frameMs;
        _capacity   = capacity;
    }

    /// <summary>The reaper every pool's runtimes retire on.</summary>
    public RuntimeReaper Reaper { get; } = new();

    /// <summary>Retirement's grace: at least three frames, never below the minimum delay.</summary>
    public double RetireDelayMs => Math.Max(MinRetireDelayMs, 3 * Math.Max(1, _frameMs()));

    public int  WarmCount => _warm.Count;
    public bool HasWork => _retiring.Count > 0 || _warm.Count > 0 || _wanted.Count > 0
                                              || _preview != null || _previewWanted != null;

    /// <summary>
    /// Leases one timeline-media runtime, prepared at the committed in-point, fade 0.
    /// </summary>
    /// <remarks>
    /// Warm-ring hits spend nothing on the cap; a miss that succeeds spends one of
    /// <see cref="MaxCreationsPerTick"/> creations, and a miss that fails spends nothing.
    /// </remarks>
    public Clip? Take(MediaItemViewModel item)
    {
        // Anything that is not timeline media runs on the deck's shared runtime instead of a
        // leased one.
        if (!CompositionRules.IsTimelineMedia(item.Model)) return Share(item);
        var id  = item.Model.Id;
        var gen = GenerationOf(id);

        // A ring entry is consumed either way. A stale generation means the item was invalidated
        // after warming, so its runtime is retired and a fresh one is created.
        if (_warm.Remove(id, out var warm))
        {
            if (warm.Generation == gen)
            {
                // The entry may still be inside its park grace after a Release. Parking now makes
                // sure the lease starts paused, silent and at the current in-point.
                if (!warm.Parked) Park(warm);
                return new Clip(item, warm.Runtime, false, gen)
                {
                    Warm          = true,
                    ReadyVersions = warm.ReadyVersions,
                    ParkedAtMs    = warm.ParkedAtMs
                };
            }
            Defer(warm.Runtime, StopwatchClock.Instance.NowMs);
        }

        var runtime = Create(item);
        // A failed create returns null and does not spend from the per-tick cap.
        if (runtime is null) return null;
        _createdSinceTick++;
        return new Clip(item, runtime, false, gen) { ReadyVersions = Versions(runtime), ParkedAtMs = InOf(item.Model) };
    }

    /// <summary>Single-layer music members share the music deck's prepared runtime and retain it for preview reuse.</summary>
    private Clip Share(MediaItemViewModel item)
    {
        item.EnsureRuntime(_dispatcher, force: true);
        var runtime = item.Runtime;
        // Callers receive null here despite the non-null return type.
        if (runtime is null) return null!;
        // The first user records the runtime's current fade gain, so the last release can restore
        // it. Later users only raise the count.
        _shared[runtime] = _shared.TryGetValue(runtime, out var ownership)
                               ? (ownership.Users + 1, ownership.Gain)
                               : (1, runtime.FadeGain);
        item.DeckUsers++;
        runtime.Resume();
        return new Clip(item, runtime, true, GenerationOf(item.Model.Id)) { Warm = true };
    }

    public void SetSharedGain(CompositeRenderer runtime, float gain)
    {
        if (_shared.TryGetValue(runtime, out var ownership)) _shared[runtime] = (ownership.Users, gain);
    }

    /// <summary>
    /// Releases a lease at a deck's render-time swap: a wanted lease keeps the ring's paused, silent, parked shape.
    /// </summary>
    public void Release(Clip clip, double now)
    {
        if (clip.Shared) { ReleaseShared(clip, now); return; }

        var runtime = clip.Runtime;
        clip.Gain   = 0;
        var id      = clip.Item.Model.Id;

        // The runtime goes back to the ring only if the item is still wanted, has no ring entry
        // already, and was leased under the current generation. In every other case it is retired.
        if (_wantedIds.Contains(id) && !_warm.ContainsKey(id) && clip.Generation == GenerationOf(id))
        {
            runtime.Pause();
            runtime.SetFadeGain(0);
            _warm[id] = new Warm
            {
                Item        = clip.Item,
                Runtime     = runtime,
                Generation  = clip.Generation,
                ParkDueMs   = now + RetireDelayMs,
                ParkedAtMs  = clip.ParkedAtMs
            };
            return;
        }
        Defer(runtime, now);
    }

    /// <summary>The owned prepared runtime leaves via its holder, but the source stops only when its last live deck member is gone.</summary>
    private void ReleaseShared(Clip clip, double now)
    {
        var runtime = clip.Runtime;
        var item    = clip.Item;
        // Clamped at zero so an extra release cannot drive the count negative.
        item.DeckUsers = Math.Max(0, item.DeckUsers - 1);

        // The last shared user restores the gain recorded for the runtime.
        if (_shared.TryGetValue(runtime, out var ownership))
        {
            // Earlier users keep the runtime. Only the last user removes the entry and restores
            // the gain recorded at first share.
            if (ownership.Users > 1) { _shared[runtime] = (ownership.Users - 1, ownership.Gain); return; }
            _shared.Remove(runtime);
            runtime.SetFadeGain(ownership.Gain);
        }

        // A Fast Path handoff may have elected a distinct current runtime before a suspended render-time
        // release reaches here; this release's users must then leave through the ordinary retirement path.
        if (!ReferenceEquals(item.Runtime, runtime)) { Defer(runtime, now); return; }
        // The runtime is paused only when no deck member uses it and it is neither playing input
        // nor an overlay.
        if (item.DeckUsers > 0) return;
        if (!item.IsInputPlaying && !item.IsOverlay) runtime.Pause();
    }

    /// <summary>
    /// Ranks this tick's wanted media runtimes: <paramref name="keep"/>-protected items always, then the
    /// other wanted items up to capacity.
    /// </summary>
    public void SetWanted(IReadOnlyList<MediaItemViewModel> ordered, IReadOnlySet<Guid>? keep = null)
    {
        _wanted.Clear();
        _wantedIds.Clear();
        // Protected items never count against capacity. Example: with capacity 2 and one kept item
        // anywhere in the order, the kept item plus up to two others are wanted.
        var capacity  = Math.Max(0, _capacity());
        var protectedCount = 0;
        foreach (var item in ordered)
        {
            var protect = keep?.Contains(item.Model.Id) ?? false;
            if (protect || _wanted.Count - protectedCount < capacity)
                if (CompositionRules.IsTimelineMedia(item.Model) && !item.IsMissing && _wantedIds.Add(item.Model.Id))
                {
                    _wanted.Add(item);
                    if (protect) protectedCount++;
                }
        }
        // Wanted pre-clears a retirement or an owed drop but starts no timer: the age belongs to the next
        // tick, which runs while the work is still wanted.
        foreach (var (id, warm) in _warm)
            if (_wantedIds.Contains(id)) warm.UnwantedSinceMs = double.NaN;
    }

    /// <summary>
    /// One capped, timer-driven pool step: commit preview readiness, prepare warm runtimes, retire due ones.
    /// </summary>
    public void Tick(double now)
    {
        // The budget left after Take's creations since the last tick, then reset for the next
        // interval. Example: two creations by Take leave 0 here.
        var creations = Math.Max(0, MaxCreationsPerTick - _createdSinceTick);
        _createdSinceTick = 0;

        if (_preview is null)
        {
            var wanted = _previewWanted;
            // A preview is created only after its selection has held for PreviewDelayMs, so
            // scrolling through items does not open each file. It spends one creation even if
            // Create fails.
            if (wanted is not null && !wanted.IsMissing && creations > 0
                && now - _previewWantedSinceMs >= PreviewDelayMs)
            {
                creations--;
                var runtime = Create(wanted);
                if (runtime is not null)
                {
                    var versions = Versions(runtime);
                    runtime.SetTrim((long)InOf(wanted.Model), OutOf(wanted.Model));
                    runtime.SetLoop(true);
                    runtime.Resume();
                    _preview = new Preview
                    {
                        Item          = wanted,
                        Runtime       = runtime,
                        Generation    = GenerationOf(wanted.Model.Id),
                        ReadyVersions = versions
                    };
                }
            }
        }

        // Parking runs before the drop pass, so an entry dropped in this tick is still left paused
        // and silent first.
        foreach (var warm in _warm.Values)
            if (!warm.Parked && now >= warm.ParkDueMs) Park(warm);

        List<Guid>? drop = null;
        foreach (var (id, warm) in _warm)
            if (!_wantedIds.Contains(id) || warm.Generation != GenerationOf(id))
            {
                // First observation of an unwanted ring entry's age, or his age alone runs on here – but an
                // invalidated identity is not worth 2000 ms of parked VRAM.
                if (double.IsNaN(warm.UnwantedSinceMs)) warm.UnwantedSinceMs = now;
                // A stale generation drops at once. An entry that is merely unwanted waits
                // UnwantedGraceMs from when it was first seen unwanted.
                if (now - warm.UnwantedSinceMs >= UnwantedGraceMs || warm.Generation != GenerationOf(id))
                    (drop ??= []).Add(id);
            }
        // Removal is collected first and applied afterwards, because removing from a dictionary
        // during foreach would throw.
        if (drop is not null)
            foreach (var id in drop)
                if (_warm.Remove(id, out var d)) Defer(d.Runtime, now);

        foreach (var item in _wanted)
        {
            if (creations <= 0) break;
            var id = item.Model.Id;
            // Items already in the ring or missing are skipped without spending from the budget. A
            // failed create does spend from it.
            if (_warm.ContainsKey(id) || item.IsMissing) continue;
            var runtime = Create(item);
            creations--;
            if (runtime is not null)
                _warm[id] = new Warm
                {
                    Item          = item,
                    Runtime       = runtime,
                    Generation    = GenerationOf(id),
                    ReadyVersions = Versions(runtime),
                    ParkedAtMs    = InOf(item.Model)
                };
        }

        for (var i = 0; i < _retiring.Count;)
        {
            // The index advances only when nothing is removed, because RemoveAt shifts the next
            // entry into slot i.
            if (_retiring[i].DueMs > now) { i++; continue; }
            var runtime = _retiring[i].Runtime;
            _retiring.RemoveAt(i);
            RetireNow(runtime);
        }
    }

    public CompositeRenderer? WarmOf(Guid itemId) =>
        _warm.TryGetValue(itemId, out var w) ? w.Runtime : null;

    public void SetPreview(MediaItemViewModel? item, double now)
    {
        if (item is not null && !item.IsMissing && CompositionRules.IsTimelineMedia(item.Model))
        {
            // Reselecting the same item keeps its original start time, so the preview delay is not
            // restarted.
            if (!ReferenceEquals(_previewWanted, item))
            {
                _previewWanted        = item;
                _previewWantedSinceMs = now;
            }
        }
        else _previewWanted = null;

        var p = _preview;
        // A preview is retired when the selection changes or its item's generation has moved on.
        // The next Tick then builds a new one.
        if (p is not null && (!ReferenceEquals(p.Item, _previewWanted) || p.Generation != GenerationOf(p.Item.Model.Id)))
        {
            _preview = null;
            Defer(p.Runtime, now);
        }
    }

    public CompositeRenderer? PreviewOf(Guid itemId) =>
        _preview is { } p && p.Item.Model.Id == itemId && HasPicture(p.Runtime, p.ReadyVersions) ? p.Runtime : null;

    /// <summary>A readiness-confirmed lease is still a membership lease: management must not decode its file meanwhile.</summary>
    public bool HoldsPreview(Guid itemId) => _preview is { } p && p.Item.Model.Id == itemId;

    /// <summary>The warm and preview runtimes the pool currently holds for an item.</summary>
    public IEnumerable<CompositeRenderer> RuntimesOf(Guid itemId)
    {
        if (_warm.TryGetValue(itemId, out var w)) yield return w.Runtime;
        if (_preview is { } p && p.Item.Model.Id == itemId) yield return p.Runtime;
    }

    /// <summary>Re-seeks a parked ring runtime to its item's current in-point after the cut edits.</summary>
    public void Repark(Guid itemId)
    {
        if (_warm.TryGetValue(itemId, out var w) && w.Parked) Park(w);
        if (_preview is { } p && p.Item.Model.Id == itemId)
        {
            p.Runtime.SetTrim((long)InOf(p.Item.Model), OutOf(p.Item.Model));
            p.Runtime.Seek((long)InOf(p.Item.Model));
        }
    }

    public void Drop(Guid itemId, double now)
    {
        // Raising the generation makes every outstanding clip, warm entry and preview of this item
        // stale. Later Release, Take and Tick calls then retire those runtimes instead of reusing
        // them.
        _generations[itemId] = GenerationOf(itemId) + 1;
        if (_warm.Remove(itemId, out var w)) Defer(w.Runtime, now);
        if (_preview is { } p && p.Item.Model.Id == itemId)
        {
            _preview = null;
            Defer(p.Runtime, now);
        }
        // A still-selected preview restarts its delay, so the item is not reopened right after the
        // drop.
        if (_previewWanted?.Model.Id == itemId) _previewWantedSinceMs = now;
    }

    public void Clear(double now)
    {
        foreach (var w in _warm.Values) Defer(w.Runtime, now);
        _warm.Clear();
        _wanted.Clear();
        _wantedIds.Clear();
        if (_preview is { } p) Defer(p.Runtime, now);
        _preview = null;
        _previewWanted = null;
    }

    /// <summary>The item's current pool generation – the identity edit latches pin and render commits check.</summary>
    public int GenerationOf(Guid itemId) => _generations.GetValueOrDefault(itemId);

    private CompositeRenderer? Create(MediaItemViewModel item)
    {
        try
        {
            var runtime = InputRuntimes.Create(item.Model, _dispatcher);
            // No deck player watches a leased runtime: it keeps the item's IN/OUT itself.
            runtime.HoldsTrim = true;
            runtime.SetInputGain((float)item.Volume, item.Muted);
            // Runtimes start at fade 0 so nothing is heard until a deck raises the gain.
            runtime.SetFadeGain(0);
            return runtime;
        }
        catch
        {
            // Spent by the caller, retried only when materially invalidated – a persistent failure (a
            // corrupt file) must not re-open at capped tick rate.
            return null;
        }
    }

    private void Park(Warm w)
    {
        var runtime = w.Runtime;
        runtime.Pause();
        runtime.SetFadeGain(0);
        var inTicks = InOf(w.Item.Model);
        runtime.SetTrim((long)inTicks, OutOf(w.Item.Model));
        runtime.Seek((long)inTicks);
        w.ParkedAtMs    = inTicks;
        w.ReadyVersions = Versions(runtime);
        w.ParkDueMs     = double.NaN;
    }

    private void Defer(CompositeRenderer runtime, double now)
    {
        runtime.Pause();
        runtime.SetFadeGain(0);
        _retiring.Add((runtime, now + RetireDelayMs));
    }

    private void RetireNow(CompositeRenderer runtime)
    {
        Action teardown;
        // A runtime whose Retire throws is abandoned, and no teardown is queued for it.
        try { teardown = runtime.Retire(); }
        catch { return; }
        Reaper.Enqueue(teardown);
    }

    // ── Static glue reused by the decks ───────────────────────────────────

    public static double InOf(MediaItem m) => m.Kind is MediaKind.Image ? 0d : Math.Max(0d, m.InPoint.TotalMilliseconds);
    /// <summary>
    /// A result of 0 means no out-point: an image, or an item without one.
    /// </summary>
    public static long OutOf(MediaItem m) => m.Kind is MediaKind.Image || !m.HasOutPoint
                                                 ? 0L
                                                 : (long)m.OutPoint.TotalMilliseconds;

    /// <summary>Current frame versions – readiness and staleness are pure version advances, never retained frames.</summary>
    internal static long[] Versions(CompositeRenderer runtime)
    {
        var layers = runtime.LayerSnapshot;
        var v = new long[layers.Length];
        // Layers with no frame slot stamp 0.
        for (var i = 0; i < layers.Length; i++) v[i] = layers[i].Frame?.Version ?? 0;
        return v;
    }

    /// <summary>Every non-live video layer holds a frame newer than its stamp.</summary>
    internal static bool HasPicture(CompositeRenderer runtime, long[] versions)
    {
        var layers = runtime.LayerSnapshot;
        for (var i = 0; i < layers.Length; i++)
        {
            var layer = layers[i];
            if (!layer.HasVideo || layer.Decoder is null || layer.Decoder.IsLive) continue;
            var slot = layer.Frame;
            // A layer beyond the stamp array only needs some frame. One within the array needs a
            // version above its stamp. Live decoders and layers without video are ignored.
            if (slot is null || !slot.HasFrame || i < versions.Length && slot.Version <= versions[i]) return false;
        }
        return true;
    }

    private sealed class Warm
    {
        public required MediaItemViewModel Item              { get; init; }
        public required CompositeRenderer  Runtime           { get; init; }
        public required int                Generation        { get; init; }
        public long[]                      ReadyVersions     { get; set; } = [];
        public double                      ParkedAtMs        { get; set; }
        public double                      ParkDueMs         { get; set; } = double.NaN;
        public double                      UnwantedSinceMs   { get; set; } = double.NaN;
        /// <summary>
        /// A NaN ParkDueMs means parked. A number means a park is pending at that time.
        /// </summary>
        public bool                        Parked           => double.IsNaN(ParkDueMs);
    }

    private sealed class Preview
    {
        public required MediaItemViewModel Item          { get; init; }
        public required CompositeRenderer  Runtime       { get; init; }
        public required int                Generation    { get; init; }
        public long[]                      ReadyVersions { get; init; } = [];
    }

    public void Shutdown(int timeoutMs)
    {
        // On shutdown every runtime retires at once with no grace delay, so the reaper gets all
        // teardown before it is completed.
        foreach (var warm in _warm.Values) RetireNow(warm.Runtime);
        _warm.Clear();
        if (_preview is { } p) RetireNow(p.Runtime);
        _preview = null;
        _previewWanted = null;
        foreach (var (runtime, _) in _retiring) RetireNow(runtime);
        _retiring.Clear();
        _wanted.Clear();
        _wantedIds.Clear();
        Reaper.Shutdown(timeoutMs);
    }

    public void Dispose() => Shutdown(3000);
}
