using RalvaNo.Core.Models;
using RalvaNo.Core.Playback;
using RalvaNo.Core.Sync;

namespace RalvaNo.App.CompositionMode;

/// <summary>
/// A starting layer, one member of a <see cref="StartBatch"/>.
/// </summary>
internal sealed class BatchMember
{
    public required LayerPlayer Player { get; init; }

    /// <summary>Column membership for this member. Library/manual members clear it.</summary>
    public Guid? ColumnId { get; set; }

    public Guid? ItemId { get; init; }
    public required MemberKind Kind { get; init; }
    public required StartBatch Batch { get; init; }
    public Clip? Clip { get; init; }

    /// <summary>
    /// Where the clip starts, in milliseconds. 0 when it goes from the top.
    /// </summary>
    public double StartPositionMs { get; init; }

    /// <summary>
    /// How long the fade lasts, in milliseconds: 0 for a cut.
    /// </summary>
    public int TransitionMs { get; init; }

    /// <summary>
    /// Move the member's own clock to <see cref="StartPositionMs"/> rather than zero.
    /// </summary>
    public bool KeepClock { get; init; }

    /// <summary>
    /// The member goes in already on hold.
    /// </summary>
    public bool StartPaused { get; init; }
}

/// <summary>
/// Layer starts requested together. Members points back to this batch, and Released marks the batch
/// as let go.
/// </summary>
internal sealed class StartBatch
{
    public required double CreatedMs { get; init; }
    public required SyncEventCause Cause { get; init; }
    public required string Action { get; init; }
    public Guid? ColumnId { get; init; }
    public double LateMs { get; init; }
    public bool CatchUp { get; init; }
    public bool RaiseEvent { get; init; }
    public List<BatchMember> Members { get; } = [];
    public bool Released { get; set; }
}

/// <summary>
/// One layer's working state.
/// </summary>
internal sealed class LayerPlayer
{
    public LayerClock Clock { get; } = new();

    public LayerPlayer(CompositionLayer model)
    {
        LayerId = model.Id;
        Model = model;
        // Live is a separate instance keyed by the same id, so edits to it reach the model only
        // through CommitValues.
        Live = new CompositionLayer { Id = model.Id };
        // Live starts equal to the model and is not dirty.
        AdoptValues();
    }

    public Guid LayerId { get; }

    /// <summary>Committed (model) value. Read for authored-state parity and persistence.</summary>
    public CompositionLayer Model { get; set; }

    /// <summary>
    /// What the engine reads: value changes accumulate here and are folded into the model
    /// by <see cref="CommitValues"/>.
    /// </summary>
    public CompositionLayer Live { get; }

    /// <summary>
    /// A value (opacity/volume/bypass/solo/blend, or the transition) changed since the last
    /// commit but was not written to the model.
    /// </summary>
    public bool Dirty { get; set; }

    public Clip? Current { get; set; }
    public Clip? Outgoing { get; set; }

    /// <summary>
    /// The member that was asked for and didn't go through yet.
    /// </summary>
    public BatchMember? Pending { get; set; }

    public double FadeStartMs { get; set; }

    public int FadeMs { get; set; }

    /// <summary>
    /// The column the current fade ends on.
    /// </summary>
    public Guid? NextColumnId { get; set; }

    /// <summary>
    /// True only while less than FadeMs has passed since FadeStartMs; a zero or negative FadeMs
    /// never counts as fading.
    /// </summary>
    public bool Fading(double nowMs) => FadeMs > 0 && nowMs - FadeStartMs < FadeMs;

    /// <summary>
    /// With no fade the incoming clip is at full mix (1). Otherwise the elapsed time and fade
    /// length go to FadeMath.Eased, e.g. 250 ms into a 1000 ms fade.
    /// </summary>
    public double Mix(double nowMs) => FadeMs <= 0 ? 1 : FadeMath.Eased(nowMs - FadeStartMs, FadeMs);

    /// <summary>Brings Live in line with Model without marking dirty.</summary>
    public void AdoptValues()
    {
        // Reads Model once, so a concurrent reassignment of Model cannot mix values from two
        // models.
        var model = Model;
        Live.Opacity = model.Opacity;
        Live.Volume = model.Volume;
        Live.Bypass = model.Bypass;
        Live.Solo = model.Solo;
        Live.Blend = model.Blend;
        Live.Transition = model.Transition;
        Live.TransitionMs = model.TransitionMs;
        // Clearing Dirty here drops any uncommitted Live edits along with the flag.
        Dirty = false;
    }

    /// <summary>
    /// The accumulated value changes become the model.
    /// </summary>
    public void CommitValues()
    {
        // Copies the same seven values that AdoptValues reads, in the opposite direction; keep the
        // two lists in step.
        var model = Model;
        model.Opacity = Live.Opacity;
        model.Volume = Live.Volume;
        model.Bypass = Live.Bypass;
        model.Solo = Live.Solo;
        model.Blend = Live.Blend;
        model.Transition = Live.Transition;
        model.TransitionMs = Live.TransitionMs;
        Dirty = false;
    }
}
