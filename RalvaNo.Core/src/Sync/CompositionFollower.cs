namespace RalvaNo.Core.Sync;

/// <summary>
/// The viewport's composition follower. It decides how a viewport
/// follows the program's composition:
/// - skip the starts it already shows;
/// - reinit, start or pause a layer whose cell differs, rate-limited and never
///   inside a quiet window or a transition;
/// - mirror play/pause;
/// - seek only past the drift threshold (`DriftController`), learning the seek
///   latency from how each seek lands.
/// </summary>
public sealed class CompositionFollower
{
    /// <summary>Grace after a composition change before drift judges.</summary>
    public const double EventQuietMs = 300;

    /// <summary>Rate limit for the state reconciliation that heals a dropped event.</summary>
    public const double ReconcileIntervalMs = 2000;

    /// <summary>A seq jump lasting this long without an event means one was lost.</summary>
    public const double SeqHealMs = 1000;

    /// <summary>Lets one seek land before judging its result.</summary>
    public const double SeekSettleMs = 400;

    /// <summary>A residual this wide after a seek is not learned from.</summary>
    private const double SeekLearnMaxMs = 250;

    /// <summary>Fraction of a measured residual folded into the learned seek latency.</summary>
    private const double SeekLearnRate = 0.75;

    /// <summary>The seek latency assumed before any has been learned.</summary>
    public const double InitialSeekLatencyMs = 40;

    /// <summary>
    /// Null until the first event, adoption or sample; the seq gate then takes the first sample's
    /// seq as the baseline.
    /// </summary>
    private long? _lastSeq;
    private double _lastEventAt = double.NegativeInfinity;
    private double? _seqMismatchSince;
    private readonly Dictionary<Guid, double> _quietUntil = new();
    private readonly Dictionary<Guid, double> _reconciledAt = new();
    private readonly Dictionary<Guid, LayerDrift> _drift = new();
    private readonly HashSet<Guid> _anchorPending = new();
    /// <summary>
    /// ReinitAt is when the seek was sent. Healing marks a seek that may be followed by one more
    /// corrective seek once it settles.
    /// </summary>
    private readonly Dictionary<Guid, (double ReinitAt, bool Healing)> _seekedAt = new();
    /// <summary>
    /// Replaced, never cleared, on each Plan, so a caller holding Errors keeps that frame's
    /// snapshot.
    /// </summary>
    private Dictionary<Guid, double> _errors = new();

    private sealed class LayerDrift
    {
        public Guid? ColumnId;
        public Guid? ItemId;
        public DriftController Controller = new();
    }

    public double FrameMs { get; set; } = 1000.0 / 30;
    public double ThresholdFrames { get; set; } = 1;
    public double MinThresholdMs { get; set; } = 20;

    /// <summary>
    /// Time (ms) assumed between a seek being sent and the play head moving.
    /// It is learned from the residual measured once a seek has settled.
    /// </summary>
    public double SeekLatencyMs { get; private set; } = InitialSeekLatencyMs;

    public long? LastSeq => _lastSeq;

    /// <summary>The largest |drift| (ms) measured this frame, 0 when none.</summary>
    public double MaxAbsErrorMs => _errors.Count != 0 ? _errors.Values.Max(e => Math.Abs(e)) : 0;

    /// <summary>Drift (ms) measured this frame per playing layer, for the UI radar.</summary>
    public IReadOnlyDictionary<Guid, double> Errors => _errors;

    /// <summary>Forget everything (the program restarted or the peer changed).</summary>
    public void Reset()
    {
        _lastSeq = null;
        _lastEventAt = double.NegativeInfinity;
        _seqMismatchSince = null;
        _quietUntil.Clear();
        _reconciledAt.Clear();
        _drift.Clear();
        _anchorPending.Clear();
        _seekedAt.Clear();
        _errors = new();
    }

    /// <summary>Take the program's seq as the baseline without applying an event.</summary>
    public void Adopt(long seq) { _lastSeq = seq; _seqMismatchSince = null; }

