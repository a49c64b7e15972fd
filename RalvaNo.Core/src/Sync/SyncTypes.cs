/*
 * Defines two data carriers for sync: SyncStatus, a snapshot of one node's role, phase, partner
 * link, transfer progress, conflicts and discovered peers, and SyncIdentity, which describes the
 * local machine, platform, app version and feature list. Both use init-only properties, so the
 * properties themselves are fixed once the object initializer ends.
 */
namespace RalvaNo.Core.Sync;

public sealed class SyncStatus
{
    public SyncRole Role { get; init; }
    public SyncPhase Phase { get; init; }
    public string MachineName { get; init; } = "";
    /// <summary>
    /// Init-only fixes the list reference, not its contents, so items can still be added after
    /// construction.
    /// </summary>
    public List<string> LocalAddresses { get; init; } = [];
    public long Term { get; init; }
    public bool Promoted { get; init; }
    public DateTimeOffset? PromotedAtUtc { get; init; }
    public Guid NodeId { get; init; }
    public int Port { get; init; }

    // Peer identity
    public Guid? PartnerId { get; init; }
    public string PartnerName { get; init; } = "";
    public string PartnerAddress { get; init; } = "";
    public string PartnerPlatform { get; init; } = "";
    public string PartnerApp { get; init; } = "";
    /// <summary>
    /// Defaults to NaN until a round trip is set; any comparison with NaN is false, so test
    /// double.IsNaN before using it.
    /// </summary>
    public double RttMs { get; init; } = double.NaN;
    public string ClockQuality { get; init; } = "";
    public bool Connected { get; init; }

    public string? ConsentPeer { get; init; }
    public string? Message { get; init; }

    // Current work
    public List<TransferInfo> Transfers { get; init; } = [];
    public int FilesPending { get; init; }
    public int FilesTotal { get; init; }
    public long BytesPending { get; init; }
    public double BytesPerSec { get; init; }

    public bool CopyingMedia { get; init; }

    // Reconciliation
    public List<SyncConflict> Conflicts { get; init; } = [];
    /// <summary>Number of conflicts marked as blocking.</summary>
    public int BlockingConflicts => Conflicts.Count(c => c.Blocking);

    public SlaveStatusBody? Slave { get; init; }
    public bool PartnerStreaming { get; init; }
    public string? ListenError { get; init; }
    public string? DiscoveryError { get; init; }
    public bool AutoRejoinPending { get; init; }

    // Capability negotiation
    public IReadOnlyList<string> PartnerFeatures { get; init; }
    public bool PartnerLegacy { get; init; }
    /// <summary>
    /// Defaults to an empty array rather than null, so callers can enumerate it without a null
    /// check.
    /// </summary>
    public IReadOnlyList<string> RequiredFeatures { get; init; } = Array.Empty<string>();

    public Dictionary<Guid, ItemSyncState> ItemStates { get; init; } = [];

    public List<DiscoveredPeer> Peers { get; init; } = [];
}

public sealed class SyncIdentity
{
    public string MachineName { get; init; } = Environment.MachineName;
    /// <summary>
    /// Any non-Windows system reports "MacOS"; a Linux host would also get "MacOS".
    /// </summary>
    public string Platform { get; init; } = OperatingSystem.IsWindows() ? "Windows" : "MacOS";
    /// <summary>
    /// Stays "0.0.0" unless the creator sets a real version.
    /// </summary>
    public string App { get; init; } = "0.0.0";
    public IReadOnlyList<string> Features { get; init; } = SyncFeatures.Supported;
}
