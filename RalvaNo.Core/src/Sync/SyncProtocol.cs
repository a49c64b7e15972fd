namespace RalvaNo.Core.Sync;

/// <summary>
/// Síťový protokol synchronizace více provozů.
/// </summary>
public static class SyncProtocol
{
    /// <summary>Verze protokolu tohoto zabudování.</summary>
    public const int Version = 1;

    /// <summary>Minimální vyjednatelná verze.</summary>
    public const int MinVersion = 1;
    /// <summary>
    /// Any change here, or to the ports below, splits stations running different builds into groups
    /// that cannot discover or reach each other.
    /// </summary>
    public const string Magic = "PJTSYNC";

    public const int DefaultPort = 48761;
    /// <summary>
    /// Discovery uses its own port next to the data port, so both must be reachable for linking.
    /// </summary>
    public const int DefaultDiscoveryPort = 48760;

    /// <summary>Horní mez velikosti JSON těla (16 MiB).</summary>
    public const int MaxJsonFrame = 16 * 1024 * 1024;

    /// <summary>Velikost kusu při přenosu souboru: 256 KiB.</summary>
    public const int ChunkSize = 256 * 1024;

    /// <summary>
    /// These strings are compared as exact text between stations, so the capitalisation must stay
    /// the same on both sides.
    /// </summary>
    public const string PlatformWindows = "Windows";
    public const string PlatformMac = "MacOS";
}

/// <summary>
/// Role knihovny v synchronizačním spojení.
/// </summary>
public enum SyncRole
{
    Standalone,
    Master,
    Slave
}

/// <summary>
/// Kanál spojení: řídicí nebo souborový.
/// </summary>
public enum SyncChannel
{
    Control,
    Files
}
