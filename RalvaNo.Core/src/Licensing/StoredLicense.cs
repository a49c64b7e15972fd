namespace RalvaNo.Core.Licensing;

/// <summary>O que fica gravado no disco: o token assinado e as marcas de tempo locais.</summary>
public sealed class StoredLicense
{
    /// <summary>Token assinado pelo servidor; null quando o computador não está ativado.</summary>
    public string? Token { get; set; }

    /// <summary>Última validação online bem-sucedida.</summary>
    public DateTimeOffset? LastOnlineCheck { get; set; }

    /// <summary>Maior horário já visto neste computador; só avança (detecta relógio voltado).</summary>
    public DateTimeOffset? LastSeen { get; set; }
}
