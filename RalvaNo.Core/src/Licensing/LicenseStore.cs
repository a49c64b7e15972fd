/*
 * Keeps the local license record as indented JSON at one path. Load turns a missing, unreadable or
 * malformed file into an empty record, while Save creates the parent folder first and lets write
 * errors reach the caller.
 */
using System.Text.Json;

namespace RalvaNo.Core.Licensing;

/// <summary>Grava e lê a licença local (JSON).</summary>
public sealed class LicenseStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _path;

    public LicenseStore(string path) => _path = path;

    /// <summary>Arquivo ausente ou ilegível conta como não ativado.</summary>
    public StoredLicense Load()
    {
        try
        {
            // A file holding the JSON literal null deserializes to null, hence the fallback to an
            // empty record.
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<StoredLicense>(File.ReadAllText(_path), Json) ?? new StoredLicense()
                : new StoredLicense();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new StoredLicense();
        }
    }

    public void Save(StoredLicense license)
    {
        // A bare file name has no directory part, so nothing is created.
        if (Path.GetDirectoryName(_path) is { Length: > 0 } dir) Directory.CreateDirectory(dir);
        File.WriteAllText(_path, JsonSerializer.Serialize(license, Json));
    }
}
