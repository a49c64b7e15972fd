using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Text;
using RalvaNo.Core.Models;
using RalvaNo.Media.Compose;

namespace RalvaNo.Media.Streaming;

/// <summary>Um relatório do <c>-progress</c> do ffmpeg.</summary>
public sealed record FfmpegProgress(TimeSpan Elapsed, string Bitrate, long DroppedFrames);

/// <summary>
/// Uma gravação ou um stream: o ffmpeg recebe o NV12 do compositor e o s16le de um bus por dois
/// pipes nomeados e grava o arquivo ou envia para o RTMP. Um codificador de hardware que o ffmpeg
/// recusa ao abrir leva à próxima tentativa, até o x264.
/// </summary>
public sealed class FfmpegSession : IDisposable
{
    private const int TailLines = 40;
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private readonly string _ffmpeg;
    private readonly EncodeJob _job;
    private readonly Queue<string> _tail = new();
    private readonly StringBuilder _attempts = new();
    private readonly Dictionary<string, string> _block = new();
    private Process? _process;
    private NamedPipeServerStream? _videoPipe, _audioPipe;
    private IDisposable? _video, _audio;
    private TaskCompletionSource<bool> _confirmed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private TaskCompletionSource<int> _exited = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private volatile bool _started, _stopping;

    public FfmpegSession(string ffmpeg, EncodeJob job)
    {
        _ffmpeg = ffmpeg;
        _job = job;
        EncoderUsed = job.Encoder == VideoEncoder.Auto ? VideoEncoder.X264 : job.Encoder;
    }

    public event Action<FfmpegProgress>? Progress;
    /// <summary>O ffmpeg saiu sozinho depois de começar: (código de saída, fim do log).</summary>
    public event Action<int, string>? Failed;

    public VideoEncoder EncoderUsed { get; private set; }
    /// <summary>O codificador pedido não abriu e a sessão caiu no x264.</summary>
    public bool EncoderFellBack { get; private set; }
    /// <summary>Cada tentativa recusada, com o motivo do ffmpeg.</summary>
    public string AttemptLog => _attempts.ToString();
    public string CommandLine { get; private set; } = string.Empty;
    public string StderrTail { get { lock (_tail) return string.Join("\n", _tail); } }

    /// <summary>
    /// Sobe o ffmpeg e só volta quando ele confirmou que está codificando; lança com o log do
    /// ffmpeg quando não consegue.
    /// </summary>
    public async Task StartAsync()
    {
        var candidates = Candidates(_job.Encoder);
        foreach (var encoder in candidates)
        {
            var refused = await TryLaunchAsync(encoder);
            if (refused is null)
            {
                EncoderUsed = encoder;
                EncoderFellBack = encoder != candidates[0] && encoder == VideoEncoder.X264;
                _started = true;
                return;
            }
            _attempts.AppendLine($"{EncoderCodec(encoder)}: {refused}");
        }
        throw new InvalidOperationException("Nenhum codificador abriu.\n" + AttemptLog);
    }

    /// <returns>null when ffmpeg is encoding; the refusal text when the encoder did not open.</returns>
    private async Task<string?> TryLaunchAsync(VideoEncoder encoder)
    {
        Release(kill: true);
        lock (_tail) _tail.Clear();
        _block.Clear();
        _confirmed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        _exited = new(TaskCreationOptions.RunContinuationsAsynchronously);

        var id = Guid.NewGuid().ToString("N")[..12];
        var frameBytes = Math.Max(1 << 16, _job.FrameWidth * _job.FrameHeight * 3 / 2);
        _videoPipe = new NamedPipeServerStream("ralvano-v-" + id, PipeDirection.Out, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous, 0, frameBytes);
        if (_job.CaptureAudio)
            _audioPipe = new NamedPipeServerStream("ralvano-a-" + id, PipeDirection.Out, 1, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous, 0, 1 << 16);

        var args = BuildArguments(_job, encoder, PipePath("ralvano-v-" + id), _job.CaptureAudio ? PipePath("ralvano-a-" + id) : null);
        CommandLine = FormatCommandLine(_ffmpeg, args);
        var psi = new ProcessStartInfo(_ffmpeg)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        var process = new Process { StartInfo = psi, EnableRaisingEvents = true };
        var exited = _exited;
        process.OutputDataReceived += (_, e) => { if (e.Data != null) OnProgressLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) AddTail(e.Data); };
        process.Exited += (_, _) => OnExited(process, exited);
        process.Start();
        _process = process;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        // ffmpeg opens the inputs in order: the video pipe first, then the audio one. Video is
        // already flowing while ffmpeg opens the audio, so the audio starts with that much silence.
        var clock = Stopwatch.StartNew();
        if (!await Connect(_videoPipe)) return Refusal(encoder);
        _video = _job.VideoSource?.Invoke(_videoPipe, Step(_job));
        if (_audioPipe != null)
        {
            if (!await Connect(_audioPipe)) return Refusal(encoder);
            _audio = _job.AudioSource?.Invoke(_audioPipe, clock.Elapsed.TotalSeconds);
        }

