namespace RalvaNo.App.Services.Osc;

/// <summary>Resultado de iniciar/encerrar o servidor para a janela de configuração.</summary>
public sealed record OscStatus(bool Running, int Port, string Error,
    string FeedbackError, int Destinations,
    string LastAddress, DateTime LastAtUtc, string LastResult);
