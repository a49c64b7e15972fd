using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;

namespace RalvaNo.App.Services;

/// <summary>Uma versão nova anunciada pelo servidor.</summary>
public sealed class UpdateInfo
{
    public string Version { get; set; } = string.Empty;
    public string? Notes { get; set; }
    /// <summary>Instalador: absoluto, ou relativo ao servidor.</summary>
    public string Url { get; set; } = string.Empty;
}

/// <summary>Verifica, baixa e abre o instalador de uma versão nova.</summary>
public static class UpdateService
{
    private static readonly HttpClient Check = ServerConnection.CreateClient(TimeSpan.FromSeconds(20));
    private static readonly HttpClient Download = ServerConnection.CreateClient(TimeSpan.FromHours(1));

    /// <summary>A versão anunciada, só se for mais nova que a deste app; null se não houver.</summary>
    public static async Task<UpdateInfo?> CheckAsync(string serverUrl)
    {
        var base_ = serverUrl?.Trim().TrimEnd('/');
        if (!Uri.TryCreate($"{base_}/api/v1/update/latest?platform=windows&version={Uri.EscapeDataString(AppPaths.AppVersion)}", UriKind.Absolute, out var endpoint))
            throw new InvalidOperationException("Servidor não configurado (Config → Licença).");
        using var response = await Check.GetAsync(endpoint);
        // 204/404: nothing published for this platform.
        if (response.StatusCode is System.Net.HttpStatusCode.NoContent or System.Net.HttpStatusCode.NotFound) return null;
        response.EnsureSuccessStatusCode();
        var info = await response.Content.ReadFromJsonAsync<UpdateInfo>();
        if (info is null || string.IsNullOrWhiteSpace(info.Url)
            || !System.Version.TryParse(info.Version?.Trim().TrimStart('v', 'V'), out var offered)
            || !System.Version.TryParse(AppPaths.AppVersion, out var current))
            return null;
        info.Url = new Uri(endpoint, info.Url.Trim()).ToString();
        return offered > current ? info : null;
    }

    /// <summary>Baixa o instalador na pasta temporária; progress vai de 0 a 1. Devolve o caminho do arquivo.</summary>
    public static async Task<string> DownloadAsync(UpdateInfo info, IProgress<double>? progress, CancellationToken ct)
    {
        var uri = new Uri(info.Url);
        var name = Path.GetFileName(uri.LocalPath);
        if (string.IsNullOrWhiteSpace(name)) name = $"setup-{info.Version}.exe";
        var dir = Path.Combine(Path.GetTempPath(), AppPaths.ProductName, "update");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, name);
        var part = path + ".part";

        using (var response = await Download.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength ?? 0;
            await using var source = await response.Content.ReadAsStreamAsync(ct);
            await using var target = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16, true);
            var buffer = new byte[1 << 16];
            long done = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, ct)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), ct);
                done += read;
                if (total > 0) progress?.Report(Math.Min(1.0, (double)done / total));
            }
        }
        File.Move(part, path, true);
        progress?.Report(1.0);
        return path;
    }

    /// <summary>Abre o instalador baixado; o app fecha em seguida para ele poder trocar os arquivos.</summary>
    public static void LaunchInstaller(string path) =>
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(path) ?? "" });
}
