using System.Diagnostics;
using System.Runtime.InteropServices;

namespace RalvaNo.App.Services;

/// <summary>Uma leitura, em %: CPU e GPU do computador (null sem leitura) e a parte da CPU que é deste app.</summary>
public readonly record struct UsageSample(double? Cpu, double? Gpu, double App);

/// <summary>
/// Mede o uso a cada segundo numa thread do pool e avisa por <see cref="Sampled"/> (fora da UI).
/// CPU pelo GetSystemTimes, app pelo tempo de CPU do processo, GPU pelos contadores "GPU Engine"
/// do Windows (a soma de cada motor, o motor mais ocupado vale, como no Gerenciador de Tarefas).
/// </summary>
public sealed class SystemUsageSampler : IDisposable
{
    private static readonly TimeSpan Period = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan GpuRelist = TimeSpan.FromSeconds(10);

    private readonly object _gate = new();
    private readonly Timer _timer;
    private readonly Process _self = Process.GetCurrentProcess();
    private readonly Dictionary<string, PerformanceCounter> _gpu = new(StringComparer.Ordinal);
    private DateTime _gpuListed = DateTime.MinValue;
    private bool _gpuBroken, _disposed;
    private long _idle, _busy, _stamp;
    private TimeSpan _appCpu;

    public event Action<UsageSample>? Sampled;

    public SystemUsageSampler() => _timer = new Timer(_ => Tick());

    public void Start()
    {
        lock (_gate)
        {
            if (_disposed) return;
            // The first reads only set the baseline.
            ReadCpu();
            ReadApp();
            ReadGpu();
            _timer.Change(Period, Timeout.InfiniteTimeSpan);
        }
    }

    private void Tick()
    {
        UsageSample sample;
        lock (_gate)
        {
            if (_disposed) return;
            sample = new UsageSample(ReadCpu(), ReadGpu(), ReadApp());
        }
        try { Sampled?.Invoke(sample); }
        finally
        {
            // Re-armed only after a tick ends, so a slow counter read never overlaps the next one.
            lock (_gate) if (!_disposed) _timer.Change(Period, Timeout.InfiniteTimeSpan);
        }
    }

    private double? ReadCpu()
    {
        if (!GetSystemTimes(out var idle, out var kernel, out var user)) return null;
        double? percent = null;
        // Kernel time includes idle time.
        long busy = kernel + user - idle;
        long dIdle = idle - _idle, dBusy = busy - _busy;
        if (_busy != 0 && dIdle + dBusy > 0) percent = Math.Clamp(100.0 * dBusy / (dIdle + dBusy), 0, 100);
        (_idle, _busy) = (idle, busy);
        return percent;
    }

    private double ReadApp()
    {
        _self.Refresh();
        var cpu = _self.TotalProcessorTime;
        long now = Stopwatch.GetTimestamp();
        double wall = _stamp == 0 ? 0 : (now - _stamp) / (double)Stopwatch.Frequency;
        double percent = wall <= 0 ? 0 : Math.Clamp(100.0 * (cpu - _appCpu).TotalSeconds / (wall * Environment.ProcessorCount), 0, 100);
        (_appCpu, _stamp) = (cpu, now);
        return percent;
    }

    private double? ReadGpu()
    {
        if (_gpuBroken) return null;
        try
        {
            if (DateTime.UtcNow - _gpuListed > GpuRelist)
            {
                // Instances come and go with the processes that use the GPU.
                var names = new HashSet<string>(new PerformanceCounterCategory("GPU Engine").GetInstanceNames(), StringComparer.Ordinal);
                foreach (var gone in _gpu.Keys.Where(k => !names.Contains(k)).ToList())
                {
                    _gpu[gone].Dispose();
                    _gpu.Remove(gone);
                }
                foreach (var name in names.Where(n => !_gpu.ContainsKey(n)))
                {
                    var counter = new PerformanceCounter("GPU Engine", "Utilization Percentage", name, true);
                    counter.NextValue(); // the first read of a rate counter is always 0
                    _gpu[name] = counter;
                }
                _gpuListed = DateTime.UtcNow;
            }
            // pid_1234_luid_0x…_phys_0_eng_3_engtype_3D: everything from "_luid_" on names one engine.
            var engines = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (var (name, counter) in _gpu)
            {
                float value;
                try { value = counter.NextValue(); }
                catch (InvalidOperationException) { continue; } // the process ended before the next relist
                int at = name.IndexOf("_luid_", StringComparison.Ordinal);
                var engine = at < 0 ? name : name[at..];
                engines[engine] = engines.GetValueOrDefault(engine) + value;
            }
            return engines.Count == 0 ? null : Math.Clamp(engines.Values.Max(), 0, 100);
        }
        catch
        {
            // No "GPU Engine" category (old Windows, no WDDM 2 driver): GPU shows as unavailable.
            _gpuBroken = true;
            DisposeCounters();
            return null;
        }
    }

    private void DisposeCounters()
    {
        foreach (var c in _gpu.Values) c.Dispose();
        _gpu.Clear();
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _timer.Dispose();
            DisposeCounters();
            _self.Dispose();
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);
}
