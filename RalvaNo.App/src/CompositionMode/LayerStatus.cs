namespace RalvaNo.App.CompositionMode;

/// <summary>Where a layer stands. <see cref="Transition"/> is a crossfade; the rest are one song.</summary>
public enum LayerPhase
{
    Empty,
    Arming,
    Warning,
    Playing,
    Transition,
    Finished,
    Bypassed,
    Error,
}

/// <summary>
/// One layer's live state, fresh off the player. Row and tile colour each are one reading of this.
/// </summary>
public readonly record struct LayerStatus(
    Guid LayerId,
    Guid? ColumnId,
    Guid? ItemId,
    LayerPhase Phase,
    bool Playing,
    bool Ended,
    bool Transitioning,
    bool Pending,
    bool Visible,
    double PositionMs,
    double DurationMs,
    double RemainingMs,
    bool Warning,
    bool EndChanges,
    double? AutopilotDueMs,
    int Loops)
{
    /// <summary>
    /// A layer with nothing loaded: no column or item, zero position, duration and remaining time,
    /// and no autopilot due time. Only visibility is carried over.
    /// </summary>
    public static LayerStatus EmptyOf(Guid layerId, bool visible) => new(
        layerId, null, null, LayerPhase.Empty, false, false, false, false, visible,
        0, 0, 0, false, false, null, 0);

    /// <summary>
    /// Outside the positional record so EmptyOf and the constructor leave it null; set it with an
    /// init expression.
    /// </summary>
    public Guid? PendingColumnId { get; init; }
}
