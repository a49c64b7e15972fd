namespace RalvaNo.Core;

/// <summary>
/// Endpoints conhecidos do servidor: o novo e o legado.
/// </summary>
public static class ServerInfo
{
    public const string PrimaryHost = "studio.server.example";
    public const string LegacyHost = "ralvano.server.example";
    public const string PrimaryUrl = "https://" + PrimaryHost;
    public const string LegacyUrl = "https://" + LegacyHost;

    /// <summary>
    /// Cabeçalho de resposta que identifica o servidor.
    /// </summary>
    public const string MarkerHeader = "X-Peldetec-Studio";

    /// <summary>
    /// Host names are compared ignoring case, and the scheme and port are not checked.
    /// </summary>
    public static bool IsPrimary(Uri uri) => string.Equals(uri.Host, PrimaryHost, StringComparison.OrdinalIgnoreCase);

    public static bool IsLegacy(Uri uri) => string.Equals(uri.Host, LegacyHost, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reescreve a requisição para o servidor antigo mantendo caminho e
    /// query, que são idênticos nos dois.
    /// </summary>
    public static Uri ToLegacy(Uri uri) => new UriBuilder(uri) { Host = LegacyHost }.Uri;

    /// <summary>
    /// Input is trimmed and may be null. Only the legacy root counts, so a URL with any path
    /// returns false.
    /// </summary>
    public static bool IsLegacyBaseUrl(string url) => Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri)
        && IsLegacy(uri) && uri.AbsolutePath is "/" or "";
}
