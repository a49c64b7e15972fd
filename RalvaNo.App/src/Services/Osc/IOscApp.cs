using RalvaNo.Core.Api;

namespace RalvaNo.App.Services.Osc;

/// <summary>OSC 層 (下位) が MainViewModel (上位) を叩く窓。</summary>
public interface IOscApp
{
    ICompositionControl Control { get; }

    /// <summary>
    /// True when this instance runs as a bridge slave.
    /// </summary>
    bool IsSlave { get; }

    /// <summary>/get 用の状態 snapshot。</summary>
    CompositionApiSnapshot Snapshot();

    void CommitPending();
}
