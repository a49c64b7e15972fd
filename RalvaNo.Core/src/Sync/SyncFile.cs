using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalvaNo.Core.Models;

namespace RalvaNo.Core.Sync;

/// <summary>Referência a um arquivo de mídia do projeto compartilhado (paths relativos).</summary>
public sealed class SyncFileRef
{
    public string Path { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public long Size { get; set; }
    public DateTimeOffset? ModifiedUtc { get; set; }
    public string? Key { get; set; }
    public bool Missing { get; set; }
}

/// <summary>Snapshot sincronizável do show: itens com paths de mídia relativos, configurações do projeto
/// e manifesto de arquivos.</summary>
public sealed class SyncDocument
{
    public int FormatVersion { get; set; } = 1;
    public Guid DocId { get; set; }
    public string Name { get; set; } = string.Empty;
    public long Rev { get; set; }                                // número de revisão
    public List<SyncItem> Items { get; set; } = new();           // play list inteira, na ordem da lista
    public ProjectSettings Settings { get; set; } = new();       // configurações do projeto
    public List<SyncFileRef> Files { get; set; } = new();        // manifesto: referência de mídia de TODAS as entradas

    /// <summary>Hash curto (16 hex de SHA-256) do conteúdo sincronizável, IGNORANDO <see cref="Rev"/>, o
    /// manifesto de arquivos e os metadados que cada máquina lê do próprio disco
    /// (<see cref="SyncItem.Duration"/>, <see cref="SyncItem.SizeBytes"/>, <see cref="SyncItem.Width"/>,
    /// <see cref="SyncItem.Height"/>, <see cref="SyncItem.Fps"/>, <see cref="SyncItem.Codec"/>): enquanto
    /// a mídia não chega ao outro lado esses valores não batem mesmo com a intenção idêntica.</summary>
    public string ContentDigest()
    {
        // Works on a clone, so clearing fields here never touches the live document.
        var c = SyncJson.Clone(this);
        c.Rev = 0;
        c.Files = new List<SyncFileRef>();
        foreach (var item in c.Items)
        {
            // These fields are reset to fixed values so both machines hash the same way before
            // their media probes agree.
            item.Duration = default;
            item.SizeBytes = 0;
            item.Width = 0;
            item.Height = 0;
            item.Fps = 0;
            item.Codec = string.Empty;
        }
        string json = SyncJson.SerializeString(c);
        // Only the first 16 hex digits (64 bits) of the hash are kept, in lower case. The JSON
        // must serialize the same way on both machines for the hashes to match.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))).Substring(0, 16).ToLowerInvariant();
    }
}
