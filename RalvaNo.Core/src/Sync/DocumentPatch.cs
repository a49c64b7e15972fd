namespace RalvaNo.Core.Sync;

/// <summary>A alteração de um documento para o seguinte: só o que mudou, por item, arquivo e configurações.</summary>
public static class DocumentDiffer
{
    /// <summary>Null quando nada mudou.</summary>
    public static DocPatchBody? Diff(SyncDocument last, SyncDocument next)
    {
        var patch = new DocPatchBody { DocId = next.DocId, BaseRev = last.Rev, Rev = last.Rev + 1 };

        var before = last.Items.ToDictionary(i => i.Id, SyncJson.SerializeString);
        var upsert = next.Items.Where(i => before.GetValueOrDefault(i.Id) != SyncJson.SerializeString(i)).ToList();
        var ids = next.Items.Select(i => i.Id).ToHashSet();
        var remove = last.Items.Where(i => !ids.Contains(i.Id)).Select(i => i.Id).ToList();
        if (upsert.Count > 0) patch.Upsert = upsert;
        if (remove.Count > 0) patch.Remove = remove;
        if (!last.Items.Select(i => i.Id).SequenceEqual(next.Items.Select(i => i.Id)))
            patch.Order = next.Items.Select(i => i.Id).ToList();

        if (SyncJson.SerializeString(last.Settings) != SyncJson.SerializeString(next.Settings))
        {
            patch.Settings = next.Settings;
            patch.SettingsSections = SyncFieldPolicy.Sections
                .Where(s => SyncFieldPolicy.SectionJson(last.Settings, s) != SyncFieldPolicy.SectionJson(next.Settings, s)).ToList();
        }
        if (last.Name != next.Name) patch.Name = next.Name;

        var files = last.Files.ToDictionary(f => f.Path, SyncJson.SerializeString, StringComparer.Ordinal);
        var changed = next.Files.Where(f => files.GetValueOrDefault(f.Path) != SyncJson.SerializeString(f)).ToList();
        var paths = next.Files.Select(f => f.Path).ToHashSet(StringComparer.Ordinal);
        var gone = last.Files.Where(f => !paths.Contains(f.Path)).Select(f => f.Path).ToList();
        if (changed.Count > 0) patch.Files = changed;
        if (gone.Count > 0) patch.FilesRemoved = gone;

        return patch.IsEmpty ? null : patch;
    }
}

/// <summary>Aplica uma alteração ao espelho do slave.</summary>
public static class DocumentPatcher
{
    /// <summary>
    /// False quando a alteração é de outro documento ou não parte da revisão do espelho: nada é
    /// mexido e o slave pede o projeto inteiro.
    /// </summary>
    public static bool Apply(SyncDocument mirror, DocPatchBody patch)
    {
        if (patch.DocId != mirror.DocId || patch.BaseRev != mirror.Rev) return false;

        if (patch.Remove is { } remove) mirror.Items.RemoveAll(i => remove.Contains(i.Id));
        foreach (var item in patch.Upsert ?? [])
        {
            var at = mirror.Items.FindIndex(i => i.Id == item.Id);
            if (at >= 0) mirror.Items[at] = item; else mirror.Items.Add(item);
        }
        if (patch.Order is { } order)
        {
            // Um item fora da ordem recebida fica no fim, na ordem em que estava.
            var rank = order.Select((id, n) => (id, n)).ToDictionary(p => p.id, p => p.n);
            mirror.Items = mirror.Items.OrderBy(i => rank.GetValueOrDefault(i.Id, int.MaxValue)).ToList();
        }
        if (patch.Settings is { } settings) mirror.Settings = settings;
        if (patch.Name is { } name) mirror.Name = name;

        if (patch.FilesRemoved is { } gone) mirror.Files.RemoveAll(f => gone.Contains(f.Path));
        foreach (var file in patch.Files ?? [])
        {
            var at = mirror.Files.FindIndex(f => f.Path == file.Path);
            if (at >= 0) mirror.Files[at] = file; else mirror.Files.Add(file);
        }

        mirror.Rev = patch.Rev;
        return true;
    }
}
