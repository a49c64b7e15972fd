using System.Net.Http.Json;

namespace RalvaNo.Core.Licensing;

/// <summary>Cliente HTTP do servidor de licenças. Falhas de rede ficam para o chamador.</summary>
public sealed class LicenseClient
{
    private readonly HttpClient _http;

    public LicenseClient(HttpClient http, Uri serverBaseUrl)
    {
        _http = http;
        // This sets the base address and timeout on the HttpClient that was passed in, so that
        // instance must not have sent a request yet; otherwise HttpClient throws.
        _http.BaseAddress = serverBaseUrl;
        _http.Timeout = TimeSpan.FromSeconds(15);
    }

    /// <summary>Ativa a licença neste computador.</summary>
    public Task<ActivationResponse> ActivateAsync(ActivationRequest request, CancellationToken ct = default) =>
        PostAsync("api/v1/activate", request, ct);

    /// <summary>Revalida a licença no servidor.</summary>
    public Task<ActivationResponse> RefreshAsync(ActivationRequest request, CancellationToken ct = default) =>
        PostAsync("api/v1/refresh", request, ct);

    /// <summary>Libera o computador atual, para trocar de máquina.</summary>
    public Task<ActivationResponse> DeactivateAsync(ActivationRequest request, CancellationToken ct = default) =>
        PostAsync("api/v1/deactivate", request, ct);

    private async Task<ActivationResponse> PostAsync(
        string path, ActivationRequest request, CancellationToken ct)
    {
        using var response = await _http.PostAsJsonAsync(path, request, ct).ConfigureAwait(false);
        // A null body, such as the JSON literal null, becomes a failure that includes the HTTP
        // status. A non-JSON body throws to the caller, and the status code is not checked first.
        return await response.Content.ReadFromJsonAsync<ActivationResponse>(ct).ConfigureAwait(false)
               ?? new ActivationResponse { Success = false, Error = $"Resposta inválida do servidor ({(int)response.StatusCode})." };
    }
}
