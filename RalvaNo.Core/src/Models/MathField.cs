using System.Globalization;

namespace RalvaNo.Core.Models;

/// <summary>
/// Campos numéricos aceitam contas simples: "10000/2" vale 5000. Soma, subtração, multiplicação,
/// divisão, sinal e parênteses; decimais com vírgula ou ponto. O resultado é arredondado para o
/// inteiro mais próximo.
/// </summary>
public static class MathField
{
    public static bool TryEval(string? text, out int value)
    {
        value = 0;
        string s = string.Concat((text ?? string.Empty).Where(c => !char.IsWhiteSpace(c)));
        int pos = 0;
        double v = Sum(s, ref pos);
        // Leftover text, a missing number or a division by zero makes the whole field invalid.
        if (s.Length == 0 || pos != s.Length || !double.IsFinite(v)) return false;
        v = Math.Round(v, MidpointRounding.AwayFromZero);
        if (v < int.MinValue || v > int.MaxValue) return false;
        value = (int)v;
        return true;
    }

    private static double Sum(string s, ref int pos)
    {
        double v = Product(s, ref pos);
        while (pos < s.Length && s[pos] is '+' or '-')
        {
            char op = s[pos++];
            double r = Product(s, ref pos);
            v = op == '+' ? v + r : v - r;
        }
        return v;
    }

    private static double Product(string s, ref int pos)
    {
        double v = Unary(s, ref pos);
        while (pos < s.Length && s[pos] is '*' or '/')
        {
            char op = s[pos++];
            double r = Unary(s, ref pos);
            v = op == '*' ? v * r : v / r;
        }
        return v;
    }

    private static double Unary(string s, ref int pos)
    {
        if (pos < s.Length && s[pos] is '+' or '-')
        {
            char op = s[pos++];
            double v = Unary(s, ref pos);
            return op == '-' ? -v : v;
        }
        if (pos < s.Length && s[pos] == '(')
        {
            pos++;
            double v = Sum(s, ref pos);
            if (pos >= s.Length || s[pos] != ')') return double.NaN;
            pos++;
            return v;
        }
        int start = pos;
        while (pos < s.Length && (char.IsAsciiDigit(s[pos]) || s[pos] is '.' or ',')) pos++;
        return double.TryParse(s[start..pos].Replace(',', '.'), NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out double n) ? n : double.NaN;
    }
}
