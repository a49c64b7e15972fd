using System.Net.Http;
using RalvaNo.Core;

namespace RalvaNo.App.Services;

/// <summary>
/// Clientes HTTP do servidor (licença, feedback, atualização). Uma requisição ao servidor novo que
/// não chega nele, ou cuja resposta não traz <see cref="ServerInfo.MarkerHeader"/>, é refeita no
/// servidor legado com o mesmo caminho e query; depois disso, a sessão segue direto no legado.
/// </summary>
public static class ServerConnection
{
    private static volatile bool _useLegacy;

    /// <summary>O endereço base que vale agora: o configurado, ou o legado se o novo não respondeu.</summary>
    public static string EffectiveBaseUrl => Resolve(App.Settings.LicenseServerUrl);

    /// <summary>
    /// A blank or unreadable setting and the legacy root (the old default) mean the primary server;
    /// a primary URL becomes the legacy one once the primary failed in this session.
    /// </summary>
    public static string Resolve(string? url)
    {
        url = url?.Trim();
        if (string.IsNullOrEmpty(url) || ServerInfo.IsLegacyBaseUrl(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
            uri = new Uri(ServerInfo.PrimaryUrl);
        if (_useLegacy && ServerInfo.IsPrimary(uri)) uri = ServerInfo.ToLegacy(uri);
        return uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
    }

    public static HttpClient CreateClient(TimeSpan timeout)
    {
        // A dead primary has to fail before the whole timeout is gone, or there is no time left
        // for the legacy host.
        var sockets = new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(Math.Clamp(timeout.TotalSeconds / 3, 1, 10)) };
        return new HttpClient(new LegacyFallback(sockets)) { Timeout = timeout };
    }

    private sealed class LegacyFallback(HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            if (request.RequestUri is not { } uri || !ServerInfo.IsPrimary(uri))
                return await base.SendAsync(request, ct).ConfigureAwait(false);
            if (_useLegacy)
            {
                request.RequestUri = ServerInfo.ToLegacy(uri);
                return await base.SendAsync(request, ct).ConfigureAwait(false);
            }

            // The body is buffered so the same bytes can go out a second time.
            var body = request.Content is null ? null : await request.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            HttpResponseMessage? primary = null;
            try
            {
                primary = await base.SendAsync(request, ct).ConfigureAwait(false);
                if (primary.Headers.Contains(ServerInfo.MarkerHeader)) return primary;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException && !ct.IsCancellationRequested) { }

            var retry = new HttpRequestMessage(request.Method, ServerInfo.ToLegacy(uri)) { Version = request.Version };
            foreach (var h in request.Headers) retry.Headers.TryAddWithoutValidation(h.Key, h.Value);
            if (body is not null)
            {
                retry.Content = new ByteArrayContent(body);
                foreach (var h in request.Content!.Headers) retry.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
            }
            try
            {
                var legacy = await base.SendAsync(retry, ct).ConfigureAwait(false);
                if (!legacy.Headers.Contains(ServerInfo.MarkerHeader) && primary is not null)
                {
                    // Neither answered as the server: keep what the primary said.
                    legacy.Dispose();
                    return primary;
                }
                if (legacy.Headers.Contains(ServerInfo.MarkerHeader)) _useLegacy = true;
                primary?.Dispose();
                return legacy;
            }
            catch when (primary is not null && !ct.IsCancellationRequested)
            {
                return primary;
            }
        }
    }
}