    /// <summary>
    /// Note a composition event that has been applied: start quiet windows, settle
    /// the drift controllers, re-anchor.
    /// </summary>
    public void NoteEvent(CompositionEventBody ev, double now)
    {
        _lastSeq = ev.Seq;
        _lastEventAt = now;
        _seqMismatchSince = null;
        foreach (var s in ev.Starts)
        {
            _quietUntil[s.LayerId] = now + EventQuietMs;
            // Only an existing controller is settled; a new cell gets a fresh, already settled
            // controller from DriftFor.
            if (_drift.TryGetValue(s.LayerId, out var d)) d.Controller.Settle(now, SeqHealMs);
            // A seek sent before the event no longer describes the layer, so its residual must not
            // be learned from.
            _seekedAt.Remove(s.LayerId);
            // A stop start leaves nothing to anchor; any other start is anchored on its first
            // healthy frame.
            if (s.ColumnId == null) _anchorPending.Remove(s.LayerId);
            else _anchorPending.Add(s.LayerId);
        }
    }

    /// <summary>The local editor changed this layer's cell — leave it alone briefly.</summary>
    public void NoteLocalChange(Guid layerId, double now)
    {
        // Max keeps a longer window already running; a local change never shortens the quiet set
        // by an event.
        _quietUntil[layerId] = Math.Max(_quietUntil.GetValueOrDefault(layerId, double.NegativeInfinity), now + EventQuietMs);
    }

    /// <summary>
    /// The starts to apply on an event. A start whose content this viewport
    /// already shows is skipped.
    /// </summary>
    public List<CompositionStart> StartsToApply(CompositionEventBody ev, IReadOnlyList<LocalLayerState> local, double lateMs)
        => ev.Starts.Where(s =>
        {
            // A layer this viewport does not have is always applied.
            var i = IndexOf(local, s.LayerId);
            return i < 0 || !IsAlreadyPlaying(s, local[i], lateMs);
        }).ToList();

    /// <summary>True when the event's start describes what this viewport already shows.</summary>
    public bool IsAlreadyPlaying(CompositionStart start, LocalLayerState local, double lateMs)
    {
        if (start.LayerId != local.LayerId) return false;
        // A stop start carries no item: it matches whenever the layer is already stopped.
        if (start.ColumnId == null) return local.ColumnId == null;
        if (start.ColumnId != local.ColumnId || start.ItemId != local.ItemId) return false;
        if (!local.HasTiming) return true;
        // The loop head sits where the host should be by now, wrapped into the loop.
        var error = Wrap(local.PositionMs - (start.StartPositionMs + Math.Max(0, lateMs)), local.LoopLengthMs);
        // Two frames is 66.7 ms at the default 30 fps.
        return Math.Abs(error) < 2 * FrameMs;
    }

