namespace RalvaNo.App.ViewModels;

/// <summary>
/// Um tamanho de quadro como aparece na lista da tela de configurações: rótulo, largura, altura e se é a
/// opção personalizada.
/// </summary>
public sealed record CanvasChoice(string Label, int Width, int Height, bool IsCustom = false);
