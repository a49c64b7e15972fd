namespace RalvaNo.Core.Licensing;

/// <summary>Resultado de uma avaliação da licença.</summary>
public sealed class LicenseStatus
{
    public LicenseStatus(LicenseState state, LicensePayload? payload, TimeSpan remaining,
                         DateTimeOffset? lastOnlineCheck, string message)
    {
        State = state;
        Payload = payload;
        _remaining = remaining;
        LastOnlineCheck = lastOnlineCheck;
        Message = message;
    }

    public LicenseState State { get; }
    public LicensePayload? Payload { get; }

    /// <summary>Tempo até o prazo offline (zero quando não há uso permitido).</summary>
    private readonly TimeSpan _remaining;
    public DateTimeOffset? LastOnlineCheck { get; }
    public string Message { get; }

    public bool AllowsUse => State is LicenseState.Valid or LicenseState.OfflineGrace;

    /// <summary>Dias restantes arredondados para cima, como na mensagem do avaliador.</summary>
    public int DaysLeft => (int)Math.Ceiling(_remaining.TotalDays);

    /// <summary>Offline com um dia ou menos para revalidar.</summary>
    public bool IsCritical => State == LicenseState.OfflineGrace && DaysLeft <= 1;
}
