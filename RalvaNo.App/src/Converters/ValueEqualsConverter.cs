/*
 * Reports true when the bound value's invariant string matches the converter parameter exactly,
 * and when checked, writes the parameter back converted to the target type.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace RalvaNo.App.Converters;

/// <summary>
/// Converts bindings into boolean values for radio-button style selections.
/// </summary>
public sealed class ValueEqualsConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A null value or parameter compares as empty, so null matches an empty parameter.
        string? bindingValue = System.Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        string? converterParameter = System.Convert.ToString(parameter, CultureInfo.InvariantCulture) ?? string.Empty;
        return string.Equals(bindingValue, converterParameter, StringComparison.Ordinal);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Unchecking never writes back, leaving the value set by the newly checked option intact.
        if (value is not bool selected || !selected || parameter is null)
        {
            return Binding.DoNothing;
        }

        // A nullable target such as int? is unwrapped to int so ChangeType can convert.
        Type actualTargetType = Nullable.GetUnderlyingType(targetType) ?? targetType;
        if (actualTargetType == typeof(string) || actualTargetType == typeof(object))
        {
            return System.Convert.ToString(parameter, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        try
        {
            // Parameter "3" with an int target yields 3; unconvertible input falls to DoNothing.
            return System.Convert.ChangeType(parameter, actualTargetType, CultureInfo.InvariantCulture);
        }
        catch
        {
            return Binding.DoNothing;
        }
    }
}
