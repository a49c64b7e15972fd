namespace RalvaNo.Core.Sync;

/// <summary>
/// Estado local de uma camada que a resposta de sincronismo pode mover.
/// </summary>
public readonly record struct LocalLayerState(
    Guid LayerId,
    Guid? ColumnId,
    Guid? ItemId,
    bool Playing,
    bool Ended,
    bool HasTiming,
    double PositionMs,
    double LoopLengthMs,
    bool Transitioning,
    bool Ready);

/// <summary>
/// O que fazer com uma camada a partir do estado que a conexão recebeu.
/// </summary>
public readonly record struct FollowAction(FollowKind Kind, Guid LayerId, Guid? ColumnId, double PositionMs);
