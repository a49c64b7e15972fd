/*
 * Portuguese error texts returned by the command runner. Three are fixed messages, and the
 * builders insert the layer, column, tab, parameter name or value passed to them.
 */
namespace RalvaNo.Core.Api;

public static class CompositionApiText {
    public const string ModeOff = "Modo ProLume desligado.";
    public const string LayerLocked = "Camada bloqueada.";
    public const string DeckRefused = "Modo ProLume ligado: use TriggerClip/TriggerColumn.";

    public static string LayerMissing(string layer) => "Camada " + layer + " não existe.";

    public static string ColumnMissing(string column) => "Coluna " + column + " não existe.";

    public static string TabMissing(string tab) => "Aba " + tab + " não existe.";

    public static string MissingArg(string name) => "Falta o parâmetro " + name + ".";

    public static string BadValue(string name, string value) => "Parâmetro " + name + " inválido: " + value + ".";
}
