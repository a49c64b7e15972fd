using RalvaNo.Core.Models;

namespace RalvaNo.Core.Sync;

/// <summary>
/// Projects the portable mirror into a playable configuration by binding each portable
/// reference to a resource on this machine. Layer-for-layer and item-for-item mirroring
/// holds: no reference is ever dropped, only its storage address changes.
/// </summary>
public static class SyncProjector
{
    /// <param name="locate">
    /// Finds a file's local path on this machine, or null.
    /// </param>
    /// <param name="resolve">
    /// Device policy for resources that are not files — capture devices, screens, NDI sources
    /// and audio inputs — told apart by the reference's own <see cref="ResourceRef.Kind"/>.
    /// </param>
    /// <param name="memory">Optional mapping memory that records every binding made.</param>
    public static ProjectionResult Project(
        SyncDocument mirror,
        Func<SyncFileRef, string?> locate,
        Func<ResourceRef, ResourceResolution> resolve,
        ProjectionMemory? memory)
    {
        // The result is built fresh per call; item states, conflicts and pending files accumulate
        // in it across items, layers, the wait screen and audio inputs.
        var result = new ProjectionResult();
        // ToDictionary throws on a duplicate path, so the mirror's file list must hold each path
        // once.
        var files = mirror.Files.ToDictionary(f => f.Path, f => f, StringComparer.Ordinal);
        // Tracks paths already listed so a file shared by several items or layers is listed as
        // pending only once.
        var pending = new HashSet<string>(StringComparer.Ordinal);

        // Binds a file reference to its local path; a file that is not here yet gets a
        // copying slate and is listed as pending.
        string Locate(Guid itemId, Guid? layerId, string remote)
        {
            // Empty references and slates are passed through untouched and are not recorded in
            // memory.
            if (string.IsNullOrEmpty(remote) || SyncSlate.IsSlate(remote)) return remote;
            files.TryGetValue(remote, out var entry);
            // A path absent from the file list still resolves, under a synthetic entry named after
            // its last segment.
            entry ??= new SyncFileRef { Path = remote, Name = PortablePath.FileName(remote) };
            // A file marked missing keeps its remote path rather than being looked up, so it never
            // becomes pending.
            var path = entry.Missing ? remote : locate(entry);
            if (path == null)
            {
                // Nothing found on this machine yet: show that the file is being copied
                // instead of leaving the item silently blank, and list it as pending.
                path = SyncSlate.Copying(itemId, layerId);
                var state = StateOf(result, itemId);
                state.Copying = true;
                // Only the first missing path of an item is kept; later layers of the same item do
                // not overwrite it.
                state.CopyingPath ??= entry.Path;
                if (pending.Add(entry.Path)) result.PendingFiles.Add(entry);
            }
            // Recorded even when the result is a copying slate, so memory sees every binding made.
            memory?.Record(ProjectionMemory.ItemScope(itemId, layerId), remote, path);
            return path;
        }

        foreach (var source in mirror.Items)
        {
            // The item is a fresh copy, so writing its path and layer sources leaves the mirror
            // unchanged.
            var item = source.ToMediaItem();
            if (source.IsFileBacked)
            {
                item.Path = Locate(item.Id, null, source.Path);
            }
            else if ((source.Kind == MediaKind.Ndi || source.Kind == MediaKind.Capture) && !SyncSlate.IsSlate(source.Path))
            {
                // Items already holding a slate are skipped so a slate is never treated as a
                // device address.
                item.Path = ResolveResource(new ResourceRef
                {
                    Kind = ResourceRef.KindOfItem(item), ItemId = item.Id,
                    Remote = source.Path, Label = source.Name, ItemName = source.Name,
                }, result, pending, resolve, memory);
            }

            // Layers name their own media independently; localize them with the same bindings
            // used for whole items, and do not drop a layer whose file is not here yet.
            foreach (var layer in item.Layers)
            {
                // File-backed layers go through the same binding as items, keyed by both item and
                // layer id.
                if (layer.Kind is LayerSourceKind.Image or LayerSourceKind.File or LayerSourceKind.Audio)
                {
                    layer.Source = Locate(item.Id, layer.Id, layer.Source);
                    continue;
                }
                if ((layer.Kind is LayerSourceKind.Ndi or LayerSourceKind.Capture) && !SyncSlate.IsSlate(layer.Source))
                {
                    layer.Source = ResolveResource(new ResourceRef
                    {
                        Kind = ResourceRef.KindOfLayer(layer), ItemId = item.Id, LayerId = layer.Id,
                        Remote = layer.Source,
                        Label = string.IsNullOrWhiteSpace(layer.Name) ? source.Name : layer.Name,
                        ItemName = source.Name,
                    }, result, pending, resolve, memory);
                }
            }

            // Every item is added regardless of binding outcome, keeping item-for-item mirroring.
            result.Items.Add(item);
        }

        // Settings are cloned through JSON so rewriting paths and device names never touches the
        // mirror's settings.
        var settings = SyncJson.Clone(mirror.Settings);

        // The wait screen is a path reference; resolve it the same way a media file is resolved.
        var waitPath = settings.Output.WaitScreenImagePath;
        if (!string.IsNullOrEmpty(waitPath))
        {
            files.TryGetValue(waitPath, out var entry);
            entry ??= new SyncFileRef { Path = waitPath, Name = PortablePath.FileName(waitPath) };
            var path = entry.Missing ? waitPath : locate(entry);
            // Unlike items, a missing wait screen gets no slate: the path becomes null and is only
            // listed as pending.
            if (path == null && pending.Add(entry.Path)) result.PendingFiles.Add(entry);
            settings.Output.WaitScreenImagePath = path;
            // Only a found wait screen is recorded, under the fixed scope "wait".
            if (path != null) memory?.Record("wait", waitPath, path);
        }

        // Audio inputs are device names: resolve them like any other device reference instead
        // of leaving a name this machine has never heard of.
        foreach (var input in settings.Mixer.Inputs)
        {
            // The program input and inputs with no device name carry nothing to bind.
            if (input.IsProgram || string.IsNullOrEmpty(input.DeviceName)) continue;
            var reference = new ResourceRef
            {
                Kind = ResourceKind.AudioInput,
                ItemId = Guid.Empty,
                InputId = input.Id,
                Remote = input.DeviceName,
                Label = input.Name,
                ItemName = input.Name,
            };
            var resolution = resolve(reference);
            // Any state other than Same, Mapped or Kept leaves the input with an empty device
            // name.
            var resolved = resolution.State is ResourceState.Same or ResourceState.Mapped or ResourceState.Kept
                ? resolution.Local ?? input.DeviceName : string.Empty;
            // Only Unresolved raises a conflict; a NoInput answer blanks the device silently.
            if (resolution.State == ResourceState.Unresolved)
                result.Conflicts.Add(new SyncConflict { Id = reference.Scope, Ref = reference, Blocking = true });
            memory?.Record(ProjectionMemory.AudioScope(input.Id), input.DeviceName, resolved);
            input.DeviceName = resolved;
        }

        result.Settings = settings;
        return result;
    }

