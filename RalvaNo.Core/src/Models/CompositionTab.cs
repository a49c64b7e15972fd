namespace RalvaNo.Core.Models;

/// <summary>
/// Aba da mesa: agrupa colunas na tela.
/// </summary>
public sealed class CompositionTab
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Columns refer to a tab only by Id.
    /// </summary>
    public string Name { get; set; } = "";
}
