namespace RalvaNo.Core.Playback;

/// <summary>
/// Where one cell comes from: the contents at <see cref="From"/> land on <see cref="To"/>.
/// </summary>
public readonly record struct CellShift(CellPlace From, CellPlace To, bool Marked);

/// <summary>
/// The result of a single cell move: what was done, and an error when it failed.
/// </summary>
public readonly record struct CellMove(CellMoveKind Kind, string? Error = null)
{
    /// <summary>
    /// Any kind other than None counts as done, whether or not Error is set.
    /// </summary>
    public bool Done => Kind != CellMoveKind.None;
}

public readonly record struct CellPlace(int Layer, int Column);

/// <summary>The result of moving whole cells at once ("trocar inteiro"). A separate type from
/// <see cref="CellMove"/>: it has no kind, and it is done when there is no error and at least
/// one shift.</summary>
public sealed record CellsMove(IReadOnlyList<CellShift> Shifts, int Replaced = 0, string? Error = null)
{
    /// <summary>
    /// An empty shift list is not done even with no error.
    /// </summary>
    public bool Done => Error is null && Shifts.Count > 0;
}
