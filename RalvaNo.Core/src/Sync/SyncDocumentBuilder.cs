using RalvaNo.Core.Models;

namespace RalvaNo.Core.Sync;

/// <summary>
/// O documento que o master publica: os itens e as configurações compartilhadas, com caminhos e
/// dispositivos como o parceiro os conhece, e o manifesto dos arquivos de mídia.
/// </summary>
public static class SyncDocumentBuilder
{
    /// <param name="fileInfo">Tamanho, data e chave de um arquivo local; null se ele não está neste computador.</param>
    public static SyncDocument Build(Project project, Guid docId, IOutboundMap map, Func<string, SyncFileRef?> fileInfo)
    {
        var doc = new SyncDocument { DocId = docId, Name = project.Name, Settings = SyncFieldPolicy.Shared(project.Settings, map)! };
        var files = new Dictionary<string, SyncFileRef>(StringComparer.Ordinal);

        // Uma entrada por caminho enviado; um arquivo que não está aqui vai como Missing, e o slave não o pede.
        void Add(string local, string sent)
        {
            if (string.IsNullOrEmpty(sent) || SyncSlate.IsSlate(sent) || files.ContainsKey(sent)) return;
            var info = fileInfo(local);
            files[sent] = new SyncFileRef
            {
                Path = sent, Name = PortablePath.FileName(sent), Missing = info is null,
                Size = info?.Size ?? 0, ModifiedUtc = info?.ModifiedUtc, Key = info?.Key,
            };
        }

        foreach (var m in project.Items)
        {
            var item = SyncItem.From(m);
            item.Path = map.ItemValue(m.Id, null, m.Path);
            if (m.IsFileBacked) Add(m.Path, item.Path);
            foreach (var layer in item.Layers ?? [])
            {
                var local = layer.Source;
                layer.Source = map.ItemValue(m.Id, layer.Id, local);
                if (layer.Kind is LayerSourceKind.Image or LayerSourceKind.File or LayerSourceKind.Audio) Add(local, layer.Source);
            }
            doc.Items.Add(item);
        }
        Add(project.Settings.Output.WaitScreenImagePath ?? "", doc.Settings.Output.WaitScreenImagePath ?? "");
        doc.Files.AddRange(files.Values);
        return doc;
    }
}
