/*
 * Shared parsing helpers that accept only strict, culture-independent text. Int32 and Number check
 * the character shape by hand before calling the framework parsers, so stray whitespace,
 * exponents, group separators and a lone sign are all rejected. Guid tries a fixed list of
 * layouts, and Option maps free text back onto one canonical spelling.
 */
using System.Globalization;

namespace RalvaNo.Core.Api;

/// Small invariant-culture parsing helpers shared by the API code.
internal static class ApiParse
{
    /// <summary>
    /// Strips only these six ASCII whitespace characters, not other Unicode spaces; " \t5\r"
    /// becomes "5" and an all-space string becomes "".
    /// </summary>
    public static string Trim(string s)
    {
        int start = 0;
        int end = s.Length;
        while (start < end && IsSpace(s[start]))
        {
            start++;
        }

        while (end > start && IsSpace(s[end - 1]))
        {
            end--;
        }

        return s[start..end];
    }

    static bool IsSpace(char c) => c is '\t' or '\n' or '\v' or '\f' or '\r' or ' ';

    static bool IsDigit(char c) => c is >= '0' and <= '9';

    /// Full-string integer made only of an optional sign and digits; overflow
    /// rejects instead of wrapping.
    public static int? Int32(string s)
    {
        // Skips at most one leading sign, so "" or "+" alone leaves i at the end and is rejected.
        int i = s.Length > 0 && (s[0] is '+' or '-') ? 1 : 0;
        if (i == s.Length)
        {
            return null;
        }

        while (i < s.Length)
        {
            if (!IsDigit(s[i]))
            {
                return null;
            }

            i++;
        }

        // Every character is already a sign or a digit, so this fails only on overflow, for
        // example "2147483648".
        return int.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int value)
            ? value
            : null;
    }

    /// Full-string finite decimal after trimming. Rejects NaN and infinities.
    public static double? Number(string? text)
    {
        if (text is null)
        {
            return null;
        }

        string value = Trim(text);
        int i = value.Length > 0 && (value[0] is '+' or '-') ? 1 : 0;
        int whole = i;
        while (i < value.Length && IsDigit(value[i]))
        {
            i++;
        }

        // At least one digit must come before any point, so ".5" is rejected here.
        if (i == whole)
        {
            return null;
        }

        if (i < value.Length && value[i] == '.')
        {
            int fraction = ++i;
            while (i < value.Length && IsDigit(value[i]))
            {
                i++;
            }

            // A point needs a digit after it, so "5." is rejected.
            if (i == fraction)
            {
                return null;
            }
        }

        if (i != value.Length)
        {
            return null;
        }

        double number = double.Parse(value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
        // A very long digit string can parse to infinity, and that is turned into null.
        return double.IsFinite(number) ? number : null;
    }

    static readonly string[] GuidFormats = ["D", "N", "B", "P"];

    public static Guid? Guid(string s)
    {
        foreach (string format in GuidFormats)
        {
            if (System.Guid.TryParseExact(s, format, out Guid id))
            {
                return id;
            }
        }

        return null;
    }

    public static bool SameName(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// Keeps opacity/volume-class values in their documented 0..1 range.
    public static double Clamp01(double v) => !(v > 0) ? 0 : !(v < 1) ? 1 : v;

    /// <summary>
    /// Returns the spelling stored in values rather than the caller's; "  LOOP " matches "Loop",
    /// and the first match wins.
    /// </summary>
    public static string? Option(string? text, IReadOnlyList<string> values)
    {
        if (text is null)
        {
            return null;
        }

        string value = Trim(text);
        foreach (string option in values)
        {
            if (SameName(option, value))
            {
                return option;
            }
        }

        return null;
    }
}
