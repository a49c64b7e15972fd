namespace RalvaNo.Core.Sync;

/// <summary>
/// Monotonní čas pro síťové časování (ping/pong RTT, časová okna).
/// </summary>
public interface IMonotonicClock
{
    /// <summary>Milisekundy od pevně dané, ale neznámé nuly; jen <b>rozdíly</b> mají smysl.</summary>
    double NowMs { get; }
}

/// <summary>
/// Převádí lokální cesty a jména na hodnoty, které jdou poslat partnerovi.
/// </summary>
public interface IOutboundMap
{
    /// <summary>Hodnota textové položky pro drát.</summary>
    string ItemValue(Guid itemId, Guid? layerId, string localValue);

    /// <summary>Cesta wait screenu pro drát.</summary>
    string WaitScreen(string localPath);

    /// <summary>Zařízení audio vstupu pro drát.</summary>
    string AudioInput(Guid inputId, string localDevice);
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
