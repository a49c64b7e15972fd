namespace RalvaNo.Core.Models;

/// <summary>
/// A célula que está no ar numa camada da mesa.
/// </summary>
public sealed class CompositionOnAirLayer
{
    /// <summary>
    /// Identifies the cell on air by its layer and column, not by the cell object.
    /// </summary>
    public Guid LayerId { get; set; }
    public Guid ColumnId { get; set; }

    /// <summary>Posição do clipe no ar, em milissegundos.</summary>
    public double PositionMs { get; set; }
}
