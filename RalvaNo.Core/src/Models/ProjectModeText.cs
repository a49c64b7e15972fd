/*
 * Display texts for the two project modes. The comparisons are exact, case-sensitive string
 * matches against ProjectMode.ProLume, so null, an unknown value or a differently cased name
 * always gets the RalvaNo text.
 */
namespace RalvaNo.Core.Models;

/// <summary>Texts of the two work modes.</summary>
public static class ProjectModeText
{
    /// <summary>
    /// Returned by Name for every mode value except ProLume, and spliced into the sentence that
    /// Created builds.
    /// </summary>
    public const string RalvaNoName = "Modo RalvaNo";

    public const string ProLumeName = "Modo ProLume";

    public const string RalvaNoDetail = "PREVIEW e PROGRAMA com a lista de inputs: TAKE, CUT e transições.";

    public const string ProLumeDetail = "Grade de clipes (camadas × colunas) no lugar da lista: disparar vai direto ao ar.";

    public const string NewTitle = "Novo projeto";

    public const string NewPrompt = "Em qual modo? O modo fica gravado no projeto e não muda depois: para usar o outro, crie outro projeto.";

    public const string NewSection = "NOVO PROJETO";

    public const string Cancel = "Cancelar";

    public const string ProLumeTag = "▦ Modo ProLume";

    public const string ProLumeTagHelp = "Este projeto é do Modo ProLume: a grade de clipes comanda o programa. O modo é escolhido ao criar o projeto e não muda depois.";

    public const string ConfigProLume = "Este projeto é do Modo ProLume. O modo é escolhido ao criar o projeto (Novo projeto) e não muda depois.";

    /// <summary>
    /// Shown when a RalvaNo project still stores a ProLume grid.
    /// </summary>
    public const string ConfigStoredGrid = "Este projeto é do Modo RalvaNo: a grade do Modo ProLume guardada nele não é usada.";

    /// <summary>
    /// Any value other than ProLume shows the RalvaNo name.
    /// </summary>
    public static string Name(string mode) => mode == ProjectMode.ProLume ? ProLumeName : RalvaNoName;

    /// <summary>
    /// Uses the same exact-match rule as Name, so the two texts shown for one mode value always
    /// agree.
    /// </summary>
    public static string Detail(string mode) => mode == ProjectMode.ProLume ? ProLumeDetail : RalvaNoDetail;

    /// <summary>
    /// Goes through Name, so for example Created("ProLume") gives "Novo projeto no Modo ProLume."
    /// and any other value gives the RalvaNo sentence.
    /// </summary>
    public static string Created(string mode) => "Novo projeto no " + Name(mode) + ".";
}