    /// <summary>
    /// Creates the item's state on first use so every flag for one item lands in a single entry.
    /// </summary>
    static ItemSyncState StateOf(ProjectionResult r, Guid id)
    {
        if (!r.ItemStates.TryGetValue(id, out var state)) r.ItemStates[id] = state = new ItemSyncState();
        return state;
    }

    /// <summary>
    /// Resolves a device, screen or NDI reference: same device → local address;
    /// otherwise a stored mapping → that device, a kept reference → the old address, or — on a
    /// mismatch — a blank slate until the user decides.
    /// </summary>
    static string ResolveResource(
        ResourceRef reference,
        ProjectionResult result,
        HashSet<string> pending,
        Func<ResourceRef, ResourceResolution> resolve,
        ProjectionMemory? memory)
    {
        // Memory is recorded below for every outcome, including blank slates.
        var resolution = resolve(reference);
        string path;
        switch (resolution.State)
        {
            case ResourceState.Same or ResourceState.Kept:
                // Same → the real address. A kept NDI source keeps the inherited address, but
                // the mismatch stays listed as a non-blocking conflict until someone resolves it.
                path = resolution.Local ?? reference.Remote;
                // Only NDI raises a conflict when kept; a kept capture or screen address passes
                // without one.
                if (resolution.State == ResourceState.Kept && reference.Kind == ResourceKind.Ndi)
                    result.Conflicts.Add(new SyncConflict { Id = reference.Scope, Ref = reference, Blocking = false });
                break;

            case ResourceState.Mapped:
                path = resolution.Local ?? reference.Remote;
                // A layer's mapping sets the state of its owning item, so the last mapped layer
                // wins.
                StateOf(result, reference.ItemId).MappedTo = path;
                break;

            case ResourceState.NoInput:
                // The user ended a stale source: this item renders no input on purpose,
                // rather than asking again on every visit.
                path = SyncSlate.NoInput(reference.ItemId, reference.LayerId);
                StateOf(result, reference.ItemId).NoInput = true;
                break;

            // Covers Unresolved and any state not handled above.
            default:
                // No answer and no ending yet: hold a blank, visibly pending, until someone
                // resolves the mismatch. Never capture a silently different camera.
                path = SyncSlate.NoInput(reference.ItemId, reference.LayerId);
                StateOf(result, reference.ItemId).NoInput = true;
                result.Conflicts.Add(new SyncConflict { Id = reference.Scope, Ref = reference, Blocking = true });
                break;
        }

        memory?.Record(ProjectionMemory.ItemScope(reference.ItemId, reference.LayerId), reference.Remote, path);
        return path;
    }
}
