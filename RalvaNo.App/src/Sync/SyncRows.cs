using RalvaNo.Core.Sync;

namespace RalvaNo.App.Sync;

/// <summary>Um computador achado na rede e o que falta nele para este projeto (null = nada).</summary>
public sealed record SyncPeerRow(DiscoveredPeer Peer, string? Lacks);

/// <summary>Uma linha do checklist antes de ir ao ar.</summary>
public sealed record ChecklistRow(ChecklistItem Item);
