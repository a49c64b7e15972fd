/*
 * Parses a color written as six or eight hex digits, with an optional leading '#', into ARGB
 * bytes.
 */
using System.Globalization;

namespace RalvaNo.Core.Models;

public static class HexColor
{
    public static bool TryParse(string? text, out byte a, out byte r, out byte g, out byte b)
    {
        // On failure the outputs stay opaque black.
        a = 255;
        r = g = b = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var value = text.Trim();
        if (value.StartsWith('#')) value = value[1..];
        // Only RRGGBB and AARRGGBB are accepted; the three-digit short form is refused.
        if (value.Length != 6 && value.Length != 8) return false;
        if (!uint.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var bits)) return false;
        // Six digits get full alpha, so "#FF8000" gives a=255, r=255, g=128, b=0.
        if (value.Length == 6) bits |= 0xFF000000;
        a = (byte)(bits >> 24);
        r = (byte)(bits >> 16);
        g = (byte)(bits >> 8);
        b = (byte)bits;
        return true;
    }
}
