using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalvaNo.Core;

namespace RalvaNo.App.Services;

/// <summary>Lê e grava <see cref="AppSettings"/> em settings.json na pasta de dados.</summary>
public static class SettingsService
{
    public const int MaxRecent = 10;

    private static readonly object Gate = new();

    // Same shape as the project file: enums by name, nulls omitted, NaN allowed.
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        Converters = { new JsonStringEnumConverter() },
    };

    private static string DefaultPath => Path.Combine(AppPaths.DataDir, "settings.json");

    /// <summary>A settings file that exists but was locked or denied at load; Save leaves it as it is.</summary>
    private static string? UnreadablePath;

    /// <summary>Arquivo ausente ou ilegível dá os padrões.</summary>
    public static AppSettings Load(string? path = null)
    {
        AppSettings? s = null;
        try
        {
            path ??= DefaultPath;
            if (File.Exists(path)) s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), Options);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { UnreadablePath = path; }
        catch { }
        s ??= new AppSettings();
        // Um "null" escrito à mão no arquivo não derruba quem lê esses campos.
        s.Defaults ??= new();
        s.Encoding ??= new();
        s.Sync ??= new();
        s.RecentProjects ??= new();
        // The legacy server's root was the old default: it moves to the current server, and
        // ServerConnection still falls back to the legacy host when the new one doesn't answer.
        if (string.IsNullOrWhiteSpace(s.LicenseServerUrl) || ServerInfo.IsLegacyBaseUrl(s.LicenseServerUrl))
            s.LicenseServerUrl = ServerInfo.PrimaryUrl;
        return s;
    }

    /// <summary>Grava via .tmp + move: quem lê vê o arquivo antigo ou o novo inteiro. Falha de disco é engolida.</summary>
    public static void Save(AppSettings settings, string? path = null)
    {
        path ??= DefaultPath;
        if (path == UnreadablePath) return;
        try
        {
            lock (Gate)
            {
                var text = JsonSerializer.Serialize(settings, Options);
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, text);
                File.Move(tmp, path, true);
            }
        }
        catch { }
    }

    /// <summary>O projeto vira o último aberto e sobe para o topo dos recentes (sem repetir). Não grava.</summary>
    public static void AddRecent(AppSettings settings, string path)
    {
        settings.LastProjectPath = path;
        settings.RecentProjects.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        settings.RecentProjects.Insert(0, path);
        if (settings.RecentProjects.Count > MaxRecent)
            settings.RecentProjects.RemoveRange(MaxRecent, settings.RecentProjects.Count - MaxRecent);
    }
}
