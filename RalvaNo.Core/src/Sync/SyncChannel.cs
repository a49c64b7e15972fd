namespace RalvaNo.Core.Sync;

/// <summary>Follower's reply to the invitation.</summary>
public enum BindingChoice {
    /// <summary>1: accept the announced layout and map by UUID (default).</summary>
    Map = 0,
    /// <summary>2: adopt layout names only; force output → NoInput on change.</summary>
    NoInput = 1,
    /// <summary>3: deny; the link goes Idle.</summary>
    Keep = 2
}

/// <summary>Why a peer leaves the link.</summary>
public enum ByeReason {
    /// <summary>
    /// The values are sent between peers, so they must stay fixed.
    /// </summary>
    AppClosing = 0,
    Unlink = 1,
    Duplicate = 2
}
