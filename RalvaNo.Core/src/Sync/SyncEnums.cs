namespace RalvaNo.Core.Sync;

/// <summary>Stav položky kontrolního seznamu.</summary>
public enum ChecklistState
{
    Ok,
    Warning,
    Error,
    Info,
}

/// <summary>Druh události, kterou slave následuje.</summary>
public enum FollowKind
{
    Start,
    Eject,
    Seek,
    Play,
    Pause,
}

/// <summary>Co se na položce změnilo.</summary>
[Flags]
public enum ItemChange
{
    /// <summary>
    /// These are bit flags, so each new member must be the next unused power of two. For example,
    /// Clip combined with Geometry gives 6.
    /// </summary>
    None = 0,
    Meta = 1,
    Clip = 2,
    Geometry = 4,
    LayerProps = 8,
    Structure = 16,
}

/// <summary>Důvod odmítnutí spojení.</summary>
public enum RejectReason
{
    /// <summary>
    /// If these values are sent as numbers, reordering or inserting members changes their meaning
    /// for partners running an older build.
    /// </summary>
    ProtocolMismatch,
    PinMismatch,
    Declined,
    Busy,
    NotPartner,
}

/// <summary>Druh mapovaného zdroje.</summary>
public enum ResourceKind
{
    Capture,
    Screen,
    Ndi,
    AudioInput,
}

/// <summary>Stav mapování zdroje.</summary>
public enum ResourceState
{
    /// <summary>
    /// The states describe how a local resource relates to the partner's one. Keep the order stable
    /// wherever the value is stored or sent as a number.
    /// </summary>
    Same,
    Mapped,
    NoInput,
    Unresolved,
    Kept,
}

/// <summary>Důvod změny role.</summary>
public enum RoleChangeReason
{
    Linked,
    Swap,
    Failover,
    PartnerClosed,
    Disconnected,
    Rejoin,
    Forced,
    Yield,
    UserChoice,
}

/// <summary>Výsledek rozhodnutí o rolích.</summary>
public enum RoleOutcome
{
    /// <summary>
    /// DualMaster and NoMaster are the outcomes where the stations do not agree on a single leader.
    /// </summary>
    LocalMaster,
    RemoteMaster,
    DualMaster,
    NoMaster,
}

/// <summary>Deck, kterého se událost týká.</summary>
public enum SyncDeck
{
    Program,
    Preview,
}

/// <summary>Původce synchronizované události.</summary>
public enum SyncEventCause
{
    Operator,
    Api,
    Trigger,
    Chain,
    NearEnd,
    Auto,
}

/// <summary>Druh synchronizované události.</summary>
public enum SyncEventKind
{
    Take,
    Stop,
    FadeToBlack,
    LoopCycle,
    ProgramEnded,
    Overlay,
    PlayPause,
    Seek,
    Loop,
}

/// <summary>Efekt přechodu při Take.</summary>
public enum TakeEffect
{
    Cut,
    CutFadeIn,
    CutUnderBlack,
    Dissolve,
}
