using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace FCModHub.Converters;

/// <summary>
/// True when a nullable bool equals the ConverterParameter ("true" or "false"). A null value
/// matches neither, so an outcome that is not known yet shows neither the success nor the failure
/// state.
/// </summary>
public class NullableBoolConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not bool actual)
        {
            return false;
        }

        return parameter switch
        {
            bool expected => actual == expected,
            string text when bool.TryParse(text, out var expected) => actual == expected,
            _ => false
        };
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
