/*
 * Defines every shortcut command id and the table All. Each entry in All gives a command its sheet
 * group, a description and two default chord lists, one per platform. ShortcutMap walks All in
 * order to build its bindings, so an entry's position decides which command keeps a key that two
 * of them claim. Find looks an id up in that same table.
 */
using System.Collections.Generic;
using System.Linq;

namespace RalvaNo.Core.Models;

/// <summary>The id of every command you can give a shortcut, and where each one lives in the shortcut sheet. The id is what
/// goes into the project file, so it never changes — the text that names it does, freely.</summary>
public static class ShortcutCommands
{
    /// <summary>
    /// ShortcutMap keys both stored changes and lookups by this exact string. A saved change only
    /// reaches the command whose value matches it character for character; a change under any other
    /// string is skipped when the map is built.
    /// </summary>
    public const string Take = "Take";
    public const string Cut = "Cut";
    public const string Stop = "Stop";
    public const string Pause = "Pause";
    public const string FadeToBlack = "FadeToBlack";
    public const string Loop = "Loop";
    public const string Mute = "Mute";
    public const string TestTone = "TestTone";
    public const string ToggleOutput = "ToggleOutput";
    /// <summary>
    /// Each of these two has two default keys. The first in a list is the one DisplayFirst prints
    /// on a button, so the order of a list matters as much as its contents.
    /// </summary>
    public const string SelectPrevious = "SelectPrevious";
    public const string SelectNext = "SelectNext";
    /// <summary>
    /// The two default lists for Remove differ: one adds Shift+Backspace ahead of Shift+Delete.
    /// Help's lists differ in the same way, with the extra Ctrl+/ chords.
    /// </summary>
    public const string Remove = "Remove";
    public const string Rename = "Rename";
    public const string EditClip = "EditClip";
    public const string Adjust = "Adjust";
    public const string GridView = "GridView";
    public const string TimerToggle = "TimerToggle";
    public const string TimerReset = "TimerReset";
    public const string TimerVisible = "TimerVisible";
    public const string Record = "Record";
    public const string Stream = "Stream";
    public const string NewProject = "NewProject";
    public const string OpenProject = "OpenProject";
    public const string Save = "Save";
    public const string SaveAs = "SaveAs";
    public const string Help = "Help";
    /// <summary>
    /// The nine numbered column triggers default to Shift plus the digit of the same number.
    /// </summary>
    public const string CompositionColumn1 = "CompositionColumn1";
    public const string CompositionColumn2 = "CompositionColumn2";
    public const string CompositionColumn3 = "CompositionColumn3";
    public const string CompositionColumn4 = "CompositionColumn4";
    public const string CompositionColumn5 = "CompositionColumn5";
    public const string CompositionColumn6 = "CompositionColumn6";
    public const string CompositionColumn7 = "CompositionColumn7";
    public const string CompositionColumn8 = "CompositionColumn8";
    public const string CompositionColumn9 = "CompositionColumn9";
    /// <summary>
    /// Next/previous column and left/right cell selection use the same two arrow keys, with Shift
    /// on the column triggers and no modifier on the cell moves.
    /// </summary>
    public const string CompositionNextColumn = "CompositionNextColumn";
    public const string CompositionPreviousColumn = "CompositionPreviousColumn";
    public const string CompositionSelectLeft = "CompositionSelectLeft";
    public const string CompositionSelectRight = "CompositionSelectRight";
    public const string CompositionEjectLayer = "CompositionEjectLayer";
    public const string Undo = "Undo";
    public const string Redo = "Redo";

    /// <summary>
    /// These group headings are passed to each entry in All. Entries of one group sit together, in
    /// the order shown, which is the order of the shortcut sheet.
    /// </summary>
    private const string Program = "Programa e transições";
    private const string List = "Lista de inputs";
    private const string Timer = "Timer ativo (aba Timer)";
    private const string Project = "Gravação, streaming e projeto";
    private const string Resolume = "Modo ProLume";
    private const string Editing = "Edição do projeto";

