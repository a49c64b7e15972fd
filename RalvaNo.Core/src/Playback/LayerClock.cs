using RalvaNo.Core.Models;

namespace RalvaNo.Core.Playback;

/// <summary>
/// A layer's timing: playback position, completed loops, end detection and the
/// autopilot's due point, fed by decoder observations. Transport effects come back
/// as <see cref="LayerTick"/> values.
/// </summary>
public sealed class LayerClock
{
    /// <summary>
    /// Carries the same 300 ms as the loop-point distance; nothing in this class reads it.
    /// </summary>
    public const double WrapDropMs = 300;

    /// <summary>Command-feedback allowance added to the transition when deciding
    /// whether a change is due.</summary>
    public const double TickLeadMs = 60;

    /// <summary>How long a missed tick stays adoptable.</summary>
    public const double MissedWindowMs = 2000;

    /// <summary>Distance from either end of the media within which a position
    /// counts as near the loop point; also the jump size that counts as a wrap.</summary>
    public const double LoopPointMs = 300;

    /// <summary>A position sample counts only this long after a (re)start.</summary>
    public const double SampleAfterStartMs = 100;

    /// <summary>
    /// Always holds the output of ParsePlayMode, so the comparisons against "Loop" and "OnceClear"
    /// see the normalised spelling.
    /// </summary>
    public string PlayMode { get; private set; } = "Loop";
    public AutopilotPlan Plan { get; private set; } = AutopilotPlan.Off;

    /// <summary>
    /// False until Start and after Stop; while false, Observe, Seeked and Adopt do nothing and the
    /// derived timings read zero or null.
    /// </summary>
    public bool Running { get; private set; }
    public double StartedAtMs { get; private set; }
    public double InMs { get; private set; }
    public double EndMs { get; private set; }
    public int TransitionMs { get; private set; }
    public int Loops { get; private set; }
    public bool Ended { get; private set; }

    /// <summary>Last known playback position, ms. Reset (with <see cref="Loops"/>)
    /// on every restart.</summary>
    public double PositionMs { get; private set; }

    /// <summary>Injected ms since app start.</summary>
    public double NowMs { get; private set; }

    /// <summary>Follower layers record missed ticks.</summary>
    public bool Follower { get; set; }

    /// <summary>When the most recent tick was recorded (injected ms), for adoption.</summary>
    public double? MissedAt { get; private set; }
    /// <summary>
    /// Stored with Wrapped cleared, so adopting it never counts an extra loop on the adopting
    /// layer.
    /// </summary>
    public LayerTick Missed { get; private set; }

    /// <summary>Whether this layer is its own autopilot target. Written by the
    /// runtime when it decides.</summary>
    public bool SelfTarget { get; set; }

    /// <summary>A looping layer that is its own target of a pass-based autopilot
    /// restarts in place.</summary>
    public bool RestartsInPlace => SelfTarget && IsLoop && !Plan.IsOff && !IsSeconds;

    /// <summary>Whether a looping layer's position is within
    /// <see cref="LoopPointMs"/> of its start or end.</summary>
    public bool NearLoopPoint =>
        Running && HasTimeline && IsLoop
        && (PositionMs - InMs < LoopPointMs || EndMs - PositionMs < LoopPointMs);

    public bool HasTimeline => EndMs > 0;
    public double DurationMs => HasTimeline ? Math.Max(0, EndMs - InMs) : 0;
    /// <summary>
    /// Both read zero when EndMs is 0, because that means no timeline is known yet.
    /// </summary>
    public double ElapsedMs => HasTimeline ? Math.Max(0, PositionMs - InMs) : 0;

    /// <summary>Held at zero once the layer ends.</summary>
    public double RemainingMs => HasTimeline && !AtEnd ? Math.Max(0, EndMs - PositionMs) : 0;
    /// <summary>
    /// Example: InMs 1000, EndMs 5000, PositionMs 3000 gives 2000/4000 = 0.5. A position past EndMs
    /// clamps to 1.
    /// </summary>
    public double Progress => DurationMs > 0 ? Math.Clamp(ElapsedMs / DurationMs, 0, 1) : 0;
    public double OnAirMs => Running ? Math.Max(0, NowMs - StartedAtMs) : 0;
    /// <summary>
    /// Example: a 500 ms transition gives a lead of 560 ms, so the change goes out 560 ms before
    /// the end.
    /// </summary>
    public double LeadMs => TransitionMs + TickLeadMs;

