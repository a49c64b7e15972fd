using System;

namespace RalvaNo.Core.Sync;

public static class SyncText
{
    public static string Role(SyncRole role) => role switch
    {
        SyncRole.Master => "MASTER",
        SyncRole.Slave => "SLAVE",
        _ => "independente",
    };

    public static string Size(long bytes)
    {
        const long GiB = 1024L * 1024 * 1024;
        const long MiB = 1024L * 1024;
        if (bytes >= GiB)
        {
            // One decimal place with a comma as separator: 1536 MiB gives "1,5 GB".
            return $"{bytes / (double)GiB:0.0} GB".Replace('.', ',');
        }

        if (bytes >= MiB)
        {
            return $"{bytes / (double)MiB:0} MB";
        }

        // Values under 1 KiB, and negative ones, show as "0 KB".
        return $"{Math.Max(0, bytes) / 1024} KB";
    }

    public static string Speed(double bytesPerSecond) => Size(
        double.IsFinite(bytesPerSecond) ? (long)Math.Clamp(bytesPerSecond, 0, 1e15) : 0) + "/s";

    /// <summary>
    /// A velocidade em bytes e em bits e, quando ainda falta algo, o tempo até terminar.
    /// Nulo quando ainda não há velocidade.
    /// </summary>
    public static string? CopySpeed(long bytesPending, double bytesPerSecond)
    {
        if (!(bytesPerSecond > 0) || !double.IsFinite(bytesPerSecond))
        {
            return null;
        }

        // Megabits are decimal: 2,500,000 B/s gives 20 Mbit/s.
        var speed = $"{Speed(bytesPerSecond)} ({Math.Round(bytesPerSecond * 8 / 1e6, MidpointRounding.AwayFromZero):0} Mbit/s)";

        var remaining = bytesPending / bytesPerSecond;
        // No time estimate when nothing is pending or the remaining time is a day or more.
        return bytesPending > 0 && remaining < 86_400
            ? $"{speed}, ~{SyncChecklist.Duration(remaining)} para terminar"
            : speed;
    }

    /// <summary>Lê em UTF-8 e troca o que não couber por um caractere de lugar.</summary>
    public static string Utf8Safe(byte[] data) => System.Text.Encoding.UTF8.GetString(data);
}
