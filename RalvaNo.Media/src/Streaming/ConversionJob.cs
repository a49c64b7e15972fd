using System.Diagnostics;
using System.Globalization;
using System.IO;
using RalvaNo.Core.Models;

namespace RalvaNo.Media.Streaming;

/// <summary>
/// Uma conversão do <see cref="ConversionPlan"/> pelo executável do ffmpeg. O progresso chega
/// como fração da duração; <see cref="Done"/> leva null no sucesso, "" no cancelamento e o erro
/// do ffmpeg na falha. O arquivo incompleto é apagado.
/// </summary>
public sealed class ConversionJob
{
    private readonly ConversionPlan _plan;
    private readonly double _duration;
    private readonly Queue<string> _errors = new();
    private Process? _process;
    private volatile bool _cancelled;
    private double _reported = -1;

    public ConversionJob(ConversionPlan plan, double durationSeconds)
    {
        _plan = plan;
        _duration = durationSeconds;
    }

    public event Action<double>? Progress;
    public event Action<string?>? Done;

    public void Start(string ffmpeg, string input, IEnumerable<string> extraArgs)
    {
        var psi = new ProcessStartInfo(ffmpeg)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var a in _plan.Arguments(input, _plan.Target, extraArgs)) psi.ArgumentList.Add(a);
        var process = new Process { StartInfo = psi };
        process.OutputDataReceived += (_, e) => { if (e.Data != null) OnLine(e.Data); };
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            lock (_errors) { _errors.Enqueue(e.Data); while (_errors.Count > 20) _errors.Dequeue(); }
            OnLine(e.Data);
        };
        process.Start();
        // Abaixo do normal, como a janela de conversão avisa: o programa no ar vem antes. Um
        // ffmpeg que já saiu não tem mais prioridade a mudar.
        try { process.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }
        _process = process;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        _ = Task.Run(() => Finish(process));
    }

    /// <summary>Para o ffmpeg; o <see cref="Done"/> chega com "".</summary>
    public void Cancel()
    {
        _cancelled = true;
        try { _process?.Kill(entireProcessTree: true); } catch { }
    }

    private void OnLine(string line)
    {
        if (ParseProgress(line, _duration) is not { } p) return;
        // Whole percents only: the UI shows no more than that.
        if (p - _reported < 0.01 && p < 1) return;
        _reported = p;
        Progress?.Invoke(p);
    }

    private void Finish(Process process)
    {
        process.WaitForExit();
        var code = process.ExitCode;
        process.Dispose();
        string? error = null;
        if (_cancelled) error = string.Empty;
        else if (code != 0)
            lock (_errors) error = _errors.Count > 0 ? string.Join("\n", _errors) : $"O ffmpeg saiu com código {code}.";
        if (error != null)
            try { if (File.Exists(_plan.Target)) File.Delete(_plan.Target); } catch { /* fica para o usuário apagar */ }
        Done?.Invoke(error);
    }

    /// <summary>
    /// A fração já convertida numa linha do ffmpeg: <c>out_time_us</c>/<c>out_time_ms</c> (os
    /// dois em microssegundos), <c>out_time</c>, o <c>time=</c> do stderr, ou 1 em
    /// <c>progress=end</c>. Null quando a linha não diz o tempo ou a duração é desconhecida.
    /// </summary>
    public static double? ParseProgress(string line, double durationSeconds)
    {
        if (!(durationSeconds > 0)) return null;
        line = line.Trim();
        if (line == "progress=end") return 1;
        double? seconds = null;
        if ((line.StartsWith("out_time_us=") || line.StartsWith("out_time_ms="))
            && long.TryParse(line[12..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var us))
            seconds = us / 1_000_000d;
        else if (line.StartsWith("out_time=")) seconds = Clock(line[9..]);
        else if (line.IndexOf("time=", StringComparison.Ordinal) is var i and >= 0)
            seconds = Clock(line[(i + 5)..].Split(' ')[0]);
        return seconds is { } s ? Math.Clamp(s / durationSeconds, 0, 1) : null;
    }

    private static double? Clock(string text)
        => TimeSpan.TryParse(text.Trim(), CultureInfo.InvariantCulture, out var t) ? t.TotalSeconds : null;
}
