namespace RalvaNo.Core.Sync;

/// <summary>
/// The protocol's timings, in milliseconds. Every value can be set on construction so a
/// deployment can tune them.
/// </summary>
public sealed class SyncTimings
{
    /// <summary>
    /// A shared instance; its init-only properties cannot change after construction.
    /// </summary>
    public static SyncTimings Default { get; } = new();

    public int TickMs { get; init; } = 50;                     // main loop
    public int BeaconIntervalMs { get; init; } = 1000;
    /// <summary>
    /// A peer is dropped after five beacons are missed.
    /// </summary>
    public int PeerExpiryMs { get; init; } = 5000;             // 5× beacon interval
    public int PingIntervalMs { get; init; } = 250;
    /// <summary>
    /// Example: 1250 / 250 = 5 ping intervals without a reply.
    /// </summary>
    public int LinkTimeoutMs { get; init; } = 1250;            // ~5 missed 250 ms pings
    public int HelloTimeoutMs { get; init; } = 3000;
    /// <summary>
    /// One minute for the user to answer a consent prompt.
    /// </summary>
    public int ConsentTimeoutMs { get; init; } = 60000;
    public int SwapTimeoutMs { get; init; } = 2000;            // a swap or a stale handover left unanswered
    public int HandoverTimeoutMs { get; init; } = 5000;
    public int LiveKeyframeMs { get; init; } = 5000;
    public int PositionIntervalMs { get; init; } = 250;
    /// <summary>
    /// Positions are sent more often for compositions than the 250 ms general interval.
    /// </summary>
    public int CompositionPositionIntervalMs { get; init; } = 100;
    public int SlaveStatusMs { get; init; } = 1000;
    public int RejoinDialDelayMs { get; init; } = 3000;        // re-dial only once an idle 3 s proves the master gone
    public int RedialMs { get; init; } = 1000;                 // background connect retry
    public int FeatureRedialMs { get; init; } = 10000;         // retry a dropped media/frame channel
}
