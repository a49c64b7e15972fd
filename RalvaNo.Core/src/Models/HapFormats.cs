/*
 * Extensions that give the block size and texture byte count for a HapFormat, plus a check of raw
 * format codes.
 */
namespace RalvaNo.Core.Models;

public static class HapFormats
{
    /// <summary>
    /// Bc4 and Bc1 use 8 bytes per 4×4 block; every other format uses 16.
    /// </summary>
    public static int BlockBytes(this HapFormat format) => format is HapFormat.Bc4 or HapFormat.Bc1 ? 8 : 16;

    /// <summary>
    /// Block counts round up, so 1920×1080 in Bc1 takes 480 × 270 × 8 = 1,036,800 bytes.
    /// </summary>
    public static int TextureBytes(this HapFormat format, int width, int height) =>
        ((width + 3) / 4) * ((height + 3) / 4) * format.BlockBytes();

    /// <summary>
    /// Accepts exactly these five low-nibble codes and nothing else.
    /// </summary>
    public static bool IsKnown(int value) => value is 1 or 11 or 12 or 14 or 15;
}
