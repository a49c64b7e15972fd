using RalvaNo.Core.Models;
using RalvaNo.Core.Playback;

namespace RalvaNo.Core.Api;

/// Resolves API aliases to stable identifiers. One-based positions are tried
/// first, then stable identifiers, then visible names.
public static class CompositionAddress
{
    public static Guid? Layer(CompositionSettings s, string text)
    {
        int index = LayerIndex(s, text);
        // A negative index means no match and maps to null, never to an exception.
        return index >= 0 ? s.Layers[index].Id : null;
    }

    public static Guid? Column(CompositionSettings s, string text)
    {
        int index = ColumnIndex(s, text);
        return index >= 0 ? s.Columns[index].Id : null;
    }

    public static int LayerIndex(CompositionSettings s, string text)
    {
        return Find(s.Layers.Count, text, i => s.Layers[i].Id, i => LayerName(s.Layers[i], i + 1));
    }

    public static int ColumnIndex(CompositionSettings s, string text)
    {
        return Find(s.Columns.Count, text, i => s.Columns[i].Id, i => ColumnName(s.Columns[i], i + 1));
    }

    /// Tabs follow the same rule as columns/layers: one-based order, then
    /// stable id, then the first matching visible name.
    public static Guid? Tab(CompositionSettings s, string text)
    {
        // The tab count, ids and titles are all read through CompositionTabs, so the index is
        // valid only against the same settings instance.
        int index = Find(CompositionTabs.Count(s), text, i => CompositionTabs.IdAt(s, i), i => CompositionTabs.Title(s, CompositionTabs.IdAt(s, i)));
        return index >= 0 ? CompositionTabs.IdAt(s, index) : null;
    }

    /// Stable GUID → current one-based tab number (0 when missing).
    public static int TabNumber(CompositionSettings s, Guid tabId) => CompositionTabs.Index(s, tabId) + 1;

    /// Stable GUID → current one-based position (0 if the row vanished).
    public static int LayerNumber(CompositionSettings s, Guid layerId) => s.Layers.FindIndex(l => l.Id == layerId) + 1;

    public static int ColumnNumber(CompositionSettings s, Guid columnId) => s.Columns.FindIndex(c => c.Id == columnId) + 1;

    public static string LayerName(CompositionLayer layer, int number) => CompositionText.LayerTitle(layer.Name, number);

    public static string ColumnName(CompositionColumn column, int number) => CompositionText.ColumnTitle(column.Name, number);

    /// Shared matcher; -1 means nothing matched. Negative or zero numbers are
    /// not positions, so they never accidentally select row 0.
    static int Find(int count, string? text, Func<int, Guid> id, Func<int, string> name)
    {
        if (text is null)
        {
            return -1;
        }

        string value = ApiParse.Trim(text);
        if (value.Length == 0)
        {
            return -1;
        }

        // A number that is out of range falls through to the id and name checks, so a layer named
        // "7" can still match when fewer than 7 rows exist.
        if (ApiParse.Int32(value) is int position && position >= 1 && position <= count)
        {
            return position - 1;
        }

        // Accepts the GUID forms D, N, B and P. The first row with an equal id wins.
        if (ApiParse.Guid(value) is Guid stable)
        {
            for (int i = 0; i < count; i++)
            {
                if (id(i) == stable)
                {
                    return i;
                }
            }
        }

        // Names compare case-insensitively after trimming. With duplicate names, the lowest index
        // wins.
        for (int i = 0; i < count; i++)
        {
            if (ApiParse.SameName(name(i), value))
            {
                return i;
            }
        }

        return -1;
    }
}
