using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace FCModHub.Converters;

/// <summary>
/// Picks one of two texts from a bool. ConverterParameter holds both as "text if true|text if
/// false"; without a '|' the whole parameter is shown for true and nothing for false.
/// </summary>
public class BoolToStringConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var texts = (parameter as string ?? string.Empty).Split('|', 2);
        var whenFalse = texts.Length > 1 ? texts[1] : string.Empty;
        return value is true ? texts[0] : whenFalse;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
