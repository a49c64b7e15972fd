/*
 * Turns command ids into grid actions. Map first looks the id up among the nine column-number
 * commands, then checks a fixed switch of named commands, and returns None for anything else. A
 * few commands map to a Refused action whose Refusal message says why they do not apply here.
 * ChangesAir then tells which of the resulting actions alter what is on air.
 */
namespace RalvaNo.Core.Playback;

// Um comando traduzido em ação da grade; Refusal diz por que o
// comando não vale neste modo.
public readonly record struct CompositionKey(
    CompositionKeyAction Action,
    int Column = 0,
    string? Refusal = null)
{
    public static readonly CompositionKey None = new(CompositionKeyAction.None);
    /// <summary>
    /// A Refused key also counts as handled, so the caller treats the command as consumed and can
    /// show its Refusal instead of passing it on.
    /// </summary>
    public bool Handled => Action != CompositionKeyAction.None;
}

public static class CompositionKeys
{
    /// <summary>
    /// Array order sets the column number: the entry at index 0 is column 1.
    /// </summary>
    private static readonly string[] Columns =
    [
        "CompositionColumn1", "CompositionColumn2", "CompositionColumn3",
        "CompositionColumn4", "CompositionColumn5", "CompositionColumn6",
        "CompositionColumn7", "CompositionColumn8", "CompositionColumn9",
    ];

    public static CompositionKey Map(string commandId)
    {
        int n = Array.IndexOf(Columns, commandId);
        // Example: "CompositionColumn3" is found at index 2 and becomes FireColumnNumber with
        // Column 3, so Column is 1-based here.
        if (n >= 0) return new(CompositionKeyAction.FireColumnNumber, Column: n + 1);
        // Any id not listed, including null, falls through to the discard arm and yields None.
        return commandId switch
        {
            "Take" => new(CompositionKeyAction.FireCell),
            "Cut" => new(CompositionKeyAction.FireColumn),
            "Stop" => new(CompositionKeyAction.EjectAll),
            "SelectPrevious" => new(CompositionKeyAction.SelectUp),
            "SelectNext" => new(CompositionKeyAction.SelectDown),
            "CompositionSelectLeft" => new(CompositionKeyAction.SelectLeft),
            "CompositionSelectRight" => new(CompositionKeyAction.SelectRight),
            "CompositionNextColumn" => new(CompositionKeyAction.NextColumn),
            "CompositionPreviousColumn" => new(CompositionKeyAction.PreviousColumn),
            "CompositionEjectLayer" => new(CompositionKeyAction.EjectLayer),
            "Remove" => new(CompositionKeyAction.ClearCell),
            "Rename" => new(CompositionKeyAction.RenameCell),
            "EditClip" => new(CompositionKeyAction.EditClip),
            "Adjust" => new(CompositionKeyAction.Adjust),
            "Pause" => new(CompositionKeyAction.Refused,
                Refusal: "Modo ProLume: não há pausa geral. Use X para ejetar uma camada."),
            "Loop" => new(CompositionKeyAction.Refused,
                Refusal: "Modo ProLume: o loop é de cada clipe (botão direito → Modo)."),
            "GridView" => new(CompositionKeyAction.Refused,
                Refusal: "Modo ProLume: a lista de inputs está escondida."),
            _ => CompositionKey.None,
        };
    }

    // As ações que mudam o que está no ar.
    public static bool ChangesAir(CompositionKeyAction action) => action is
        CompositionKeyAction.FireCell
        or CompositionKeyAction.FireColumn
        or CompositionKeyAction.FireColumnNumber
        or CompositionKeyAction.NextColumn
        or CompositionKeyAction.EjectAll
        or CompositionKeyAction.EjectLayer
        or CompositionKeyAction.PreviousColumn;
}
