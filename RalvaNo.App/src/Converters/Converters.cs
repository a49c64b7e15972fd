/*
 * WPF binding converters that turn view-model values into visibility, booleans, brushes, display
 * labels and seconds. Any input of an unexpected type falls back to a default (false, Collapsed, a
 * white brush, the value's text or 0) instead of throwing. Only InvertBoolConverter and
 * MsToSecondsConverter convert back; the other ConvertBack methods throw NotSupportedException, so
 * those converters are for one-way bindings only.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using RalvaNo.Core.Models;

namespace RalvaNo.App.Converters;

public sealed class BoolToVisibilityConverter : IValueConverter
{
    public bool Invert { get; set; }
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Anything that is not a bool, including null, counts as false, so with Invert set a null
        // binding shows the element.
        var b = value is bool v && v;
        if (Invert) b = !b;
        return b ? Visibility.Visible : Visibility.Collapsed;
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

public sealed class NotNullConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is not null;
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

public sealed class InvertBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => !(value is bool b && b);
    /// <summary>
    /// The same negation in both directions lets a two-way binding round-trip; a null or non-bool
    /// target value comes back as true.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => !(value is bool b && b);
}

public sealed class NullToVisibilityConverter : IValueConverter
{
    public bool Invert { get; set; }
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // An empty string counts as absent, like null, but a whitespace-only string such as " "
        // counts as present.
        var present = value is not null && value is not string { Length: 0 };
        if (Invert) present = !present;
        return present ? Visibility.Visible : Visibility.Collapsed;
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

public sealed class HexToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        try
        {
            if (value is string hex && !string.IsNullOrWhiteSpace(hex))
            {
                var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
                // A frozen brush cannot be changed, which lets WPF share it across threads and
                // skip change tracking.
                brush.Freeze();
                return brush;
            }
        }
        catch
        {
            // ignorado de propósito: fallback para branco mostra o erro visualmente
        }
        // Null, blank or non-string input also ends up here, not only parse failures.
        return Brushes.White;
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

public sealed class EnumToLabelConverter : IValueConverter
{
    /// <summary>
    /// TimeSpan labels use whole minutes from one minute up and the seconds part below it: 90 s
    /// gives 1.5 minutes, shown as "1 min", and 45 s gives "45 s". Enum values not listed fall
    /// through to ToString.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value switch
    {
        WaitScreenMode.Black => "Preto",
        WaitScreenMode.Logo => "Logo Peldetec",
        WaitScreenMode.Image => "Imagem personalizada",
        TransitionKind.Cut => "Corte (CUT)",
        TransitionKind.Fade => "Fade",
        TimerMode.Countdown => "Regressivo",
        TimerMode.CountUp => "Progressivo",
        TimerMode.Clock => "Relógio",
        TimeSpan ts => ts.TotalMinutes >= 1 ? $"{(int)ts.TotalMinutes} min" : $"{ts.Seconds} s",
        null => "",
        _ => value.ToString() ?? "",
    };
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>Mostra milissegundos como segundos (ex.: 500 -> 0.5) em campos de duração em s.</summary>
public sealed class MsToSecondsConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed long converts, so an int value gives 0.0; 1500 gives 1.5.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is long ms ? ms / 1000.0 : 0.0;
    /// <summary>
    /// The cast truncates toward zero, so 0.0015 s becomes 1.5 and then 1 ms; any value that is not
    /// a double becomes 0.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is double s ? (long)(s * 1000.0) : 0L;
}
