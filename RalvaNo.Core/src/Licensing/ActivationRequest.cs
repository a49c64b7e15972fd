namespace RalvaNo.Core.Licensing;

/// <summary>Pedido de ativação, revalidação ou desativação enviado ao servidor.</summary>
public sealed class ActivationRequest
{
    public string LicenseKey { get; set; } = string.Empty;
    public string MachineId { get; set; } = string.Empty;
    public string MachineName { get; set; } = string.Empty;
    public string AppVersion { get; set; } = string.Empty;
}
