namespace RalvaNo.Core.Sync
{
    /// <summary>
    /// Configuração de sincronização.
    /// </summary>
    public sealed class SyncSettings
    {
        public bool Enabled { get; set; } = true;
        public string MachineName { get; set; } = string.Empty;
        public int Port { get; set; } = SyncProtocol.DefaultPort;
        public int DiscoveryPort { get; set; } = SyncProtocol.DefaultDiscoveryPort;
        public string Pin { get; set; } = string.Empty;
        /// <summary>Pasta de mídia de ESTA máquina</summary>
        public string MediaFolder { get; set; } = string.Empty;
        /// <summary>Pastas locais onde arquivos remotos são procurados antes
        /// de virarem conflito</summary>
        public List<string> SearchFolders { get; set; } = new();
        /// <summary>Teto de transferência com On-Air (MB/s)</summary>
        public int TransferLimitOnAirMBps { get; set; } = 40;
        /// <summary>Entrar na rede sozinho ao subir</summary>
        public bool AutoRejoin { get; set; } = true;
        /// <summary>Gravar junto com o mestre</summary>
        public bool RecordWithMaster { get; set; } = true;
        /// <summary>Pasta da gravação sincronizada</summary>
        public string RecordFolder { get; set; } = string.Empty;
    }

    public sealed class PartnerRecord
    {
        public Guid NodeId { get; set; }
        public string MachineName { get; set; } = string.Empty;
        public string Platform { get; set; } = string.Empty;
        /// <summary>Confiado = PIN confere</summary>
        public bool Trusted { get; set; }
        /// <summary>Último endereço por onde conectou</summary>
        public string LastAddress { get; set; } = string.Empty;
        /// <summary>Vínculos local→remoto</summary>
        public List<ResourceBinding> Bindings { get; set; } = new();
        public Dictionary<string, string> Paths { get; set; } =
            new(StringComparer.Ordinal);
        public List<ProjectionEntry> Projections { get; set; } = new();
        public long Term { get; set; }
        public SyncRole LastRole { get; set; }
        public DateTimeOffset LastSeenUtc { get; set; }
    }

    public sealed class SyncStoreData
    {
        public int Version { get; set; } = 1;
        public Guid NodeId { get; set; }
        public List<PartnerRecord> Partners { get; set; } = new();
        public Guid? LastPartnerId { get; set; }
        public List<FileIndexEntry> Files { get; set; } = new();
    }

    /// <summary>Estado persistente de sincronização: leitura tolerante e
    /// escrita atômica (arquivo temporário + troca).</summary>
    public sealed class SyncStore
    {
        readonly object _gate = new();
        readonly string? _path;
        readonly bool _keepExisting;

        public SyncStore(string? path)
        {
            _path = path;
            Data = Load(path, out _keepExisting);
            // A missing, unreadable or corrupt file leaves an empty store, so a fresh NodeId is
            // generated here; it only persists once Save runs, and never over an existing file
            // that could not be read.
            if (Data.NodeId == Guid.Empty) Data.NodeId = Guid.NewGuid();
        }

        public SyncStoreData Data { get; }
        public Guid NodeId => Data.NodeId;

        static SyncStoreData Load(string? path, out bool unreadable)
        {
            unreadable = false;
            try
            {
                // Any read or parse failure is swallowed, and a null result from deserializing is
                // replaced by an empty store.
                if (path != null && File.Exists(path))
                    return SyncJson.Deserialize<SyncStoreData>(File.ReadAllText(path)) ?? new();
            }
            // A locked or denied file is kept as it is; only a corrupt one is replaced by the next Save.
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { unreadable = true; }
            catch { }
            return new SyncStoreData();
        }

        public PartnerRecord Partner(Guid id, string name = "", string platform = "")
        {
            lock (_gate)
            {
                // Get-or-create: unknown ids are added right away, and an empty name or platform
                // does not overwrite a known one.
                var p = Data.Partners.FirstOrDefault(x => x.NodeId == id);
                if (p == null) Data.Partners.Add(p = new PartnerRecord { NodeId = id });
                if (name.Length > 0) p.MachineName = name;
                if (platform.Length > 0) p.Platform = platform;
                return p;
            }
        }

        public PartnerRecord? Find(Guid id)
        {
            lock (_gate) return Data.Partners.FirstOrDefault(x => x.NodeId == id);
        }

        public void Save()
        {
            // A store with no path lives only in memory, as does one whose existing file could
            // not be read.
            if (_path == null || _keepExisting) return;
            string text;
            // The data is serialized under the lock, but the disk write happens outside it so slow
            // IO does not block Partner or Find.
            lock (_gate) text = SyncJson.SerializeString(Data);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
                // Writing to .tmp and then moving over the target means readers see either the old
                // file or the complete new one; failures are swallowed and leave the previous file
                // in place.
                var tmp = _path + ".tmp";
                File.WriteAllText(tmp, text);
                File.Move(tmp, _path, true);
            }
            catch { }
        }
    }
}