    private bool IsLoop => PlayMode == "Loop";

    /// <summary>
    /// A looping layer is never at its end, whatever the decoder or the position says.
    /// </summary>
    private bool AtEnd => !IsLoop && (_decoderEnded || Ended || PositionMs >= EndMs);

    /// <summary>The pass that changes the layer, counted from 1. A looping layer
    /// with a "Loops" plan uses the plan's count; anything else reads 1.</summary>
    private int PassesBeforeFire => IsLoop && Plan.When == "Loops"
        ? Math.Max(1, Plan.After) : 1;

    /// <summary>The current pass is the one on which a pass-based autopilot fires.</summary>
    private bool PassFires => HasTimeline && Plan.When != "Seconds"
                              && Loops >= PassesBeforeFire - 1;

    /// <summary>The "Seconds" plan's absolute deadline:
    /// StartedAtMs + max(1, n)·1000.</summary>
    private double SecondsDeadline => StartedAtMs + Math.Max(1, Plan.After) * 1000.0;

    private bool IsSeconds => Plan.When == "Seconds";

    /// <summary>
    /// The one-shot guards: each edge is reported once per pass or run, and Restart clears them
    /// all.
    /// </summary>
    private bool _passFired, _secondsFired, _fadeBegun, _endReported, _decoderEnded;

    /// <summary>Start a clock for a job that just went to the layer.</summary>
    public void Start(double nowMs, double inMs, double endMs, string playMode,
                      AutopilotPlan plan, int transitionMs)
    {
        // Negative inputs clamp to 0, and an end of 0 leaves the clock without a timeline.
        InMs = Math.Max(0, inMs);
        EndMs = Math.Max(0, endMs);
        PlayMode = CompositionOptions.ParsePlayMode(playMode);
        // Rebuilt through Create, so the plan's normalisation applies to the copy held here.
        Plan = AutopilotPlan.Create(plan.Mode, plan.When, plan.After);
        // A transition outside 0 to 10000 ms is clamped to that range.
        TransitionMs = Math.Clamp(transitionMs, 0, 10000);
        // Restart needs InMs already set, because it seeds PositionMs from it.
        Restart(nowMs);
    }

    /// <summary>Replace the end point, and the in point when given, without
    /// restarting the clock.</summary>
    public void SetEnd(double endMs, double? inMs = null)
    {
        EndMs = Math.Max(0, endMs);
        // Only applied when an in point is passed; a null leaves InMs as it was.
        if (inMs is { } start) InMs = Math.Max(0, start);
    }

    /// <summary>A user seek: only the position changes; passes, timing base and
    /// deadlines stay.</summary>
    public void Seeked(double positionMs)
    {
        // A seek before Start or after Stop is dropped.
        if (!Running) return;
        PositionMs = Math.Max(0, positionMs);
    }

    /// <summary>Replace the plan without resetting the running timer or the
    /// passes counted so far.</summary>
    public void SetPlan(AutopilotPlan plan)
    {
        // The fired flags stay as they are, so a pass or deadline that already fired does not fire
        // again under the new plan.
        Plan = AutopilotPlan.Create(plan.Mode, plan.When, plan.After);
    }

    /// <summary>Follow the target layer's play mode without resetting the timer,
    /// pass count or deadline.</summary>
    public void SetPlayMode(string playMode)
    {
        PlayMode = CompositionOptions.ParsePlayMode(playMode);
    }

    /// <summary>Follow the target layer's fade duration.</summary>
    public void SetTransitionMs(int transitionMs)
    {
        TransitionMs = Math.Clamp(transitionMs, 0, 10000);
    }

