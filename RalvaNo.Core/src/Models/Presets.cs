/*
 * Keeps named rectangles of doubles and edits a list of them by name, compared without case. Save
 * and Remove change the list they are given rather than building a new one; Save falls back to
 * NextName when no name is given.
 */
namespace RalvaNo.Core.Models;

public sealed class PlacePreset
{
    public string Name { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
}

public static class PlacePresets
{
    /// <summary>
    /// Cria o posicionamento ou atualiza o que já tinha o mesmo nome.
    /// </summary>
    public static List<PlacePreset> Save(List<PlacePreset> list, string? name,
        double x, double y, double width, double height)
    {
        list ??= [];
        // A blank or null name becomes the first free "Posição N"; any other name is stored
        // trimmed.
        var title = string.IsNullOrWhiteSpace(name) ? NextName(list) : name.Trim();
        var existing = list.FirstOrDefault(p =>
            string.Equals(p.Name, title, StringComparison.OrdinalIgnoreCase));

        if (existing is null)
            list.Add(existing = new PlacePreset());

        // Because the match ignores case, saving "posição 1" over "Posição 1" keeps one entry but
        // stores the new spelling.
        existing.Name = title;
        existing.X = x;
        existing.Y = y;
        existing.Width = width;
        existing.Height = height;
        return list;
    }

    /// <summary>
    /// A lista sem esse posicionamento; <c>null</c> quando não sobrou nenhum.
    /// </summary>
    public static List<PlacePreset>? Remove(List<PlacePreset>? list, string? name)
    {
        list?.RemoveAll(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        // An emptied list comes back as null, so callers store nothing.
        return list is { Count: > 0 } ? list : null;
    }

    public static string NextName(IReadOnlyCollection<PlacePreset> list)
    {
        // The loop stops at the first free number: with "Posição 1" and "Posição 3" present, it
        // returns "Posição 2".
        for (var i = 1; ; i++)
        {
            var name = $"Posição {i}";
            if (!list.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)))
                return name;
        }
    }
}
