using System.IO;
using RalvaNo.Core;

namespace RalvaNo.App.Services;

/// <summary>Pastas e identidade do app: dados por usuário em LocalApplicationData, FFmpeg ao lado do programa.</summary>
public static class AppPaths
{
    public const string ProductName = Branding.ProductName;

    public static string DataDir { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProductName);
    public static string LogsDir { get; } = Path.Combine(DataDir, "logs");
    public static string ThumbnailsDir { get; } = Path.Combine(DataDir, "thumbnails");
    public static string SyncStorePath { get; } = Path.Combine(DataDir, "sync.json");
    public static string LicensePath { get; } = Path.Combine(DataDir, "license.json");

    /// <summary>DLLs do FFmpeg (tools\get-ffmpeg.ps1 baixa para cá), na pasta do executável.</summary>
    public static string FFmpegDir { get; } = Path.Combine(AppContext.BaseDirectory, "ffmpeg");

    /// <summary>Major.Minor.Build do assembly do app, e.g. "1.4.2".</summary>
    public static string AppVersion { get; } = typeof(AppPaths).Assembly.GetName().Version is { } v
        ? $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}"
        : "0.0.0";

    public static void EnsureCreated()
    {
        Directory.CreateDirectory(DataDir);
        Directory.CreateDirectory(LogsDir);
        Directory.CreateDirectory(ThumbnailsDir);
    }
}
