namespace RalvaNo.App.ViewModels;

/// <summary>
/// Mensagem de título e dica da área de áudio, exibida quando não há seleção.
/// </summary>
public sealed record AudioSelectionHint(string Title, string Hint)
{
    /// <summary>
    /// Shared instances. Record equality compares title and hint by value.
    /// </summary>
    public static AudioSelectionHint NoClip { get; } = new(
        "Nenhum clipe selecionado",
        "Clique numa célula da grade para ajustar o áudio dela.");

    public static AudioSelectionHint NoInput { get; } = new(
        "Nenhum input selecionado",
        "Clique num input da lista para ajustar o áudio dele.");
}
