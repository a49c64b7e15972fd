using System.Collections.ObjectModel;
using RalvaNo.Core.Models;

namespace RalvaNo.Core.Playback;

/// <summary>
/// A layer's ordered media list.
/// </summary>
public sealed class Playlist
{
    /// <summary>
    /// The observable list is exposed so views can bind to it; the methods below only wrap it.
    /// </summary>
    public ObservableCollection<MediaItem> Items { get; } = new();
    public int Count => Items.Count;

    public void Add(MediaItem item) => Items.Add(item);
    public void AddRange(IEnumerable<MediaItem> items)
    {
        foreach (var item in items) Items.Add(item);
    }

    public bool Remove(MediaItem item) => Items.Remove(item);
    public void Clear() => Items.Clear();
    public int IndexOf(MediaItem item) => Items.IndexOf(item);

    /// <summary>Reorder to <paramref name="newIndex"/> (clamped). The new index, or
    /// <c>-1</c> when the item is not listed.</summary>
    public int Move(MediaItem item, int newIndex)
    {
        var old = Items.IndexOf(item);
        if (old < 0) return -1;
        // Clamping keeps an out-of-range target at the nearest end: 99 in a 5-item list becomes 4.
        newIndex = Math.Clamp(newIndex, 0, Items.Count - 1);
        if (newIndex != old) Items.Move(old, newIndex);
        return newIndex;
    }

    /// <summary>The entry after the current one, clamped at the end; the first
    /// entry when nothing is open or the current one is not listed. null when the
    /// list is empty.</summary>
    public MediaItem? Next(MediaItem? current)
    {
        if (Items.Count == 0) return null;
        if (current is null) return Items[0];
        var i = Items.IndexOf(current);
        // Next on the last entry returns the last entry again, so callers cannot detect the end by
        // a change.
        return i < 0 ? Items[0] : Items[Math.Min(i + 1, Items.Count - 1)];
    }

    /// <summary>The entry before the current one, clamped at the start; the first
    /// entry when nothing is open or the current one is not listed.</summary>
    public MediaItem? Previous(MediaItem? current)
    {
        if (Items.Count == 0) return null;
        if (current is null) return Items[0];
        var i = Items.IndexOf(current);
        // Previous on the first entry returns the first entry again; Next and Previous both fall
        // back to the first entry.
        return i < 0 ? Items[0] : Items[Math.Max(i - 1, 0)];
    }

    /// <summary>First entry whose <see cref="MediaItem.Path"/> equals,
    /// ordinal-ignoring-case.</summary>
    public MediaItem? FindByPath(string path) => Items.FirstOrDefault(i =>
        string.Equals(i.Path, path, StringComparison.OrdinalIgnoreCase));
}
