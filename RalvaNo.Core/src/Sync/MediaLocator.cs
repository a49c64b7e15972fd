namespace RalvaNo.Core.Sync;

/// <summary>
/// Acha, nesta máquina, o arquivo de cada mídia do projeto, nesta ordem:
/// chave de conteúdo conhecida, caminho lembrado, caminho do projeto (quando é
/// um caminho desta máquina) e busca por nome nas pastas informadas, até três
/// níveis para baixo. Fora o caminho lembrado de mídia sem tamanho conhecido,
/// tamanho diferente sempre reprova: nome igual não basta.
/// </summary>
public sealed class MediaLocator
{
    private readonly FileIndex _index;
    private readonly Func<string, (long Size, DateTimeOffset ModifiedUtc)?> _stat;

    public MediaLocator(FileIndex index, Func<string, (long Size, DateTimeOffset ModifiedUtc)?>? stat = null)
    {
        _index = index;
        _stat = stat ?? DefaultStat;
    }

    public static (long Size, DateTimeOffset ModifiedUtc)? DefaultStat(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // Times are read as UTC, so they compare directly with the stored ModifiedUtc.
            return info.Exists ? (info.Length, new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero)) : null;
        }
        catch
        {
            return null;
        }
    }

    public string? Locate(SyncFileRef f, string? remembered, IEnumerable<string> folders)
    {
        // 1) chave conhecida, conferida com tamanho e momento atuais
        if (f.Key is not null && _index.Find(f.Key, _stat) is { } byKey)
        {
            return byKey;
        }
        // 2) caminho lembrado
        if (remembered is not null && _stat(remembered) is { } rst)
        {
            // A size of zero or less means the size is unknown, so any remembered file that still
            // exists is accepted.
            if (f.Size <= 0 || rst.Size == f.Size)
            {
                return remembered;
            }
        }
        // 3) caminho do projeto na máquina
        if (LooksLocal(f.Path) && _stat(f.Path) is { } pst && pst.Size == f.Size)
        {
            return f.Path;
        }
        // 4) busca por nome: pastas configuradas, três níveis para baixo
        foreach (var folder in folders)
        {
            if (FindByName(folder, f.Name, f.Size, depth: 3) is { } byName)
            {
                return byName;
            }
        }
        return null;
    }

    /// <summary>Se o caminho é desta máquina: letra de unidade ou UNC no
    /// Windows, raiz "/" nos demais sistemas.</summary>
    public static bool LooksLocal(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            // "C:x" and "\\\\s" both pass; a path of two characters or fewer never does.
            return path.Length > 2 && (path[1] == ':' || path.StartsWith(@"\\", StringComparison.Ordinal));
        }
        return path.StartsWith('/');
    }

    private string? FindByName(string folder, string name, long size, int depth)
    {
        try
        {
            // depth counts the levels still allowed; with depth 3 the direct file is checked in
            // the folder and in up to three levels of subfolders.
            if (!Directory.Exists(folder))
            {
                return null;
            }
            var direct = Path.Combine(folder, name);
            if (_stat(direct) is { } st && st.Size == size)
            {
                return direct;
            }
            if (depth <= 0)
            {
                return null;
            }
            // Subfolders are searched depth-first in enumeration order, so the first file with a
            // matching size wins.
            foreach (var sub in Directory.EnumerateDirectories(folder))
            {
                if (FindByName(sub, name, size, depth - 1) is { } hit)
                {
                    return hit;
                }
            }
        }
        catch
        {
            // pasta não acessível
        }
        return null;
    }

    /// <summary>Caminho alvo na pasta: o nome exato do arquivo; se estiver
    /// ocupado por OUTRO arquivo (tamanho diferente), "nome (2).ext", "(3)"...;
    /// em último caso, um nome com GUID.</summary>
    public static string TargetPath(string folder, string name, long size)
    {
        var clean = PortablePath.SafeName(name, 120);
        var target = Path.Combine(folder, clean);
        // A file with the same size counts as the same file and is reused.
        if (!File.Exists(target) || new FileInfo(target).Length == size)
        {
            return target;
        }
        var stem = Path.GetFileNameWithoutExtension(clean);
        var ext = Path.GetExtension(clean);
        // Tries "(2)" to "(999)"; the GUID name is used only when all of those exist.
        for (var n = 2; n < 1000; n++)
        {
            var alt = Path.Combine(folder, $"{stem} ({n}){ext}");
            if (!File.Exists(alt))
            {
                return alt;
            }
        }
        return Path.Combine(folder, $"{stem} ({Guid.NewGuid():N}){ext}");
    }
}