    /// <summary>Adopt a target's run state: its elapsed on-air time, projected onto
    /// this host's clock, and its loop count.</summary>
    public void Adopt(double nowMs, double startedAgoMs, int loops)
    {
        // Adoption only applies to a running clock.
        if (!Running) return;
        // Projects the target's on-air time onto this clock: now 10000 with 4000 ms ago gives
        // StartedAtMs 6000.
        StartedAtMs = nowMs - Math.Max(0, startedAgoMs);
        Loops = Math.Max(0, loops);
        // A "Seconds" change that fired against the old base but whose new deadline
        // is still ahead is re-armed, and a recorded tick for it is dropped.
        if (!Plan.IsOff && IsSeconds && nowMs < SecondsDeadline && _secondsFired)
        {
            _secondsFired = false;
            if (Missed.FireAutopilot) ClearMissed();
        }
    }

    /// <summary>A position sample from a target; ignored right after a (re)start
    /// (see <see cref="SampleAfterStartMs"/>) and near the loop point.</summary>
    public bool AdoptSample(double nowMs, double sampledAtMs,
                            double startedAgoMs, int loops)
    {
        // Samples taken in the first 100 ms after a start, or near a loop point where positions
        // jump, are not adopted.
        if (!Running || sampledAtMs < StartedAtMs + SampleAfterStartMs
                     || NearLoopPoint) return false;
        Adopt(nowMs, startedAgoMs, loops);
        return true;
    }

    /// <summary>One decoder observation. Returns the transport effects it fired;
    /// follower layers also record the tick for adoption.</summary>
    public LayerTick Observe(double nowMs, double positionMs, bool decoderEnded)
    {
        if (!Running) return LayerTick.None;
        NowMs = nowMs;

        // Each flag reports one edge for this observation only.
        bool wrapped = false, autopilotDue = false, fade = false, end = false;
        // A looping layer wraps when its position jumps back from beyond the loop
        // point near the start to well before the previous position.
        if (HasTimeline && IsLoop && PositionMs > InMs + LoopPointMs && positionMs < PositionMs - LoopPointMs)
        {
            // A wrap needs both a position beyond the start margin and a jump back of more than
            // LoopPointMs. Smaller jitter or small seeks do not count.
            wrapped = true;
            // Evaluated before the pass count moves on: the pass that just ended
            // decides whether the autopilot fires.
            var autopilotFiresThisPass = !Plan.IsOff && !_passFired && PassFires;
            // Each wrap starts a new pass, so the pass flag resets for the pass that begins.
            Loops++;
            _passFired = false;
            if (autopilotFiresThisPass) autopilotDue = true;
        }
        // Stored before the due checks below, since RemainingMs and AtEnd read it.
        PositionMs = positionMs;
        // The decoder's end only ends a layer that is not looping.
        if (!IsLoop && decoderEnded) _decoderEnded = true;

        // Skipped when the wrap already fired, so one observation never fires twice.
        if (!autopilotDue && AutopilotDue())
        {
            autopilotDue = true;
            // The Seconds plan and pass plans keep separate flags, so switching plan kinds mid-run
            // never reads the other kind's state.
            if (IsSeconds) _secondsFired = true; else _passFired = true;
        }

        // A non-looping layer fades or ends on its own only while no autopilot
        // change is pending.
        if (!autopilotDue && HasTimeline && !IsLoop && !AutopilotPending())
        {
            // Fires once when the remaining time first fits inside the transition. Example: 800 ms
            // left with a 1000 ms transition starts the fade.
            if (PlayMode == "OnceClear"
                && TransitionMs > 0 && !_fadeBegun && RemainingMs <= TransitionMs)
            {
                fade = true;
                _fadeBegun = true;
            }
            else if (AtEnd && !_endReported)
            {
                // Ended stays set until Restart, which pins RemainingMs at zero.
                end = true;
                _endReported = true;
                Ended = true;
            }
        }

        var tick = new LayerTick(wrapped, autopilotDue, fade, end);
        // A follower records ticks that fire the autopilot, plus a fade or end in OnceClear mode.
        if (Follower && (autopilotDue || ((fade || end) && PlayMode == "OnceClear")))
        {
            MissedAt = nowMs; Missed = tick with { Wrapped = false };
        }
        return tick;
    }

