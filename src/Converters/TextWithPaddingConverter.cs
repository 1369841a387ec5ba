using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace FCModHub.Converters;

/// <summary>
/// Pads a text with spaces on both sides. ConverterParameter gives the number of spaces per side
/// (default 1); a null or empty text stays empty.
/// </summary>
public class TextWithPaddingConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var text = value?.ToString();
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        var count = parameter switch
        {
            int number => number,
            string digits when int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) => number,
            _ => 1
        };
        var padding = new string(' ', Math.Max(count, 0));
        return padding + text + padding;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
