using RalvaNo.Core.Models;

namespace RalvaNo.Core.Timers;

/// <summary>
/// Temporizador do evento: contador regressivo, cronômetro ou relógio da máquina.
/// </summary>
public sealed partial class EventTimer
{
    private readonly TimeProvider _time;

    /// <summary>
    /// Elapsed is _accumulated plus the time since _runningSince; a null _runningSince means
    /// paused.
    /// </summary>
    private TimeSpan _accumulated;
    private DateTimeOffset? _runningSince;
    /// <summary>
    /// Keeps ReachedZero to one firing until a reset, adjust or restore clears it.
    /// </summary>
    private bool _reachedZero;

    public EventTimer(TimeProvider? timeProvider = null) => _time = timeProvider ?? TimeProvider.System;

    public TimerMode Mode { get; set; }

    public TimeSpan CountdownFrom { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>Disparado pelo <see cref="Tick"/> uma única vez ao bater zero.</summary>
    public event Action? ReachedZero;

    /// <summary>Tempo decorrido, independentemente do modo.</summary>
    public TimeSpan Elapsed => _accumulated + (_runningSince is { } since ? _time.GetUtcNow() - since : TimeSpan.Zero);

    /// <summary>O que o painel mostra: regressivo, crescente ou o relógio da máquina.</summary>
    public TimeSpan Current => Mode switch
    {
        TimerMode.Countdown => CountdownFrom - Elapsed is var remaining && remaining < TimeSpan.Zero ? TimeSpan.Zero : remaining,
        TimerMode.CountUp => Elapsed,
        _ => _time.GetLocalNow().TimeOfDay,
    };

    public bool IsOver => Mode == TimerMode.Countdown && Elapsed >= CountdownFrom;

    public void Start()
    {
        if (_runningSince is not null) return;
        // Restarting a countdown that has already finished begins again from the full
        // CountdownFrom instead of staying at zero.
        if (Mode == TimerMode.Countdown && IsOver)
            Reset();
        _runningSince = _time.GetUtcNow();
    }

    public void Pause()
    {
        if (_runningSince is not null)
        {
            // Folds the running span into the total, so 30 s accumulated plus a 10 s run gives 40
            // s.
            _accumulated += _time.GetUtcNow() - _runningSince.Value;
            _runningSince = null;
        }
    }

    public void Toggle()
    {
        if (IsRunning) Pause(); else Start();
    }

    public void Reset()
    {
        _accumulated = TimeSpan.Zero;
        _runningSince = null;
        _reachedZero = false;
    }

    /// <summary>
    /// Retoma um tempo decorrido conhecido, parado ou correndo.
    /// </summary>
    public void Restore(TimeSpan elapsed, bool running)
    {
        // Negative values clamp to zero. A running restore counts from now, on top of the given
        // elapsed time.
        _accumulated = elapsed < TimeSpan.Zero ? TimeSpan.Zero : elapsed;
        _runningSince = running ? _time.GetUtcNow() : null;
        // The flag stays set when the restored time is already past the end, so restoring a
        // finished countdown does not fire again.
        if (!IsOver)
            _reachedZero = false;
    }

    /// <summary>Ajusta a duração do contador; o zero é o mínimo.</summary>
    public void Adjust(TimeSpan delta)
    {
        // Shrinking the duration below the elapsed time makes the next Tick fire, because the flag
        // is cleared.
        CountdownFrom += delta;
        if (CountdownFrom < TimeSpan.Zero) CountdownFrom = TimeSpan.Zero;
        _reachedZero = false;
    }

    /// <summary>
    /// Dispara <see cref="ReachedZero"/> uma única vez quando o contador em andamento chega a zero.
    /// </summary>
    public void Tick()
    {
        if (_reachedZero || Mode != TimerMode.Countdown || !IsRunning) return;

        if (IsOver)
        {
            // Set before invoking, so a handler that calls Tick cannot fire the event twice.
            _reachedZero = true;
            ReachedZero?.Invoke();
        }
    }
}

/// <summary>
/// Vínculos de timer entre camadas: uma camada pode seguir o tempo de outra camada.
/// </summary>
public sealed class TimerLinks
{
    private readonly Dictionary<Guid, Entry> _byId = [];

    public TimerLinks(IEnumerable<MediaItem> items)
    {
        var all = new List<Entry>();

        foreach (var item in items)
        {
            if (item.Kind != MediaKind.Composite)
                continue;

            foreach (var layer in item.Layers)
            {
                if (!layer.IsTimer) continue;

                var entry = new Entry(layer, item);
                all.Add(entry);
                // On a duplicate layer id, Find keeps the first entry while All keeps every one.
                _byId.TryAdd(layer.Id, entry);
            }
        }

        All = all;
    }

    public IReadOnlyList<Entry> All { get; }

    public static TimerLinks Empty { get; } = new([]);

    public Entry? Find(Guid layerId) => _byId.GetValueOrDefault(layerId);

    /// <summary>
    /// Camada de timer e a mídia composta que a contém.
    /// </summary>
    public sealed record Entry(CompositeLayer Layer, MediaItem Owner)
    {
        public string Label => Layer.Name + " · " + Owner.Name;
    }

    /// <summary>Quem é a camada de topo do encadeamento desta camada; a própria camada, se o encadeamento volta a ela.</summary>
    public CompositeLayer Root(CompositeLayer layer)
    {
        var seen = new HashSet<Guid> { layer.Id };
        var current = layer;

        // Follows the links upward. A link to an unknown layer stops at the last known layer, and
        // a cycle returns the starting layer.
        while (current.TimerLinkId is { } id)
        {
            if (!_byId.TryGetValue(id, out var t))
                return current;

            if (!seen.Add(id))
                return layer;

            current = t.Layer;
        }

        return current;
    }

    /// <summary>
    /// Verdadeiro quando a camada é a de topo do próprio encadeamento.
    /// </summary>
    public bool HasOwnTimer(CompositeLayer layer) => ReferenceEquals(Root(layer), layer);

    /// <summary>
    /// Timers de outras mídias que podem ser escolhidos como vínculo, mais o vínculo atual.
    /// </summary>
    public IReadOnlyList<Entry> Choices(Guid ownerId, Guid? current = null) =>
        All.Where(e => e.Owner.Id != ownerId && (HasOwnTimer(e.Layer) || e.Layer.Id == current)).ToList();

    /// <summary>
    /// Nomes das outras mídias cujas camadas seguem o tempo desta camada de topo.
    /// </summary>
    public IReadOnlyList<string> SharedWith(CompositeLayer root)
    {
        // If root is not registered, owner is null and no entry is excluded by owner.
        var owner = Find(root.Id)?.Owner;
        return All
            .Where(e => !ReferenceEquals(e.Owner, owner) && !ReferenceEquals(e.Layer, root) && Root(e.Layer).Id == root.Id)
            .Select(e => e.Owner.Name)
            .Distinct()
            .ToList();
    }
}
