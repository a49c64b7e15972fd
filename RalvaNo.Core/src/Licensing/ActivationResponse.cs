namespace RalvaNo.Core.Licensing;

/// <summary>Resposta do servidor de licenças.</summary>
public sealed class ActivationResponse
{
    public bool Success { get; set; }

    /// <summary>Mensagem de erro para o usuário.</summary>
    public string? Error { get; set; }

    /// <summary>Código do erro, um de <see cref="LicenseErrorCodes"/>.</summary>
    public string? Code { get; set; }

    /// <summary>Token assinado, presente em ativação e revalidação bem-sucedidas.</summary>
    public string? Token { get; set; }
}
