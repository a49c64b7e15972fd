/*
 * Discards every log line; callers share the single static Instance.
 */
namespace RalvaNo.Core.Sync;

public sealed class NullSyncLog : ISyncLog
{
    public static readonly NullSyncLog Instance = new();
    public void Write(string line) { }
}
