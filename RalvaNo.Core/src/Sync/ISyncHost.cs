namespace RalvaNo.Core.Sync;

/// <summary>
/// O lado da tela que o motor da sincronia chama. O motor só entrega pelo <see cref="Post"/>:
/// os demais métodos rodam na thread da tela, nunca na do motor.
/// </summary>
public interface ISyncHost
{
    /// <summary>Enfileira a ação na thread da tela.</summary>
    void Post(Action action);

    /// <summary>O master publica o projeto e a Live agora (slave novo, troca de papel, pedido do slave).</summary>
    void PublishNow();

    /// <summary>O <see cref="SyncEngine.Status"/> mudou.</summary>
    void OnStatusChanged();

    void OnRoleChanged(SyncRole role, RoleChangeReason reason);

    /// <summary>Slave: o projeto do master, já projetado para este computador.</summary>
    void ApplyProjection(ProjectionUpdate update);

    void ApplyLive(LiveState live);

    /// <summary><paramref name="lateMs"/>: quanto o evento chegou atrasado, no relógio do master.</summary>
    void ApplyEvent(SyncEvent ev, double lateMs);

    void ApplyCompositionEvent(CompositionEventBody ev, double lateMs);

    void ApplyOperatorPrefs(OperatorPrefsBody prefs);

    /// <summary>Master: o slave pediu para assumir; responder com AcceptSwap ou DeclineSwap.</summary>
    void OnSwapRequested(Guid requestId);

    /// <summary>O outro computador pede a transmissão: parar a daqui e responder com StreamsStopped.</summary>
    void OnStreamStopRequested(Guid requestId);

    /// <summary>O outro parou a transmissão: começar aqui os destinos que ele parou.</summary>
    void OnStreamHandoverReady(List<int> slots);

    void OnStreamHandoverFailed(string message);

    /// <summary>Um computador quer ser slave deste: responder com AnswerConsent.</summary>
    void OnConsentRequested(string peer, string address);
}

/// <summary>O que o slave recebe para aplicar: a projeção do documento do master e o que mudou nele.</summary>
public sealed class ProjectionUpdate
{
    /// <summary>Projeto novo (ou o primeiro): aplicar inteiro, sem comparar.</summary>
    public bool ReplaceAll { get; init; }
    public Guid DocId { get; init; }
    public long Rev { get; init; }
    public string Name { get; init; } = string.Empty;
    public ProjectionResult Projection { get; init; } = new();

    /// <summary>Itens que o master disse ter mudado.</summary>
    public IReadOnlyCollection<Guid> RemoteChangedIds { get; init; } = [];

    /// <summary>Seções de <see cref="SyncFieldPolicy.Sections"/> que vieram no documento.</summary>
    public IReadOnlyCollection<string> SettingsSections { get; init; } = [];

    /// <summary>A Live que veio junto com o projeto inteiro; null numa alteração.</summary>
    public LiveState? Live { get; init; }
}
