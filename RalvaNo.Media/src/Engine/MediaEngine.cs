using System.IO;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

namespace RalvaNo.Media.Engine;

/// <summary>
/// Carrega as bibliotecas do FFmpeg (FFmpeg.AutoGen) da pasta do aplicativo, registra os
/// dispositivos e manda o log do FFmpeg para a pasta de logs.
/// </summary>
public static unsafe class MediaEngine
{
    private static readonly string[] Libraries = ["avcodec", "avformat", "avutil", "swscale", "swresample", "avdevice"];
    private static readonly object LogGate = new();
    // Kept in a static field: the native side holds only the function pointer.
    private static av_log_set_callback_callback? _logCallback;
    private static StreamWriter? _log;
    private static int _logLevel;

    /// <summary>Versão das bibliotecas carregadas; null antes de <see cref="Start"/>.</summary>
    public static string? FFmpegVersion { get; private set; }

    /// <summary>
    /// The folder holds the five libraries the decoders use and avdevice, which <see cref="Start"/>
    /// registers, as the Windows builds name them (avcodec-61.dll, …).
    /// </summary>
    public static bool FFmpegFolderLooksValid(string? dir)
    {
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) return false;
        return Libraries.All(name => Directory.EnumerateFiles(dir, name + "-*.dll").Any());
    }

    public static void Start(string ffmpegDir, string logsDir, bool verbose)
    {
        ffmpeg.RootPath = ffmpegDir;
        DynamicallyLoadedBindings.Initialize();
        FFmpegVersion = ffmpeg.av_version_info();
        ffmpeg.avdevice_register_all();

        Directory.CreateDirectory(logsDir);
        lock (LogGate)
        {
            _log?.Dispose();
            _log = new StreamWriter(new FileStream(Path.Combine(logsDir, "ffmpeg.log"), FileMode.Append,
                FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
            _log.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} FFmpeg {FFmpegVersion} ({ffmpegDir})");
        }
        _logLevel = verbose ? ffmpeg.AV_LOG_VERBOSE : ffmpeg.AV_LOG_WARNING;
        ffmpeg.av_log_set_level(_logLevel);
        _logCallback = OnLog;
        ffmpeg.av_log_set_callback(_logCallback);
    }

    private static void OnLog(void* avcl, int level, string format, byte* args)
    {
        if (level > _logLevel) return;
        const int size = 1024;
        var line = stackalloc byte[size];
        var prefix = 1;
        ffmpeg.av_log_format_line(avcl, level, format, args, line, size, &prefix);
        var text = Marshal.PtrToStringUTF8((IntPtr)line)?.TrimEnd();
        if (string.IsNullOrEmpty(text)) return;
        lock (LogGate)
        {
            try { _log?.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {text}"); }
            catch { /* o log nunca derruba o decode */ }
        }
    }
}
