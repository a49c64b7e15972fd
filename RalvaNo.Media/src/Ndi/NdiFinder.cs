using NewTek;

namespace RalvaNo.Media.Ndi;

/// <summary>
/// Busca de fontes NDI para uma janela: a lista se atualiza sozinha num thread e
/// <see cref="SourceDiscovered"/> avisa cada nome novo (fora do thread da UI).
/// </summary>
public sealed class NdiFinder : IDisposable
{
    private readonly object _gate = new();
    private readonly Thread _thread;
    private IntPtr _instance;
    private volatile bool _running = true;
    private IReadOnlyList<string> _sources = [];

    public NdiFinder()
    {
        if (!NdiRuntime.IsAvailable) throw new InvalidOperationException("Instale o NDI Runtime (ndi.video/tools) para usar fontes NDI.");
        _instance = NdiDiscovery.CreateFinder();
        _thread = new Thread(Run) { IsBackground = true, Name = "RalvaNo NDI finder" };
        _thread.Start();
    }

    public event Action<string>? SourceDiscovered;

    /// <summary>Os nomes vistos até agora, em ordem alfabética.</summary>
    public IReadOnlyList<string> Sources { get { lock (_gate) return _sources; } }

    /// <summary>Relê a lista da busca agora.</summary>
    public void Refresh()
    {
        List<string> added;
        lock (_gate)
        {
            if (_instance == IntPtr.Zero) return;
            var names = NdiDiscovery.Read(_instance).Select(e => e.Name)
                .Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToList();
            added = names.Except(_sources, StringComparer.OrdinalIgnoreCase).ToList();
            _sources = names;
        }
        foreach (var name in added) SourceDiscovered?.Invoke(name);
    }

    private void Run()
    {
        while (_running)
        {
            IntPtr instance;
            lock (_gate) instance = _instance;
            if (instance == IntPtr.Zero) return;
            // True when the list changed during the wait.
            if (NDIlib.find_wait_for_sources(instance, 1000) && _running) Refresh();
        }
    }

    public void Dispose()
    {
        _running = false;
        // The wait above returns within a second; the finder is destroyed once it is out of it.
        _thread.Join(2000);
        lock (_gate)
        {
            if (_instance != IntPtr.Zero) NDIlib.find_destroy(_instance);
            _instance = IntPtr.Zero;
        }
    }
}
