/*
 * Data carriers for program events: SyncEvent describes one deck or output change, and
 * CompositionEventBody carries a composition seq with its per-layer starts, which the composition
 * follower uses to open quiet windows and set anchors.
 */
namespace RalvaNo.Core.Sync;

public sealed class SyncEvent
{
    public SyncEventKind Kind { get; set; }
    /// <summary>Program seq.</summary>
    public long EventSeq { get; set; }
    public double At { get; set; }
    public SyncEventCause Cause { get; set; }

    public Guid? ItemId { get; set; }
    public Guid? FromItemId { get; set; }
    public TakeEffect? Effect { get; set; }
    public int DurationMs { get; set; }
    /// <summary>Overlay-in fade; 0 = the output's default.</summary>
    public int FadeInMs { get; set; }
    public double? StartPositionMs { get; set; }
    public bool? Loop { get; set; }
    public bool? ToBlack { get; set; }
    public bool? On { get; set; }
    public SyncDeck? Deck { get; set; }
    public double? PositionMs { get; set; }
    public bool? Playing { get; set; }

    /// <summary>
    /// Log form: the item id is cut to the first eight characters of its default format, and the
    /// effect and duration are omitted when absent or zero.
    /// </summary>
    public override string ToString() =>
        $"{Kind}{(Effect is { } e ? $" {e}" : "")}{(DurationMs > 0 ? $" {DurationMs}ms" : "")}{(ItemId is { } id ? $" item={id.ToString()[..8]}" : "")} cause={Cause} seq={EventSeq}";
}

/// <summary>A composition event: the program's seq and the layer starts it brings.</summary>
public sealed class CompositionEventBody
{
    public long Seq { get; set; }
    public double At { get; set; }
    public SyncEventCause Cause { get; set; }
    public Guid? ColumnId { get; set; }
    public string Action { get; set; } = "";
    public List<CompositionStart> Starts { get; set; } = [];
}

public sealed class CompositionStart
{
    public Guid LayerId { get; set; }
    /// <summary>
    /// A null ColumnId marks a stop start: it matches a layer that is already stopped, and
    /// NoteEvent drops that layer's pending anchor.
    /// </summary>
    public Guid? ColumnId { get; set; }
    public Guid? ItemId { get; set; }
    /// <summary>
    /// IsAlreadyPlaying compares the local position with this value plus the lateness, wrapped into
    /// the loop, and accepts it within two frames.
    /// </summary>
    public double StartPositionMs { get; set; }
    public int TransitionMs { get; set; }
}
