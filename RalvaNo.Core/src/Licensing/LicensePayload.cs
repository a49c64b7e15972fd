namespace RalvaNo.Core.Licensing;

/// <summary>Conteúdo assinado do token de licença.</summary>
public sealed class LicensePayload
{
    public string LicenseKey { get; set; } = string.Empty;
    public string Customer { get; set; } = string.Empty;

    /// <summary>Computador ao qual o token está vinculado.</summary>
    public string MachineId { get; set; } = string.Empty;

    /// <summary>Prazo offline: até quando o token vale sem nova validação online.</summary>
    public DateTimeOffset ValidUntil { get; set; }

    /// <summary>Fim absoluto da licença; null para licença sem data de término.</summary>
    public DateTimeOffset? LicenseExpiresAt { get; set; }
}
