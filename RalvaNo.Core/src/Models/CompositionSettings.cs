namespace RalvaNo.Core.Models;

/// <summary>
/// A mesa de sources: camadas de vídeo, colunas de clipes e abas.
/// </summary>
public sealed class CompositionSettings
{
    /// <summary>
    /// Default of 10 seconds.
    /// </summary>
    public int WarnSeconds { get; set; } = 10;

    /// <summary>O que o botão ▶ do cabeçalho da coluna faz: <see cref="CompositionOptions.ColumnEmptyModes"/>.</summary>
    public string? ColumnEmpty { get; set; }

    /// <summary>Sem abas mostra tudo.</summary>
    public List<CompositionTab>? Tabs { get; set; }

    public List<CompositionLayer> Layers { get; set; } = [];
    public List<CompositionColumn> Columns { get; set; } = [];

    /// <summary>Mestre de saída dos clipes da mesa.</summary>
    public double Master { get; set; } = 1.0;

    /// <summary>
    /// Off by default; the desk must be switched on explicitly.
    /// </summary>
    public bool Enabled { get; set; }
}