    private bool AutopilotDue()
    {
        if (Plan.IsOff) return false;
        if (IsSeconds) return !_secondsFired && NowMs >= SecondsDeadline;
        if (_passFired || !PassFires) return false;
        // A self-targeted layer changes only at its true end; any other layer changes LeadMs
        // early, so the target's fade lands on time.
        return SelfTarget
            ? !IsLoop && AtEnd
            : RemainingMs <= LeadMs;
    }

    /// <summary>Whether an autopilot change is still to come before the media ends.</summary>
    private bool AutopilotPending()
    {
        if (Plan.IsOff) return false;
        // The deadline counts as pending only if it falls before the media would end.
        if (IsSeconds) return !_secondsFired && SecondsDeadline <= NowMs + RemainingMs;
        // Pending from the start of the firing pass until it has fired, so the layer neither fades
        // nor ends before the autopilot acts.
        return !_passFired && PassFires;
    }

    /// <summary>Whether this layer changes when its media reaches the end: always
    /// for a non-looping layer, and for a looping one on the firing pass of an
    /// active plan that does not restart in place.</summary>
    public bool EndChanges =>
        Running && HasTimeline && !Ended
        && (IsLoop ? !Plan.IsOff && !RestartsInPlace && !_passFired && PassFires
                   : true);

    /// <summary>Remaining time until the autopilot's change goes out, in ms; null
    /// when none is due.</summary>
    public double? AutopilotDueMs
    {
        get
        {
            // Null while stopped or with the plan off.
            if (!Running || Plan.IsOff) return null;
            if (IsSeconds)
                return !_secondsFired
                    ? Math.Max(0, SecondsDeadline - NowMs)
                    : (double?)null;
            // No countdown once this pass has fired or when the layer restarts in place.
            if (!HasTimeline || _passFired || RestartsInPlace) return null;
            var passesUntil = Math.Max(0, PassesBeforeFire - 1 - Loops);
            // Example: fire after 3 loops, 1 done, 2000 ms left of a 5000 ms clip gives 2000 +
            // 1·5000 = 7000 ms.
            return RemainingMs + passesUntil * DurationMs;
        }
    }

    /// <summary>Time until this clock's change actually goes out, in ms: the
    /// earlier of the autopilot's due point and, for a layer that changes at its
    /// end, the remaining time.</summary>
    public double? ChangeInMs
    {
        get
        {
            double? endChange = EndChanges ? RemainingMs : null;
            // When both exist, the earlier one wins; a tie goes to the end change.
            if (AutopilotDueMs is { } due && (endChange is null || due < endChange))
                return due;
            return endChange;
        }
    }

    /// <summary>Whether the change is within <paramref name="warnSeconds"/>;
    /// always false with the warning window off.</summary>
    public bool Warn(int warnSeconds)
        => warnSeconds > 0 && ChangeInMs is { } due && due <= warnSeconds * 1000.0;

    /// <summary>Reset to the start of the media, still running: position, passes,
    /// end state, fired flags and any recorded tick are cleared.</summary>
    public void Restart(double nowMs)
    {
        // Leaves Running true, so a stopped clock also restarts here.
        Running = true;
        StartedAtMs = nowMs;
        NowMs = nowMs;
        // Starts at the in point, not zero, so ElapsedMs starts at 0.
        PositionMs = InMs;
        Loops = 0;
        Ended = false;
        _passFired = _secondsFired = _fadeBegun = _endReported = _decoderEnded = false;
        ClearMissed();
    }

    public void Stop()
    {
        Running = false;
        ClearMissed();
    }

    /// <summary>Returns the recorded tick if it is still adoptable, and clears it
    /// either way.</summary>
    public LayerTick TakeMissed(double nowMs)
    {
        // A tick older than 2000 ms reads as None, and the slot is cleared either way, so a tick
        // is taken only once.
        var tick = MissedAt is { } at && nowMs - at <= MissedWindowMs ? Missed : LayerTick.None;
        ClearMissed();
        return tick;
    }

    /// <summary>Drop the recorded tick.</summary>
    public void ClearMissed()
    {
        MissedAt = null;
        Missed = LayerTick.None;
    }
}