    /// <summary>
    /// Follower actions for one live sample.
    /// A layer whose cell differs is reconciled from editor state. This waits
    /// for the next cycle inside a quiet window, during a transition, while the
    /// layer is not ready, or within the reconcile cooldown.
    /// A playing layer mirrors play/pause first. It is then judged for drift:
    /// a pending anchor or a healing seek corrects at once, and otherwise the
    /// drift controller seeks only past its threshold.
    /// </summary>
    public List<FollowAction> Plan(LiveComposition live, IReadOnlyList<LocalLayerState> local,
        double masterNow, double now, Func<Guid, bool> itemUsable)
    {
        var actions = new List<FollowAction>();

        // While the gate holds, nothing is planned and the radar keeps the previous frame's
        // errors.
        if (SeqGate(live.Seq, now)) return actions;

        var errors = new Dictionary<Guid, double>();
        foreach (var ll in live.Layers)
        {
            var idx = IndexOf(local, ll.LayerId);
            if (idx < 0) continue;
            var lo = local[idx];
            // Called before the differs check, so a cell change is seen here and resets the
            // controller and anchor even on frames that then skip.
            var drift = DriftFor(lo, now);
            var transitioning = ll.TransitionAt != null || lo.Transitioning;
            var quiet = now < _quietUntil.GetValueOrDefault(ll.LayerId, double.NegativeInfinity);
            // The reference position: the program's sample extrapolated to now.
            var target = Target(ll, masterNow);

            // Both stopped counts as equal whatever the items say; the item is compared only when
            // the program has a column.
            var differs = lo.ColumnId != ll.ColumnId || (ll.ColumnId != null && lo.ItemId != ll.ItemId);
            if (differs)
            {
                // The cooldown is per layer and starts only when an action is actually emitted.
                if (quiet || transitioning || !lo.Ready
                    || now - _reconciledAt.GetValueOrDefault(ll.LayerId, double.NegativeInfinity) < ReconcileIntervalMs)
                    continue;

                if (ll.ColumnId == null)
                {
                    // An emptied cell: the viewport follows the program to nothing.
                    actions.Add(new(FollowKind.Eject, ll.LayerId, null, 0));
                    _reconciledAt[ll.LayerId] = now;
                    continue;
                }
                // A column with no item cannot be started and is retried on a later frame.
                if (ll.ItemId is not { } itemId) continue;

                // Reconcile by editor state, not by the event stream.
                if (!itemUsable(itemId)) continue;
                actions.Add(new(FollowKind.Start, ll.LayerId, ll.ColumnId, target));
                // Start then Pause lands a paused or ended program layer on the right frame
                // instead of leaving it playing.
                if (!ll.Playing || ll.Ended) actions.Add(new(FollowKind.Pause, ll.LayerId, ll.ColumnId, target));
                _reconciledAt[ll.LayerId] = now;
                // The fresh start is judged against the running reference on its
                // first healthy frame.
                _anchorPending.Add(ll.LayerId);
                continue;
            }

            // Both sides are stopped, so there is nothing to time.
            if (ll.ColumnId == null) continue;

            if (ll.Ended || lo.Ended)
                continue;
            if (ll.Playing != lo.Playing)
            {
                // Play/pause follows the program only outside quiet windows and
                // transitions, and once the layer is ready.
                if (!quiet && !transitioning && lo.Ready)
                    actions.Add(new(ll.Playing ? FollowKind.Play : FollowKind.Pause, ll.LayerId, ll.ColumnId, target));
                continue;
            }
            if (!ll.Playing || !lo.Ready || !lo.HasTiming)
                continue;

            // The positive sign means the viewport is ahead of the program.
            var error = Wrap(lo.PositionMs - target, lo.LoopLengthMs);
            // The wrapped residual feeds the radar.
            errors[ll.LayerId] = error;

            // Once a seek has had its settle window, its residual shows the seek's
            // own latency: learn from it, and heal once more if it is still off.
            if (_seekedAt.TryGetValue(ll.LayerId, out var seeked) && now - seeked.ReinitAt >= SeekSettleMs)
            {
                _seekedAt.Remove(ll.LayerId);
                if (Math.Abs(error) < SeekLearnMaxMs)
                {
                    // The latency moves against the residual. With latency 40 and a residual of
                    // +20 (landed late ahead), it becomes 40 - 15 = 25. It is bounded to [0, 300].
                    SeekLatencyMs = Math.Clamp(SeekLatencyMs - error * SeekLearnRate, 0, EventQuietMs);
                    // The heal fires only for seeks still flagged Healing, so a layer gets at most
                    // one follow-up seek per correction.
                    if (seeked.Healing && Math.Abs(error) > Math.Max(ThresholdFrames * FrameMs, MinThresholdMs))
                    {
                        actions.Add(new(FollowKind.Seek, ll.LayerId, ll.ColumnId, target + SeekLatencyMs));
                        drift.Settle(now, SeqHealMs);
                        // Flagged false so this second seek is learned from but never chained into
                        // a third.
                        _seekedAt[ll.LayerId] = (now, false);
                        continue;
                    }
                }
            }

            if (_anchorPending.Remove(ll.LayerId))
            {
                // A new loop is anchored to the program's timeline at once when its
                // first residual is past the anchor threshold.
                if (Math.Abs(error) > Math.Min(1.5 * FrameMs, Math.Max(ThresholdFrames * FrameMs, MinThresholdMs)))
                {
                    actions.Add(new(FollowKind.Seek, ll.LayerId, ll.ColumnId, target + SeekLatencyMs));
                    drift.Settle(now, SeqHealMs);
                    _seekedAt[ll.LayerId] = (now, true);
                }
                // The anchor frame never reaches the drift controller, even when no seek was
                // needed.
                continue;
            }

            // Steady state: the drift controller seeks only past its threshold.
            if (transitioning) continue;
            // The settings are pushed every frame, so runtime changes to the follower reach
            // existing controllers.
            drift.FrameMs = FrameMs;
            drift.ThresholdFrames = ThresholdFrames;
            drift.MinThresholdMs = MinThresholdMs;
            drift.SeekLatencyMs = SeekLatencyMs;
            if (drift.Update(now, new(lo.PositionMs, target, lo.Playing, lo.Ready, lo.LoopLengthMs)) is { } shift)
            {
                actions.Add(new(FollowKind.Seek, ll.LayerId, ll.ColumnId, shift));
                _seekedAt[ll.LayerId] = (now, true);
            }
        }
        _errors = errors;
        return actions;
    }

