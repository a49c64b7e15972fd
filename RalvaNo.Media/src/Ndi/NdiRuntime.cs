using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using NewTek;

namespace RalvaNo.Media.Ndi;

/// <summary>
/// O runtime do NDI (Processing.NDI.Lib.x64.dll) não fica no PATH: é procurado nas pastas que o
/// instalador do NDI usa, carregado uma vez e ligado aos DllImport do wrapper e deste assembly.
/// </summary>
public static class NdiRuntime
{
    private const string LibraryFile = "Processing.NDI.Lib.x64.dll";
    private static readonly Lazy<bool> Loaded = new(Load);
    private static IntPtr _handle;

    /// <summary>O runtime foi achado, carregado e inicializado.</summary>
    public static bool IsAvailable => Loaded.Value;

    /// <summary>Por que o runtime não carregou (null quando carregou ou ainda não foi tentado).</summary>
    public static string? LastError { get; private set; }

    /// <summary>Pastas onde o runtime é procurado, em ordem.</summary>
    public static IEnumerable<string> CandidateDirectories()
    {
        foreach (var variable in new[] { "NDI_RUNTIME_DIR_V6", "NDI_RUNTIME_DIR_V5", "NDI_RUNTIME_DIR_V4", "NDI_RUNTIME_DIR_V3" })
            if (Environment.GetEnvironmentVariable(variable) is { Length: > 0 } dir) yield return dir;
        yield return AppContext.BaseDirectory;
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        yield return Path.Combine(programFiles, "NDI", "NDI 6 Runtime", "v6");
        yield return Path.Combine(programFiles, "NDI", "NDI 6 Tools", "Runtime");
        yield return Path.Combine(programFiles, "NDI", "NDI 5 Runtime", "v5");
        yield return Path.Combine(programFiles, "NDI", "NDI 5 Tools", "Runtime");
        yield return Path.Combine(programFiles, "NewTek", "NDI 4 Runtime", "v4");
    }

    private static bool Load()
    {
        foreach (var dir in CandidateDirectories())
        {
            var path = Path.Combine(dir, LibraryFile);
            if (!File.Exists(path)) continue;
            try { _handle = NativeLibrary.Load(path); break; }
            catch (Exception ex) { LastError = ex.Message; }
        }
        if (_handle == IntPtr.Zero)
        {
            LastError ??= LibraryFile + " não foi encontrado.";
            return false;
        }
        Resolve(typeof(NDIlib).Assembly);
        Resolve(typeof(NdiRuntime).Assembly);
        try
        {
            if (!NDIlib.initialize())
            {
                LastError = "O NDI não inicializou neste processador.";
                return false;
            }
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            return false;
        }
        LastError = null;
        return true;
    }

    private static void Resolve(Assembly assembly)
    {
        try
        {
            NativeLibrary.SetDllImportResolver(assembly, (name, _, _) =>
                name.StartsWith("Processing.NDI.Lib", StringComparison.OrdinalIgnoreCase) ? _handle : IntPtr.Zero);
        }
        catch (InvalidOperationException) { /* a resolver is already set: the loaded module still answers by name */ }
    }
}
