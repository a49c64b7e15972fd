namespace RalvaNo.Core.Sync;

/// <summary>
/// Monotonní čas pro síťové časování (ping/pong RTT, časová okna).
/// </summary>
public interface IMonotonicClock
{
    /// <summary>Milisekundy od pevně dané, ale neznámé nuly; jen <b>rozdíly</b> mají smysl.</summary>
    double NowMs { get; }
}

/// <summary>Jeden lidsky čitelný řádek provozního logu synchronizace.</summary>
public interface ISyncLog
{
    /// <summary>
    /// Each call is one complete line, so callers should not include their own line breaks.
    /// </summary>
    void Write(string line);
}

/// <summary>
/// Fáze předání přenosu.
/// </summary>
public enum HandoverPhase
{
    /// <summary>
    /// Request is the first step of a handover, and it ends in either Stopped or Failed.
    /// </summary>
    Request,
    Stopped,
    Failed,
}
