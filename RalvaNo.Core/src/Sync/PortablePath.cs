namespace RalvaNo.Core.Sync;

/// <summary>
/// Caminhos que vêm do outro computador, que pode ser de outro sistema: o separador pode ser
/// '\' ou '/', e o nome precisa valer nos dois.
/// </summary>
public static class PortablePath
{
    // Inválidos no Windows ou no macOS, seja qual for o sistema deste computador.
    const string Invalid = "<>:\"/\\|?*";

    /// <summary>O último trecho do caminho, com qualquer dos dois separadores.</summary>
    public static string FileName(string path) => path[(path.LastIndexOfAny(['/', '\\']) + 1)..];

    /// <summary>
    /// Um nome de arquivo ou pasta que vale nos dois sistemas, com no máximo <paramref name="maxLen"/>
    /// caracteres; ao cortar, a extensão fica.
    /// </summary>
    public static string SafeName(string name, int maxLen)
    {
        var chars = name.Select(c => c < ' ' || Invalid.Contains(c) ? '_' : c).ToArray();
        // Windows does not keep trailing dots or spaces in a name.
        var clean = new string(chars).Trim().TrimEnd('.');
        if (clean.Length == 0) return "_";
        if (clean.Length <= maxLen) return clean;
        var ext = Path.GetExtension(clean);
        if (ext.Length > maxLen / 2) ext = "";
        return clean[..(maxLen - ext.Length)].TrimEnd() + ext;
    }
}
