namespace RalvaNo.Core.Sync;

public sealed class FileIndexEntry
{
    public string Path { get; set; } = string.Empty;
    public string Key { get; set; } = string.Empty;
    public long Size { get; set; }
    public DateTimeOffset ModifiedUtc { get; set; }
}

/// <summary>
/// Caminho -> chave de conteúdo. Guarda a última chave calculada para cada
/// caminho, junto com o tamanho e o momento de gravação do arquivo.
///
/// Tamanho e momento gravado devem coincidir; a tolerância de dois segundos
/// cobre FAT/HFS, que arredondam a data de escrita.
/// </summary>
public sealed class FileIndex
{
    private readonly object _gate = new();
    /// <summary>
    /// Paths are compared ordinally, so paths that differ only in letter case are separate entries.
    /// </summary>
    private readonly Dictionary<string, FileIndexEntry> _byPath = new(StringComparer.Ordinal);

    public void Load(IEnumerable<FileIndexEntry> entries)
    {
        lock (_gate)
        {
            _byPath.Clear();
            foreach (var e in entries)
            {
                // A later entry with the same path replaces an earlier one.
                _byPath[e.Path] = e;
            }
        }
    }

    public List<FileIndexEntry> Entries()
    {
        lock (_gate)
        {
            // Returns a copy, so callers can iterate over it while others change the index.
            return [.. _byPath.Values];
        }
    }

    public void Add(string path, string key, long size, DateTimeOffset modifiedUtc)
    {
        lock (_gate)
        {
            _byPath[path] = new FileIndexEntry { Path = path, Key = key, Size = size, ModifiedUtc = modifiedUtc };
        }
    }

    /// <summary>Chave guardada quando o caminho, o tamanho e o momento conferem.</summary>
    public string? KeyOf(string path, long size, DateTimeOffset modifiedUtc)
    {
        lock (_gate)
        {
            return _byPath.TryGetValue(path, out var e)
                && e.Size == size
                && Math.Abs((e.ModifiedUtc - modifiedUtc).TotalSeconds) < 2
                    ? e.Key
                    : null;
        }
    }

    /// <summary>O primeiro caminho com essa chave cujo tamanho e momento atuais,
    /// lidos por <paramref name="stat"/>, ainda conferem com os guardados.</summary>
    public string? Find(string key, Func<string, (long Size, DateTimeOffset ModifiedUtc)?> stat)
    {
        List<FileIndexEntry> candidates;
        lock (_gate)
        {
            // The matches are copied under the lock and checked after it is released, so the stat
            // calls do not hold the lock.
            candidates = [.. _byPath.Values.Where(e => e.Key == key)];
        }
        foreach (var e in candidates)
        {
            var st = stat(e.Path);
            if (st is { } s && s.Size == e.Size && Math.Abs((s.ModifiedUtc - e.ModifiedUtc).TotalSeconds) < 2)
            {
                return e.Path;
            }
        }
        return null;
    }

    public void Prune(Func<string, bool> exists)
    {
        lock (_gate)
        {
            // ToList is needed because entries cannot be removed while the key collection is being
            // enumerated; exists is called while the lock is held.
            foreach (var path in _byPath.Keys.Where(p => !exists(p)).ToList())
            {
                _byPath.Remove(path);
            }
        }
    }
}
