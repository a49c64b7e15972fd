/*
 * Names the string message types sent over the sync channel, the intent a connecting peer
 * declares, and the phases a sync connection can be in. Message types are plain string constants,
 * while intents and phases are enums.
 */
using System.Text.Json.Serialization;

namespace RalvaNo.Core.Sync;

/// <summary>Message-<c>type</c>s nad síťovým kanálem.</summary>
public static class SyncMessageType
{
    /// <summary>
    /// Each constant's value is exactly its own identifier, so the string on the wire and the C#
    /// name stay the same text.
    /// </summary>
    public const string Hello = "Hello";
    public const string Auth = "Auth";
    public const string Pending = "Pending";
    public const string Reject = "Reject";
    public const string RoleDecision = "RoleDecision";
    public const string Ping = "Ping";
    public const string Pong = "Pong";
    public const string Snapshot = "Snapshot";
    public const string DocPatch = "DocPatch";
    public const string ResyncRequest = "ResyncRequest";
    public const string Live = "Live";
    public const string Event = "Event";
    public const string SlaveStatus = "SlaveStatus";
    public const string SwapRequest = "SwapRequest";
    public const string SwapAccept = "SwapAccept";
    public const string SwapDecline = "SwapDecline";
    public const string StreamHandover = "StreamHandover";
    public const string Bye = "Bye";
    public const string FileRequest = "FileRequest";
    public const string FileStart = "FileStart";
    public const string FileEnd = "FileEnd";
    public const string FileError = "FileError";
    public const string FileCancel = "FileCancel";
    public const string CompositionEvent = "CompositionEvent";
    public const string OperatorPrefs = "OperatorPrefs";
}

/// <summary>Záměr spojení.</summary>
public enum HelloIntent
{
    /// <summary>Propojit se s touto knihovnou jako její slave.</summary>
    LinkAsSlave,
    /// <summary>Obnovit opadlé spojení.</summary>
    Rejoin,
    /// <summary>Otevřít souborový kanál.</summary>
    Files,
}

/// <summary>Fáze synchronizačního spojení.</summary>
public enum SyncPhase
{
    /// <summary>
    /// Members take implicit values 0 to 7 in declaration order, so Idle is what an unassigned
    /// SyncPhase field holds.
    /// </summary>
    Idle,
    Linking,
    AwaitingConsent,
    Syncing,
    Ready,
    Swapping,
    WaitingPartner,
    /// <summary>
    /// This is a separate value from RoleOutcome.DualMaster: this one is 7 and that one is 2, so
    /// the two cannot be cast into each other.
    /// </summary>
    DualMaster,
}