    /// <summary>Every one of them, in the order of the shortcut sheet.</summary>
    public static readonly IReadOnlyList<ShortcutCommand> All =
    [
        new(Take, Program, "TAKE com a transição padrão", ["Enter"], ["Enter"]),
        new(Cut, Program, "CUT", ["Ctrl+Enter"], ["Ctrl+Enter"]),
        new(Stop, Program, "STOP: volta para a tela de espera", ["Shift+Esc"], ["Shift+Esc"]),
        new(Pause, Program, "Pausar / retomar o programa", ["Shift+P"], ["Shift+P"]),
        new(FadeToBlack, Program, "Fade to black (liga/desliga)", ["Shift+B"], ["Shift+B"]),
        new(Loop, Program, "Loop do item no ar", ["Shift+L"], ["Shift+L"]),
        new(Mute, Program, "Mudo (MASTER)", ["Shift+M"], ["Shift+M"]),
        new(TestTone, Program, "Teste de PA: toque curto e discreto só na saída MASTER", ["Shift+A"], ["Shift+A"]),
        new(ToggleOutput, Program, "Liga/desliga a saída no LED", ["Shift+F"], ["Shift+F"]),

        new(SelectPrevious, List, "Selecionar o item de cima e carregar no preview", ["Up", "PageUp"], ["Up", "PageUp"]),
        new(SelectNext, List, "Selecionar o item de baixo e carregar no preview", ["Down", "PageDown"], ["Down", "PageDown"]),
        new(Remove, List, "Remover da lista", ["Shift+Delete"], ["Shift+Backspace", "Shift+Delete"]),
        new(Rename, List, "Renomear", ["F2"], ["F2"]),
        new(EditClip, List, "Editar clipe (nome, trim IN/OUT, fades, loop, trigger)", ["Ctrl+E"], ["Ctrl+E"]),
        new(Adjust, List, "Ajustar input (posição, tamanho, crop)", ["Ctrl+J"], ["Ctrl+J"]),
        new(GridView, List, "Alternar lista / grade", ["Ctrl+G"], ["Ctrl+G"]),

        new(TimerToggle, Timer, "Iniciar / pausar", ["Shift+T"], ["Shift+T"]),
        new(TimerReset, Timer, "Zerar", ["Shift+R"], ["Shift+R"]),
        new(TimerVisible, Timer, "Mostrar / esconder no LED", ["Shift+V"], ["Shift+V"]),

        new(Record, Project, "Gravar o programa (inicia / para)", ["Ctrl+R"], ["Ctrl+R"]),
        new(Stream, Project, "Streaming (inicia / para)", ["Ctrl+K"], ["Ctrl+K"]),
        new(NewProject, Project, "Novo projeto", ["Ctrl+N"], ["Ctrl+N"]),
        new(OpenProject, Project, "Abrir projeto", ["Ctrl+O"], ["Ctrl+O"]),
        new(Save, Project, "Salvar", ["Ctrl+S"], ["Ctrl+S"]),
        new(SaveAs, Project, "Salvar como", ["Ctrl+Shift+S"], ["Ctrl+Shift+S"]),
        new(Help, Project, "A tela de atalhos", ["F1"], ["F1", "Ctrl+/", "Ctrl+Shift+/"]),

        new(CompositionColumn1, Resolume, "Disparar a coluna 1", ["Shift+1"], ["Shift+1"]),
        new(CompositionColumn2, Resolume, "Disparar a coluna 2", ["Shift+2"], ["Shift+2"]),
        new(CompositionColumn3, Resolume, "Disparar a coluna 3", ["Shift+3"], ["Shift+3"]),
        new(CompositionColumn4, Resolume, "Disparar a coluna 4", ["Shift+4"], ["Shift+4"]),
        new(CompositionColumn5, Resolume, "Disparar a coluna 5", ["Shift+5"], ["Shift+5"]),
        new(CompositionColumn6, Resolume, "Disparar a coluna 6", ["Shift+6"], ["Shift+6"]),
        new(CompositionColumn7, Resolume, "Disparar a coluna 7", ["Shift+7"], ["Shift+7"]),
        new(CompositionColumn8, Resolume, "Disparar a coluna 8", ["Shift+8"], ["Shift+8"]),
        new(CompositionColumn9, Resolume, "Disparar a coluna 9", ["Shift+9"], ["Shift+9"]),
        new(CompositionNextColumn, Resolume, "Disparar a próxima coluna", ["Shift+Right"], ["Shift+Right"]),
        new(CompositionPreviousColumn, Resolume, "Disparar a coluna anterior", ["Shift+Left"], ["Shift+Left"]),
        new(CompositionSelectLeft, Resolume, "Selecionar a célula à esquerda", ["Left"], ["Left"]),
        new(CompositionSelectRight, Resolume, "Selecionar a célula à direita", ["Right"], ["Right"]),
        new(CompositionEjectLayer, Resolume, "Ejetar a camada selecionada", ["Shift+X"], ["Shift+X"]),

        new(Undo, Editing, "Desfazer a última alteração do projeto", ["Ctrl+Z"], ["Ctrl+Z"]),
        new(Redo, Editing, "Refazer o que foi desfeito", ["Ctrl+Y", "Ctrl+Shift+Z"], ["Ctrl+Shift+Z", "Ctrl+Y"]),
    ];

    /// <summary>
    /// Scans All in order and compares ids with ordinal, case-sensitive string equality. An id that
    /// no entry has gives null; for example, Assign then returns a copy of the stored changes
    /// untouched and reports no key taken.
    /// </summary>
    public static ShortcutCommand? Find(string id) => All.FirstOrDefault(c => c.Id == id);
}