    /// <summary>
    /// Seq gate with healing. A sample whose seq differs from the baseline is held
    /// back. Once the mismatch persists past <see cref="SeqHealMs"/>, its seq is
    /// adopted, which heals a lost event.
    /// </summary>
    private bool SeqGate(long seq, double now)
    {
        if (_lastSeq is not { } baseline)
        {
            _lastSeq = seq;
            return false;
        }
        if (seq == baseline)
        {
            _seqMismatchSince = null;
            return false;
        }
        _seqMismatchSince ??= now;
        // The seq must differ for more than 1000 ms before it is adopted; the timer restarts
        // whenever a sample matches.
        if (now - _seqMismatchSince.Value > SeqHealMs)
        {
            _lastSeq = seq;
            _seqMismatchSince = null;
            return false;
        }
        // Inside the healing window: a newer seq waits for its event, and a
        // recent event holds the gate too.
        return seq > baseline || now - _lastEventAt < SeqHealMs;
    }

    /// <summary>
    /// The layer's drift controller. It is reset whenever the layer's cell
    /// changes, and a fresh one re-anchors the layer.
    /// </summary>
    private DriftController DriftFor(LocalLayerState lo, double now)
    {
        // A controller is kept only while both column and item are unchanged.
        if (_drift.TryGetValue(lo.LayerId, out var existing)
            && existing.ColumnId == lo.ColumnId && existing.ItemId == lo.ItemId)
            return existing.Controller;
        existing = new()
        {
            ColumnId = lo.ColumnId, ItemId = lo.ItemId,
            Controller = new DriftController
                { FrameMs = FrameMs, ThresholdFrames = ThresholdFrames, MinThresholdMs = MinThresholdMs },
        };
        existing.Controller.Settle(now, SeqHealMs);
        _drift[lo.LayerId] = existing;
        // A seek or anchor from the previous cell does not carry over to the new one.
        _seekedAt.Remove(lo.LayerId);
        if (lo.ColumnId == null) _anchorPending.Remove(lo.LayerId);
        else _anchorPending.Add(lo.LayerId);
        return existing.Controller;
    }

    /// <summary>
    /// The position the program holds right now. While the layer plays, its sample
    /// is extrapolated by the time since it was sampled.
    /// </summary>
    private static double Target(LiveLayer ll, double masterNow)
        => ll.PositionMs + (ll.Playing && !ll.Ended && ll.SampledAt > 0
            ? Math.Max(0, masterNow - ll.SampledAt) : 0);

    private static double Wrap(double error, double loopLengthMs)
    {
        // With no known loop length, the raw error is returned unwrapped.
        if (loopLengthMs <= 0) return error;
        var half = loopLengthMs / 2;
        while (error > half) error -= loopLengthMs;
        while (error < -half) error += loopLengthMs;
        return error;
    }

    private static int IndexOf(IReadOnlyList<LocalLayerState> local, Guid layerId)
    {
        for (var i = 0; i < local.Count; i++)
            if (local[i].LayerId == layerId) return i;
        return -1;
    }
}
