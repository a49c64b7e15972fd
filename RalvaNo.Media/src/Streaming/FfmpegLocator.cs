using System.IO;

namespace RalvaNo.Media.Streaming;

/// <summary>
/// Acha o executável do ffmpeg que acompanha o aplicativo: só na pasta dada (ou no seu
/// <c>bin</c>), nunca no PATH, para a gravação usar sempre a mesma versão.
/// </summary>
public static class FfmpegLocator
{
    private static readonly string[] Names = ["ffmpeg.exe", "ffmpeg"];

    public static string? Find(string? dir)
    {
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) return null;
        foreach (var folder in new[] { dir, Path.Combine(dir, "bin") })
            foreach (var name in Names)
            {
                var path = Path.Combine(folder, name);
                if (File.Exists(path)) return Path.GetFullPath(path);
            }
        return null;
    }
}
