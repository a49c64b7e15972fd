using System.Runtime.InteropServices;
using NewTek;
using NewTek.NDI;

namespace RalvaNo.Media.Ndi;

/// <summary>
/// As fontes NDI da rede num instante. Uma busca fica aberta entre as chamadas, então
/// <c>Snapshot(0)</c> devolve na hora o que já foi visto.
/// </summary>
public static class NdiDiscovery
{
    public readonly record struct Entry(string Name, string Url);

    private static readonly object Gate = new();
    private static IntPtr _finder;

    public static IReadOnlyList<Entry> Snapshot(int timeoutMs)
    {
        lock (Gate)
        {
            if (_finder == IntPtr.Zero)
            {
                _finder = CreateFinder();
                // The first answers take a moment to arrive on a fresh finder.
                timeoutMs = Math.Max(timeoutMs, 1000);
            }
            if (timeoutMs > 0) NDIlib.find_wait_for_sources(_finder, (uint)timeoutMs);
            return Read(_finder);
        }
    }

    /// <summary>Abre uma busca que vê também as fontes desta máquina; lança quando o NDI não a cria.</summary>
    internal static IntPtr CreateFinder()
    {
        var create = new NDIlib.find_create_t { show_local_sources = true };
        var finder = NDIlib.find_create_v2(ref create);
        if (finder == IntPtr.Zero) throw new InvalidOperationException("O NDI não criou a busca de fontes.");
        return finder;
    }

    /// <summary>Copia a lista da busca (o runtime só a garante até a próxima chamada).</summary>
    internal static List<Entry> Read(IntPtr finder)
    {
        uint count = 0;
        var array = NDIlib.find_get_current_sources(finder, ref count);
        var list = new List<Entry>((int)count);
        var size = Marshal.SizeOf<NDIlib.source_t>();
        for (var i = 0; i < count && array != IntPtr.Zero; i++)
        {
            var source = Marshal.PtrToStructure<NDIlib.source_t>(array + i * size);
            var name = UTF.Utf8ToString(source.p_ndi_name);
            if (!string.IsNullOrEmpty(name)) list.Add(new Entry(name, UTF.Utf8ToString(source.p_url_address) ?? string.Empty));
        }
        return list;
    }
}