        var done = await Task.WhenAny(_confirmed.Task, _exited.Task, Task.Delay(TimeSpan.FromSeconds(20)));
        if (done == _confirmed.Task) return null;
        if (done == _exited.Task) return Refusal(encoder);
        Release(kill: true);
        throw new TimeoutException("O ffmpeg não começou a codificar em 20 s.\n" + StderrTail);
    }

    private async Task<bool> Connect(NamedPipeServerStream pipe)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        var connect = pipe.WaitForConnectionAsync(cts.Token);
        var done = await Task.WhenAny(connect, _exited.Task);
        if (done == connect && connect.IsCompletedSuccessfully) return true;
        cts.Cancel();
        try { await connect; } catch { }
        if (_exited.Task.IsCompleted) return false;
        Release(kill: true);
        throw new TimeoutException("O ffmpeg não abriu a entrada.\n" + StderrTail);
    }

    /// <summary>ffmpeg left before encoding: a refused hardware encoder goes on to the next one, anything else throws.</summary>
    private string Refusal(VideoEncoder encoder)
    {
        var code = _exited.Task.IsCompleted ? _exited.Task.Result : -1;
        // ffmpeg has exited; the wait drains the last stderr lines, which Exited can run ahead of.
        try { _process?.WaitForExit(); } catch { }
        var err = StderrTail;
        Release(kill: true);
        if (encoder != VideoEncoder.X264 && IsEncoderRefusal(err, encoder))
            return string.IsNullOrWhiteSpace(err) ? $"código {code}" : err;
        throw new InvalidOperationException(string.IsNullOrWhiteSpace(err) ? $"O ffmpeg saiu com código {code}." : err);
    }

    private void OnExited(Process process, TaskCompletionSource<int> exited)
    {
        int code;
        try { code = process.ExitCode; } catch { code = -1; }
        exited.TrySetResult(code);
        if (!ReferenceEquals(process, _process) || !_started || _stopping) return;
        try { process.WaitForExit(); } catch { }
        Failed?.Invoke(code, StderrTail);
    }

    private void AddTail(string line)
    {
        lock (_tail)
        {
            _tail.Enqueue(line);
            while (_tail.Count > TailLines) _tail.Dequeue();
        }
    }

    private void OnProgressLine(string line)
    {
        var p = ReadProgress(_block, line);
        if (p is null) return;
        var feederDrops = (_video as RawVideoFeeder)?.FramesDropped ?? 0;
        if (!_started && p.Elapsed > TimeSpan.Zero) _confirmed.TrySetResult(true);
        if (!_started) return;
        Progress?.Invoke(p with { DroppedFrames = p.DroppedFrames + feederDrops });
    }

    /// <summary>
    /// Fecha os pipes (fim da entrada): o ffmpeg termina o arquivo e sai. Passados 15 s, é
    /// encerrado à força.
    /// </summary>
    public async Task StopAsync()
    {
        _stopping = true;
        var process = _process;
        DisposeFeeds();
        if (process is null) return;
        var exited = _exited.Task;
        if (await Task.WhenAny(exited, Task.Delay(TimeSpan.FromSeconds(15))) != exited)
            try { process.Kill(entireProcessTree: true); } catch { }
    }

    public void Dispose()
    {
        _stopping = true;
        Release(kill: true);
    }

    private void DisposeFeeds()
    {
        try { _video?.Dispose(); } catch { }
        try { _audio?.Dispose(); } catch { }
        try { _videoPipe?.Dispose(); } catch { }
        try { _audioPipe?.Dispose(); } catch { }
        _video = _audio = null;
        _videoPipe = _audioPipe = null;
    }

    private void Release(bool kill)
    {
        DisposeFeeds();
        var process = _process;
        _process = null;
        if (process is null) return;
        try { if (kill && !process.HasExited) process.Kill(entireProcessTree: true); } catch { }
        process.Dispose();
    }

    /// <summary>
    /// Roda uma codificação curta em segundo plano, para o driver do codificador já estar
    /// carregado quando a primeira sessão abrir.
    /// </summary>
    public static void WarmUp(string ffmpeg, VideoEncoder encoder) => Task.Run(() =>
    {
        try
        {
            var psi = new ProcessStartInfo(ffmpeg) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
            foreach (var a in (string[])["-hide_banner", "-nostdin", "-loglevel", "error", "-f", "lavfi", "-i", "color=c=black:s=640x360:r=30", "-frames:v", "15"])
                psi.ArgumentList.Add(a);
            foreach (var a in EncoderArguments(Candidates(encoder)[0], 2000, 30)) psi.ArgumentList.Add(a);
            foreach (var a in (string[])["-f", "null", "-"]) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            _ = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(20000)) p.Kill(entireProcessTree: true);
        }
        catch { /* sem aquecimento a primeira sessão só demora mais */ }
    });

    // ------------------------------------------------------------------ sem Windows

    /// <summary>Codificadores a tentar, em ordem: o pedido e, se for de hardware, o x264 depois.</summary>
    public static IReadOnlyList<VideoEncoder> Candidates(VideoEncoder requested) => requested switch
    {
        VideoEncoder.Auto => [VideoEncoder.Nvenc, VideoEncoder.Qsv, VideoEncoder.Amf, VideoEncoder.X264],
        VideoEncoder.X264 => [VideoEncoder.X264],
        _ => [requested, VideoEncoder.X264],
    };

    /// <summary>O log diz que o codificador não abriu (driver, placa ou sessão ausentes).</summary>
    public static bool IsEncoderRefusal(string stderr, VideoEncoder encoder)
        => stderr.Contains(EncoderCodec(encoder), StringComparison.OrdinalIgnoreCase)
           || stderr.Contains("encoder", StringComparison.OrdinalIgnoreCase);

    public static string EncoderCodec(VideoEncoder encoder) => encoder switch
    {
        VideoEncoder.Nvenc => "h264_nvenc",
        VideoEncoder.Amf => "h264_amf",
        VideoEncoder.Qsv => "h264_qsv",
        _ => "libx264",
    };

    /// <summary>1 quadro do compositor em cada N, para chegar perto do fps de saída.</summary>
    public static int Step(EncodeJob job)
        => job.Fps > 0 && job.FrameRate > job.Fps ? Math.Max(1, (int)Math.Round(job.FrameRate / job.Fps)) : 1;

    /// <summary>Os argumentos do ffmpeg para o job, com as entradas nos caminhos dados.</summary>
    public static List<string> BuildArguments(EncodeJob job, VideoEncoder encoder, string videoInput, string? audioInput)
    {
        var step = Step(job);
        var inRate = (job.FrameRate > 0 ? job.FrameRate : 30) / step;
        var outRate = job.Fps > 0 ? job.Fps : inRate;
        var matrix = job.ColorMatrix == 1 ? "bt709" : "smpte170m";
        var a = new List<string>
        {
            "-hide_banner", "-nostdin", "-loglevel", "warning", "-nostats", "-progress", "pipe:1",
            "-thread_queue_size", "512", "-f", "rawvideo", "-pix_fmt", "nv12",
            "-video_size", $"{job.FrameWidth}x{job.FrameHeight}", "-framerate", inRate.ToString("0.###", Inv), "-i", videoInput,
        };
        if (audioInput != null)
            a.AddRange(["-thread_queue_size", "512", "-f", "s16le", "-ar", "48000", "-ac", "2", "-i", audioInput]);
        a.AddRange(["-map", "0:v:0"]);
        if (audioInput != null) a.AddRange(["-map", "1:a:0"]);
        if (job.OutWidth > 0 && job.OutHeight > 0 && (job.OutWidth != job.FrameWidth || job.OutHeight != job.FrameHeight))
            a.AddRange(["-vf", $"scale={job.OutWidth}:{job.OutHeight}:in_color_matrix={(job.ColorMatrix == 1 ? "bt709" : "bt601")}:out_color_matrix={(job.ColorMatrix == 1 ? "bt709" : "bt601")}"]);
        // 29.97 against 30 is the same rate: no frame is duplicated for it.
        if (Math.Abs(outRate - inRate) > 0.1) a.AddRange(["-r", outRate.ToString("0.###", Inv)]);
        a.AddRange(EncoderArguments(encoder, job.VideoBitrateKbps, outRate));
        a.AddRange(["-colorspace", matrix, "-color_primaries", job.ColorMatrix == 1 ? "bt709" : "smpte170m",
            "-color_trc", job.ColorMatrix == 1 ? "bt709" : "smpte170m", "-color_range", "tv"]);
        if (audioInput != null)
            a.AddRange(["-c:a", "aac", "-b:a", $"{Math.Max(32, job.AudioBitrateKbps)}k", "-ar", "48000", "-ac", "2"]);
        else a.Add("-an");
        if (job.IsNetworkTarget)
        {
            if (!string.IsNullOrWhiteSpace(job.LocalAddress)) a.AddRange(["-local_addr", job.LocalAddress!]);
            a.AddRange(["-f", "flv", "-flvflags", "no_duration_filesize"]);
        }
        else a.AddRange(["-movflags", "+faststart"]);
        a.Add(job.Target);
        return a;
    }

    /// <summary>Codificador e controle de taxa: CBR no bitrate pedido, um quadro-chave a cada 2 s.</summary>
    public static List<string> EncoderArguments(VideoEncoder encoder, int kbps, double fps)
    {
        var a = encoder switch
        {
            VideoEncoder.Nvenc => new List<string> { "-c:v", "h264_nvenc", "-preset", "p4", "-tune", "ll", "-rc", "cbr" },
            VideoEncoder.Amf => ["-c:v", "h264_amf", "-usage", "lowlatency", "-rc", "cbr"],
            VideoEncoder.Qsv => ["-c:v", "h264_qsv", "-preset", "veryfast"],
            _ => ["-c:v", "libx264", "-preset", "veryfast", "-profile:v", "high"],
        };
        kbps = Math.Max(100, kbps);
        a.AddRange(["-b:v", $"{kbps}k", "-maxrate", $"{kbps}k", "-bufsize", $"{kbps * 2}k",
            "-g", Math.Max(1, (int)Math.Round(fps * 2)).ToString(Inv)]);
        return a;
    }

    /// <summary>
    /// Junta as linhas chave=valor do <c>-progress</c>; na linha <c>progress=</c> que fecha o
    /// bloco devolve o relatório.
    /// </summary>
    public static FfmpegProgress? ReadProgress(Dictionary<string, string> block, string line)
    {
        var eq = line.IndexOf('=');
        if (eq <= 0) return null;
        var key = line[..eq].Trim();
        var value = line[(eq + 1)..].Trim();
        if (key != "progress") { block[key] = value; return null; }
        var us = block.TryGetValue("out_time_us", out var t) && long.TryParse(t, NumberStyles.Integer, Inv, out var v) ? Math.Max(0, v) : 0;
        var bitrate = block.TryGetValue("bitrate", out var b) && double.TryParse(b.Replace("kbits/s", ""), NumberStyles.Float, Inv, out var kb)
            ? $"{kb:0} kbps" : "—";
        var dropped = block.TryGetValue("drop_frames", out var d) && long.TryParse(d, NumberStyles.Integer, Inv, out var n) ? n : 0;
        block.Clear();
        return new FfmpegProgress(TimeSpan.FromTicks(us * 10), bitrate, dropped);
    }

    public static string FormatCommandLine(string ffmpeg, IEnumerable<string> args)
        => string.Join(" ", new[] { ffmpeg }.Concat(args).Select(s => s.Length == 0 || s.Any(char.IsWhiteSpace) ? "\"" + s + "\"" : s));

    private static string PipePath(string name) => @"\\.\pipe\" + name;
}
