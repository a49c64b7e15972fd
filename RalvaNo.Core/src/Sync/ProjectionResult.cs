using System;
using System.Collections.Generic;
using RalvaNo.Core.Models;

namespace RalvaNo.Core.Sync;

public sealed class ProjectionResult
{
    public List<MediaItem> Items { get; } = [];
    public ProjectSettings Settings { get; set; } = new();
    public List<SyncConflict> Conflicts { get; } = [];
    /// <summary>
    /// Keyed by item id; only items the sync engine decided something about have an entry.
    /// </summary>
    public List<SyncFileRef> PendingFiles { get; } = [];

    /// <summary>Por item: em cópia de janela viva, com no-input, com caminho substituído.</summary>
    public Dictionary<Guid, ItemSyncState> ItemStates { get; } = [];
}
