using System;
using System.Globalization;
using Avalonia.Data.Converters;
using FCModHub.Models;

namespace FCModHub.Converters;

/// <summary>
/// True only for <see cref="ModStatus.NotFound"/>, so the smart-search button shows just on mods
/// whose source is missing.
/// </summary>
public class StatusToNotFoundVisibilityConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value is ModStatus.NotFound;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
