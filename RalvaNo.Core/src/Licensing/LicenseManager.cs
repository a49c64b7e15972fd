using System.Security.Cryptography;

namespace RalvaNo.Core.Licensing;

/// <summary>
/// Junta a licença gravada, o avaliador e o servidor: ativa, revalida, desativa e avisa a cada
/// nova avaliação. Sem cliente (servidor não configurado) só vale o token já gravado.
/// </summary>
public sealed class LicenseManager
{
    private readonly LicenseStore _store;
    private readonly LicenseClient? _client;
    private readonly IMachineIdProvider _machine;
    private readonly ECDsa _publicKey;
    private readonly string _appVersion;
    private readonly object _gate = new();
    private StoredLicense _stored;

    public LicenseManager(LicenseStore store, LicenseClient? client, IMachineIdProvider machine,
                          ECDsa publicKey, string appVersion)
    {
        _store = store;
        _client = client;
        _machine = machine;
        _publicKey = publicKey;
        _appVersion = appVersion;
        _stored = store.Load();
        Current = LicenseEvaluator.Evaluate(_stored, machine.GetMachineId(), publicKey, DateTimeOffset.UtcNow);
    }

    /// <summary>Resultado da última avaliação.</summary>
    public LicenseStatus Current { get; private set; }

    /// <summary>Disparado a cada avaliação; pode vir de outra thread.</summary>
    public event Action<LicenseStatus>? StatusChanged;

    /// <summary>Reavalia a licença gravada agora e guarda o maior horário visto.</summary>
    public LicenseStatus Evaluate()
    {
        LicenseStatus status;
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            status = LicenseEvaluator.Evaluate(_stored, _machine.GetMachineId(), _publicKey, now);
            // LastSeen só avança: gravar um horário menor apagaria a detecção de relógio voltado.
            if (_stored.Token is { Length: > 0 } && (_stored.LastSeen is not { } seen || now > seen))
            {
                _stored.LastSeen = now;
                Persist();
            }
            Current = status;
        }
        StatusChanged?.Invoke(status);
        return status;
    }

    /// <summary>True quando há servidor e token e a última validação online deixou de ser recente.</summary>
    public bool ShouldRefresh()
    {
        lock (_gate)
            return _client is not null && !string.IsNullOrEmpty(_stored.Token)
                && (_stored.LastOnlineCheck is not { } last || DateTimeOffset.UtcNow - last > LicenseEvaluator.RefreshAfter);
    }

    /// <summary>Revalida online. Falha de rede mantém o token atual (segue o prazo offline).</summary>
    public async Task<bool> TryRefreshAsync(CancellationToken ct = default)
    {
        if (_client is null || Current.Payload?.LicenseKey is not { Length: > 0 } key) return false;
        ActivationResponse response;
        try { response = await _client.RefreshAsync(Request(key), ct).ConfigureAwait(false); }
        catch (Exception ex) when (Unreachable(ex))
        {
            return false;
        }

        if (!response.Success)
        {
            // O servidor não reconhece mais esta ativação: o token local deixa de valer.
            if (response.Code is LicenseErrorCodes.Revoked or LicenseErrorCodes.NotFound or LicenseErrorCodes.NotActivated)
            {
                RemoveLocal();
                Evaluate();
            }
            return false;
        }
        if (!Accept(response.Token)) return false;
        Evaluate();
        return true;
    }

    /// <summary>Ativa a chave neste computador e grava o token devolvido.</summary>
    public async Task<ActivationResponse> ActivateAsync(string licenseKey, CancellationToken ct = default)
    {
        if (_client is null) return Fail("Servidor de licenças não configurado (Config → Licença).");
        ActivationResponse response;
        try { response = await _client.ActivateAsync(Request(licenseKey.Trim()), ct).ConfigureAwait(false); }
        catch (Exception ex) when (Unreachable(ex))
        {
            return Fail("Não foi possível contatar o servidor de licenças: " + ex.Message);
        }

        if (response.Success && !Accept(response.Token))
            response = Fail("O servidor devolveu uma licença inválida.");
        Evaluate();
        return response;
    }

    /// <summary>
    /// Libera este computador no servidor e apaga o token local. Com <paramref name="forceLocalRemoval"/>
    /// apaga só o local, sem falar com o servidor.
    /// </summary>
    public async Task<ActivationResponse> DeactivateAsync(bool forceLocalRemoval = false, CancellationToken ct = default)
    {
        if (!forceLocalRemoval)
        {
            if (_client is null) return Fail("Servidor de licenças não configurado (Config → Licença).");
            if (Current.Payload?.LicenseKey is not { Length: > 0 } key) return Fail("Nenhuma licença ativa neste computador.");
            ActivationResponse response;
            try { response = await _client.DeactivateAsync(Request(key), ct).ConfigureAwait(false); }
            catch (Exception ex) when (Unreachable(ex))
            {
                return Fail("Não foi possível contatar o servidor de licenças: " + ex.Message);
            }
            if (!response.Success) return response;
        }

        RemoveLocal();
        Evaluate();
        return new ActivationResponse { Success = true };
    }

    private ActivationRequest Request(string key) => new()
    {
        LicenseKey = key,
        MachineId = _machine.GetMachineId(),
        MachineName = _machine.GetMachineName(),
        AppVersion = _appVersion,
    };

    /// <summary>Grava o token só se a assinatura conferir; a validação online zera o relógio visto.</summary>
    private bool Accept(string? token)
    {
        if (string.IsNullOrEmpty(token) || LicenseTokenCodec.Verify(token, _publicKey) is null) return false;
        var now = DateTimeOffset.UtcNow;
        lock (_gate)
        {
            _stored = new StoredLicense { Token = token, LastOnlineCheck = now, LastSeen = now };
            Persist();
        }
        return true;
    }

    private void RemoveLocal()
    {
        lock (_gate)
        {
            _stored = new StoredLicense { LastSeen = _stored.LastSeen };
            Persist();
        }
    }

    /// <summary>Falha de disco não derruba o app: o estado em memória vale para esta sessão.</summary>
    private void Persist()
    {
        try { _store.Save(_stored); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>O servidor não respondeu, ou respondeu algo que não é uma resposta de licença.</summary>
    private static bool Unreachable(Exception ex) =>
        ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException;

    private static ActivationResponse Fail(string error) => new() { Success = false, Error = error };
}
