namespace RalvaNo.Core.Sync;

/// <summary>Snapshot of one transferred file, read by the sync UI.</summary>
public sealed class TransferInfo
{
    public string RemotePath { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public long Size { get; set; }
    public long Received { get; set; }
    public string? Error { get; set; }
    public bool Done { get; set; }
    public bool Active { get; set; }
    /// <summary>
    /// An empty file shows 100% once Done; Received above Size is capped at 100.
    /// </summary>
    public double Percent => Size > 0 ? Math.Min(100, Received * 100.0 / Size) : (Done ? 100 : 0);
}
