using System.Text.Json;
using System.Text.Json.Nodes;
using RalvaNo.Core.Sync;

namespace RalvaNo.Core.Models;

/// <summary>A falha é por CAUSA: o arquivo não é um <c>.telas3d</c> ou veio de um formato mais novo que o deste build.</summary>
public sealed class Led3DImportException(string message) : Exception(message);

/// <summary>Lê o <c>.telas3d</c> do botão "Exportar as telas pro Peldetec Studio" e devolve as telas dele.</summary>
/// <remarks>
/// <para>
/// A importação lê o <c>.telas3d</c> como uma sessão de 3D, <c>Led3DSettings</c> com <c>Screens</c>, e devolve
/// essa lista junto com o tamanho do canvas e o título.
/// </para>
/// <para>Uma tela nula fica de FORA; dados inválidos de uma tela são descartados sem perder o resto do arquivo.</para>
/// <para>Cada tela importada recebe um Id novo (<c>Guid.NewGuid()</c>): o Id não vem do arquivo.</para>
/// </remarks>
public static class Led3DImport
{
    public const string Kind = "peldetec-studio/telas-3d";
    public const int FormatVersion = 1;

    /// <summary>A extensão SEM o ponto.</summary>
    public const string Extension = "telas3d";

    private const string NotRecognized =
        "Este arquivo não é das Telas 3D da Peldetec Calculator (o .telas3d do botão “Exportar as telas pro Peldetec Studio”).";

    public sealed record Result(Led3DSettings Settings, int CanvasWidth, int CanvasHeight, string? Title);

    /// <exception cref="Led3DImportException">O arquivo não é das Telas 3D, ou é de uma versão posterior.</exception>
    public static Result Parse(string text)
    {
        JsonNode? node;
        try
        {
            node = JsonNode.Parse(text);
        }
        catch (JsonException)
        {
            throw new Led3DImportException(NotRecognized);
        }

        if (node is not JsonObject root || Text(root["Kind"]) != Kind)
        {
            throw new Led3DImportException(NotRecognized);
        }

        // A missing or non-numeric FormatVersion reads as 0 and is accepted, so only versions
        // newer than this build are refused.
        if (Int(root["FormatVersion"]) > FormatVersion)
        {
            throw new Led3DImportException(
                "Este arquivo foi feito por uma versão mais nova da Peldetec Calculator: atualize o Peldetec Studio para importá-lo.");
        }

        Led3DSettings? settings;
        try
        {
            settings = root["Led3D"] is JsonObject page
                ? SyncJson.Deserialize<Led3DSettings>(page.ToJsonString())
                : null;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or NotSupportedException)
        {
            throw new Led3DImportException(NotRecognized);
        }

        // Null entries are dropped before the empty check, so a list holding only nulls also
        // counts as having no screens.
        var authored = settings?.Screens?.Where(s => s is not null).ToList() ?? [];
        if (authored.Count == 0)
        {
            throw new Led3DImportException("O arquivo não tem nenhuma tela.");
        }

        foreach (var screen in authored)
        {
            // The file's own Id is never used, so importing the same file twice gives distinct
            // screens.
            screen.Id = Guid.NewGuid();
            screen.Name = string.IsNullOrWhiteSpace(screen.Name) ? null : screen.Name;

            var seams = screen.Seams;
            // Seams sit between adjacent columns, so 4 columns need exactly 3 seams. A wrong count
            // or any NaN or infinity discards the whole list, not just the bad entry.
            if (seams is not null && (seams.Count != screen.ColumnCount - 1 ||
                seams.Any(a => !double.IsFinite(a))))
            {
                screen.Seams = null;
            }

            var bends = screen.Bends;
            // Bends are one per column, so 4 columns need 4 bends. Any mismatch drops them all.
            if (bends is not null && (bends.Count != screen.ColumnCount ||
                bends.Any(a => !double.IsFinite(a))))
            {
                screen.Bends = null;
            }

            // Front is kept only when FrontColumns can resolve it for this screen.
            if (screen.Front is not null && screen.FrontColumns() is null)
            {
                screen.Front = null;
            }
        }

        return new Result(
            new Led3DSettings { Screens = authored },
            Math.Max(0, Int(root["CanvasWidth"])),
            Math.Max(0, Int(root["CanvasHeight"])),
            string.IsNullOrWhiteSpace(Text(root["Title"])) ? null : Text(root["Title"])!.Trim());
    }

    /// <summary>
    /// Any value that is not a JSON string reads as null, including numbers.
    /// </summary>
    private static string? Text(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static int Int(JsonNode? node)
    {
        if (node is not JsonValue v)
        {
            return 0;
        }

        // Integers are taken as they are. Finite doubles below int.MaxValue round away from zero,
        // so 2.5 becomes 3 and -2.5 becomes -3. Anything else reads as 0.
        return v.TryGetValue(out int i) ? i
            : v.TryGetValue(out double d) && double.IsFinite(d) && Math.Abs(d) < int.MaxValue
                ? (int)Math.Round(d, MidpointRounding.AwayFromZero)
                : 0;
    }
}
