using System;
using System.Globalization;
using Avalonia.Data.Converters;
using FCModHub.Models;

namespace FCModHub.Converters;

/// <summary>
/// Turns a mod's <see cref="ModStatus"/> into the glyph shown in the status column. Anything that
/// is not a ModStatus shows the same glyph as Unknown.
/// </summary>
public class StatusToIconConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value switch
        {
            ModStatus.Copied => "✔",
            ModStatus.NotFound => "✖",
            ModStatus.Error => "⚠",
            _ => "❓"
        };
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
