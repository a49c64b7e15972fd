/*
 * Builds file names for snapshot images. The name comes from the item name plus an optional
 * playback time. Unique adds " (n)" until the supplied exists check reports the path is free.
 */
namespace RalvaNo.Core.Models;

public static class InputSnapshotName
{
    public static string For(string itemName, double? positionSeconds)
    {
        var name = Clean(itemName);
        // With a missing, NaN, infinite or negative time, no timestamp is added.
        if (positionSeconds is not { } seconds || double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0)
            return name + ".png";
        var total = (long)seconds;
        // Fractions of a second are dropped; 3725.9 s gives "name - 01.02.05.png". Hours above 99
        // print more digits.
        return $"{name} - {total / 3600:00}.{total / 60 % 60:00}.{total % 60:00}.png";
    }

    private static string Clean(string name)
    {
        // Control characters and \ / : * ? " < > | become '-'; then spaces and dots are trimmed
        // from both ends.
        var safe = new string((name ?? "")
            .Select(c => c < ' ' || @"\/:*?""<>|".Contains(c) ? '-' : c).ToArray()).Trim(' ', '.');
        // Cuts the name to 80 characters, then trims again; a name left empty becomes "Imagem".
        if (safe.Length > 80) safe = safe[..80].Trim(' ', '.');
        return safe.Length == 0 ? "Imagem" : safe;
    }

    public static string Unique(string folder, string fileName, Func<string, bool> exists)
    {
        var path = Path.Combine(folder, fileName);
        if (!exists(path)) return path;
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var ext = Path.GetExtension(fileName);
        // The loop has no upper bound; it ends only when exists returns false. The first retry is
        // "stem (2).ext".
        for (var n = 2; ; n++)
        {
            path = Path.Combine(folder, $"{stem} ({n}){ext}");
            if (!exists(path)) return path;
        }
    }
}
