using System.Globalization;

namespace RalvaNo.Core.Formatting;

/// <summary>Tamanho de arquivo em unidades de 1024, com vírgula decimal: "512 B", "1,5 GB".</summary>
public static class FileSizeFormatting
{
    private static readonly string[] Units = ["B", "KB", "MB", "GB", "TB"];
    private static readonly NumberFormatInfo Comma = new() { NumberDecimalSeparator = "," };

    public static string Format(long bytes)
    {
        double size = bytes;
        int unit = 0;
        while (Math.Abs(size) >= 1024 && unit < Units.Length - 1)
        {
            size /= 1024;
            unit++;
        }
        // Bytes are whole; larger units keep one decimal, dropped when it is zero ("2 MB").
        return size.ToString(unit == 0 ? "0" : "0.#", Comma) + " " + Units[unit];
    }
}
