using System.Security.Cryptography;
using System.Text.Json;
using RalvaNo.Core.Models;

namespace RalvaNo.Core.Sync;

/// <summary>Projeção local→remoto dos campos específicos de cada máquina num projeto compartilhado:
/// caminho da mídia de um item ou camada, dispositivo de saída do áudio de uma entrada e caminho da
/// mídia de espera.</summary>
public interface IOutboundMap
{
    /// <summary>Caminho enviado ao parceiro para a mídia de <paramref name="itemId"/> + <paramref name="layerId"/>
    /// (<paramref name="layerId"/> nulo = item principal), dado o caminho local.</summary>
    string ItemValue(Guid itemId, Guid? layerId, string localValue);

    /// <summary>
    /// Path of the waiting-screen media sent to the partner, given the local path.
    /// </summary>
    string WaitScreen(string localPath);

    /// <summary>Dispositivo de saída do áudio de uma entrada do motor, dado o dispositivo local.</summary>
    string AudioInput(Guid inputId, string localDevice);
}

/// <summary>Mapa identidade: nenhum dado muda, devolve o próprio caminho local.</summary>
public sealed class IdentityMap : IOutboundMap
{
    public static readonly IdentityMap Instance = new();
    public string ItemValue(Guid itemId, Guid? layerId, string localValue) => localValue;
    public string WaitScreen(string localPath) => localPath;
    public string AudioInput(Guid inputId, string localDevice) => localDevice;
}

/// <summary>Uma entrada da memória de projeção: qual é o caminho remoto e qual é o local equivalente
/// para uma chave lógica (<c>"item|{itemId:N}|{layerId:N}"</c>, <c>"wait"</c> ou <c>"audio|{inputId:N}"</c>).</summary>
public sealed class ProjectionEntry
{
    public string Scope { get; set; } = string.Empty;
    public string Remote { get; set; } = string.Empty;
    public string Local { get; set; } = string.Empty;
}

/// <summary>Memória das projeções aprendidas (uma por escopo), segura entre threads; o dono persiste e
/// recarrega as entradas.</summary>
public sealed class ProjectionMemory : IOutboundMap
{
    /// <summary>
    /// Ordinal keys, so scope strings must match exactly, including the case of the hex GUID
    /// digits.
    /// </summary>
    private readonly Dictionary<string, ProjectionEntry> _entries = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    public const string WaitScope = "wait";
    public static string ItemScope(Guid itemId, Guid? layerId)
        => $"item|{itemId:N}|{layerId?.ToString("N")}";
    public static string AudioScope(Guid inputId) => $"audio|{inputId:N}";

    public void Record(string scope, string remote, string local)
    {
        lock (_gate)
            _entries[scope] = new ProjectionEntry { Scope = scope, Remote = remote, Local = local };
    }

    /// <summary>Snapshot das entradas (para persistência/diagnóstico), em ordem qualquer.</summary>
    public List<ProjectionEntry> Entries()
    {
        lock (_gate)
            return _entries.Values.Select(e => new ProjectionEntry { Scope = e.Scope, Remote = e.Remote, Local = e.Local }).ToList();
    }

    /// <summary>Substitui tudo pelo conteúdo de <paramref name="entries"/> (carregado do disco).</summary>
    public void Load(IEnumerable<ProjectionEntry> entries)
    {
        lock (_gate)
        {
            // Load stores the given instances themselves, not copies; later changes to them show
            // up here.
            _entries.Clear();
            foreach (var e in entries)
                _entries[e.Scope] = e;
        }
    }

    private string Map(string scope, string value)
    {
        lock (_gate)
            return _entries.TryGetValue(scope, out var e) && e.Local == value ? e.Remote : value;
    }

    public string ItemValue(Guid itemId, Guid? layerId, string localValue) => Map(ItemScope(itemId, layerId), localValue);
    public string WaitScreen(string localPath) => Map(WaitScope, localPath);
    public string AudioInput(Guid inputId, string localDevice) => Map(AudioScope(inputId), localDevice);
}

/// <summary>Visão de sync de um item de mídia.</summary>
public sealed class SyncItem
{
    public Guid Id { get; set; }
    public MediaKind Kind { get; set; }
    /// <summary>
    /// On the local side this is the machine's own path; remote paths come from IOutboundMap.
    /// </summary>
    public string Path { get; set; } = string.Empty;       // caminho relativo (em projetos compartilhados)
    public string Name { get; set; } = string.Empty;
    public TimeSpan Duration { get; set; }
    public long SizeBytes { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public double Fps { get; set; }
    public string Codec { get; set; } = string.Empty;
    public bool Loop { get; set; }
    public TimeSpan InPoint { get; set; }
    public TimeSpan OutPoint { get; set; }
    public int FadeInMs { get; set; }
    public int FadeOutMs { get; set; }
    public bool Collapsed { get; set; }                    // clipe recolhido na lista

    /// <summary>Próximo clipe encadeado, com a transição e o tempo até ele.</summary>
    public Guid? NextId { get; set; }
    public TransitionKind NextTransition { get; set; }
    public int NextAfterSeconds { get; set; }

    /// <summary>Camadas do clipe composto (só em <see cref="MediaKind.Composite"/>).</summary>
    public List<CompositeLayer>? Layers { get; set; }

    /// <summary>Corte/alargamento/rotação editado manualmente. Viaja junto para o slave renderizar a
    /// mesma cena.</summary>
    public InputGeometry? Geometry { get; set; }

    /// <summary>
    /// Layers and geometry are cloned so that the sync view and the model never share mutable
    /// objects.
    /// </summary>
    public static SyncItem From(MediaItem m) => new()
    {
        Id = m.Id, Kind = m.Kind, Path = m.Path, Name = m.Name, Duration = m.Duration, SizeBytes = m.SizeBytes,
        Width = m.Width, Height = m.Height, Fps = m.Fps, Codec = m.Codec, Loop = m.Loop, InPoint = m.InPoint, OutPoint = m.OutPoint,
        FadeInMs = m.FadeInMs, FadeOutMs = m.FadeOutMs, Collapsed = m.Collapsed,
        NextId = m.NextId, NextTransition = m.NextTransition, NextAfterSeconds = m.NextAfterSeconds,
        Layers = m.Kind == MediaKind.Composite ? m.Layers.Select(l => l.Clone()).ToList() : null,
        Geometry = m.Geometry == null ? null : SyncJson.Clone(m.Geometry),
    };

    public MediaItem ToMediaItem() => new()
    {
        Id = Id, Kind = Kind, Path = Path, Name = Name, Duration = Duration, SizeBytes = SizeBytes,
        Width = Width, Height = Height, Fps = Fps, Codec = Codec, Loop = Loop, InPoint = InPoint, OutPoint = OutPoint,
        FadeInMs = FadeInMs, FadeOutMs = FadeOutMs, Collapsed = Collapsed,
        NextId = NextId, NextTransition = NextTransition, NextAfterSeconds = NextAfterSeconds,
        Layers = (Layers ?? new List<CompositeLayer>()).Select(l => l.Clone()).ToList(),
        Geometry = Geometry == null ? null : SyncJson.Clone(Geometry),
    };

    /// <summary>
    /// Only these kinds have a file to copy; the other kinds have no media file behind them.
    /// </summary>
    public bool IsFileBacked => Kind is MediaKind.File or MediaKind.Image or MediaKind.Audio;
}
