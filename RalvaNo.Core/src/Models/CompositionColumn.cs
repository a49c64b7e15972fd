namespace RalvaNo.Core.Models;

/// <summary>
/// Coluna: dispara de uma vez as células de todas as camadas da mesa.
/// </summary>
public sealed class CompositionColumn
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// May be empty; the Id, not the name, identifies the column.
    /// </summary>
    public string Name { get; set; } = "";

    /// <summary>Aba onde aparece na tela; sem aba aparece sempre.</summary>
    public Guid? TabId { get; set; }
}
